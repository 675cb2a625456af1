/*
 * Handles macOS application lifecycle callbacks. Activation, deactivation, hiding and termination
 * are logged, and quitting is refused until AllowExit is set. A URL the app is opened with becomes
 * ReplayApp.LaunchedWith.
 */
using AppKit;
using CoreGraphics;
using Eto.Drawing;
using Foundation;
using SelmeNex.Domain.Services;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using ObjCRuntime;
using SelmeNex.App;
using SelmeNex;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Models;
using SelmeNex.Domain.Services.Browser;

namespace SelmeNex.macOS
{
    public class macOsLogger
    {
        public static void Attach()
        {
        }
    }

    [Register("AppDelegate")]
    public class AppDelegate : AppKit.NSApplicationDelegate
    {
        /// <summary>
        /// Gates quitting. It becomes true when the last window closes or ReplayApp.Exit runs.
        /// </summary>
        public static bool AllowExit { get; internal set; }

        [Export("applicationShouldTerminateAfterLastWindowClosed:")]
        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            // Closing the last window sets the flag before returning true, so the terminate
            // request that follows gets Now instead of being cancelled.
            AllowExit = true;
            return true;
        }

        public override void DidBecomeActive(NSNotification notification)
        {
            Logger.LogInfo("App activated");
        }

        public override void DidResignActive(NSNotification notification)
        {
            Logger.LogInfo("App deactivated");
        }

        public override void DidHide(NSNotification notification)
        {
            Logger.LogInfo("App hidden");
        }

        public override void DidUnhide(NSNotification notification)
        {
            Logger.LogInfo("App unhidden");
            base.DidUnhide(notification);
        }

        public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        {
            // A quit that arrives while AllowExit is false, such as Command+Q from the menu, is
            // cancelled. It is then replayed as a Command+Q key combination on
            // ViewController._keys, leaving the decision to the app's own key handling; AllowExit
            // itself is left unchanged.
            if (!AllowExit)
            {
                Logger.LogInfo("Cancelled terminate app request, only allowed to terminate via supported app workflows");
                ViewController._keys.OnNext(new App.KeyCombinationsProvider.KeyCombinationEventArgs(new KeyCombination(Domain.Interfaces.Common.KeyCode.Q, KeyModifiers.Command), null));
                return NSApplicationTerminateReply.Cancel; 
            }
            else
                return NSApplicationTerminateReply.Now;
        }

        public override void WillTerminate(NSNotification notification)
        {
            Logger.LogDebug($"App exiting");
        }

        [Export("application:openURLs:")]
        public override void OpenUrls(NSApplication application, NSUrl[] urls)
        {
            // Only the first URL of the batch is read and any others are ignored. A null first
            // entry leaves LaunchedWith unchanged.
            var url = urls[0];
            Logger.LogDebug($"Replay launched @ url:{url}");
            if(url != null)
                ReplayApp.LaunchedWith = ReplayLaunchLink.FromString(url.AbsoluteString);
        }
    }
}
