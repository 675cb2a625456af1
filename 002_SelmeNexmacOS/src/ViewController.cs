using System;
using System.IO;
using System.Reflection;
using AppKit;
using Autofac;
using Foundation;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Services.Application;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using SelmeNex.macOS.App;
using SelmeNex.AppForms.Eto;
using SelmeNex.iOS;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns;
using Rxns.Playback;
using Rxns.Interfaces;
using WebKit;

namespace SelmeNex.macOS
{
    /// <summary>
    /// The replay UIViewController for the native Mac platform ux
    /// </summary>
    [Register("ViewController")]
    public class ViewController : NSViewController, IKeyCombinationsProvider
    {
        /// <summary>
        /// A subject around key events
        /// </summary>
        public static ISubject<IKeyCombinationEventArgs> _keys = new Subject<IKeyCombinationEventArgs>();

        /// <summary>
        /// Boxed KeyCode from the last successful parse; it is only read right after TryParse
        /// succeeds.
        /// </summary>
        private object _charTyped;

        /// <summary>
        /// Create our view controller
        /// </summary>
        /// <param name="handle"></param>
        public ViewController(ObjCRuntime.NativeHandle handle) : base(handle)
        {
            Logger.LogInfo("Loading viewcontroller");
        }

        /// <summary>
        /// Sets up the web view and starts replay
        /// </summary>
        public override void ViewDidLoad()
        {
            // Base setup runs before the platform flag is set and the web view is built.
            base.ViewDidLoad();
            // The platform is set first so that anything built below that reads ReplayApp.Platform
            // sees Mac.
            Domain.Services.Application.Remote.ReplayApp.Platform = ReplayPlatform.Mac;

            Logger.WriteToDebug();
            
            new InMemoryTapeRepo(p => new InMemoryTapeSource());
            //Some special handling for cookies and data storage
            WkWebViewReplayLogger cookieTracker = new WkWebViewReplayLogger();

            //Ingestion of command line arguments
            MacReplayConsts c = new MacReplayConsts();

            //Our password service
            PasswordService pwd = new PasswordService();
            
            //Our BEK key
            DotnetBekGenerator bek = new DotnetBekGenerator(pwd);
            
            //Our WKWebview config
            WKWebViewConfiguration webCfg = cookieTracker.Attach(new WKWebViewConfiguration()
            {
                ApplicationNameForUserAgent = $"DeviceVersion {NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major}.{NSProcessInfo.ProcessInfo.OperatingSystemVersion.Minor}.{NSProcessInfo.ProcessInfo.OperatingSystemVersion.PatchVersion} SEB REPLAY {bek.GetSecureHeader().WaitR()} {ReplayPlatform.Mac}"
            });
            
            //Add in JS APIs
            WkWebViewReplayApiBridge replayApiBridge = new WkWebViewReplayApiBridge();
            // Attach order is API bridge, then context-menu blocker, then blob links. User scripts
            // are added in that order, and each call returns the same configuration.
            webCfg = WkWebViewEnableBlobLink.Attach(WkWebViewDisableWebContextMenus.Attach(replayApiBridge.Attach(webCfg)));

            /* REDICULOUS BUT NECCESARY */
            if (Domain.Services.Application.Remote.ReplayApp.DEBUG_EnableDEBUGMODE)
            {
                // The web inspector is enabled only when debug mode is on.
                webCfg.Preferences.SetValueForKey(NSObject.FromObject(true), new NSString("DeveloperExtrasEnabled"));
            }
            // Keeps Backspace from navigating the web view back a page while no text field has
            // focus.
            webCfg.Preferences.SetValueForKey(NSObject.FromObject(false), new NSString("BackspaceKeyNavigationEnabled"));
            
            //initialize the webview
            ReplayWebView webView = new ReplayWebView(new CoreGraphics.CGRect(0, 0, View.Frame.Width, View.Frame.Height), webCfg);
            View.AddSubview(webView);
            webView.Frame = new CoreGraphics.CGRect(0, 0, View.Frame.Width, View.Frame.Height);

            /* Reset webview size when we resize */
            var resizeWebView = Rxn.Create<Unit>(o => NSNotificationCenter.DefaultCenter.AddObserver(NSWindow.DidResizeNotification, r => o.OnNext(Unit.Default), (NSObject)null))
                                          .Skip(1)
                                          .Do(_ => webView.Frame = new CoreGraphics.CGRect(0, 0, View.Frame.Width, View.Frame.Height))
                                          .CatchAndLogErrors();
            
            // Assigned before ReplayAppBridge.Run, so it is in place before any registered
            // component is resolved.
            EtoReplayDialogFactory.PlatformBoostrapper = new Eto.Mac.Platform();

            
            //parse the args
            c.Width = (float)AppKit.NSScreen.MainScreen.Frame.Size.Width;
            // Width and height come from the main screen's full frame, not the window or view.
            c.Height = (float)AppKit.NSScreen.MainScreen.Frame.Size.Height;
            c.args = MacReplayApp.Args;
            
            //Start replay service in our bridge and name our content folder
            var thisLocation = new FileInfo(Assembly.GetExecutingAssembly().Location);
            // Content is found next to the executing assembly, so it moves with the app bundle.
            var contentDir = System.IO.Path.Combine(thisLocation.DirectoryName, "Content");

            // A missing Content folder is only logged; startup carries on.
            if (!Directory.Exists(contentDir))
            {
                Logger.LogDebug("REPLAY WILL NOT FUNCTION CORRECLT, NO INDEXHTML");
            }
            else
            {
                // Path.Combine with one argument returns contentDir unchanged.
                foreach (string file in Directory.GetFiles(Path.Combine(contentDir), "*.*", SearchOption.AllDirectories))
                {
                    // GetFiles returns rooted paths, so Combine yields the file path itself.
                    Logger.LogDebug(Path.Combine(contentDir, file), "CONTENT");
                }
            }

            // FinallyR runs when the replay run terminates, whether it completes or fails.
            ReplayAppBridge.Run(c, cb =>
            {               
                cb.RegisterModule<MacModule>();

                // The same pwd and bek instances that built the user-agent header are shared
                // through the container.
                cb.Register(_ => pwd).AsImplementedInterfaces().SingleInstance();
                cb.Register(_ => bek).AsImplementedInterfaces().SingleInstance();
                
                // ExternallyOwned: disposing the container leaves the web view alone, because the
                // view hierarchy holds it.
                cb.Register(_ => webView).AsSelf().SingleInstance().ExternallyOwned();
                // The host is built by hand so that SetReplay can take a callback that captures
                // replayApiBridge from this method.
                cb.Register(_ =>
                {
                    var resolver = _.Resolve<IComponentContext>();
                    var host = new MacBrowserHost(resolver.Resolve<ReplayWebView>(), resolver.Resolve<IReplayAppConsts>(), resolver.Resolve<IReplayUIFormFactory>(), resolver.Resolve<IReplayUIDialogFactory>(), resolver.Resolve<IReplayUIThread>());
                    
                    host.SetReplay(resolver.Resolve<ICleanCacheManager>(),
                                   resolver.Resolve<IProfileManager>(),
                                   resolver.Resolve<IReplayUIThread>(),
                                   resolver.Resolve<IClipboardManager>(),
                                   api => replayApiBridge.Attach(api, resolver.Resolve<IReplayJsBrowserApi>()),
                                   resolver.Resolve<SelmeNex.App.Helpers.JSFixZoomHack>());

                    return host;
                }).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
                
                
                // Exposes this controller as IKeyCombinationsProvider. The container never
                // disposes it.
                cb.Register<ViewController>(_=>this).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
                
                //Path to content
                cb.Register(_ => Path.Combine(contentDir, "indexhtml.zip")).AsSelf().SingleInstance();
            })
            .FinallyR(() =>
            {
                // Stops the window-resize observer before exit.
                resizeWebView.Dispose();
                // The process always exits with code 0, even when the run ended with an error.
                Environment.Exit(0);
            })
            .CatchAndLogErrors();
        }

        /// <summary>
        /// OSX Key Event (see NSResponder.KeyDown)
        /// </summary>
        /// <param name="theEvent"></param>
        public override void KeyDown(NSEvent theEvent)
        {
            // Errors are logged and swallowed so they never reach AppKit's event dispatch.
            // base.KeyDown is skipped when one occurs.
            try
            {
                Logger.LogDebug($"Saw Key {theEvent.CharactersIgnoringModifiers}:{theEvent.KeyCode}:{toModifer(theEvent)}");
               
                //For some reason, the web view did not like ctrl-v, -x, -z, -c, -a. So we send them to the responder chain foundation
                FixSpecialKeys(theEvent);
                
                //Publish for KISOSKS
                PublishKeyEventToReplay(theEvent);
                
                //Pass back to KeyDown (ignore styling)
                base.KeyDown(theEvent);
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to process keydown", e);
            }
           
        }

        /// <summary>
        /// Publishes only when the key's name maps onto a KeyCode. For example, "a" becomes "Keya",
        /// which matches case-insensitively. Keys with no matching name, or with blank Characters,
        /// are dropped.
        /// </summary>
        private void PublishKeyEventToReplay(NSEvent theEvent)
        {
            //Publish an event to our browser host
            if (!Rxnx.IsNullOrWhiteSpace(theEvent.Characters) && Enum.TryParse(typeof(KeyCode), "Key" + theEvent.CharactersIgnoringModifiers, true, out _charTyped))
            {
                _keys.OnNext(new KeyCombinationsProvider.KeyCombinationEventArgs(new KeyCombination((KeyCode)_charTyped, toModifer(theEvent)), null));
            }
        }

        /// <summary>
        /// Acts only when Command is the sole modifier. The 0xFFFF0000 mask keeps just the
        /// device-independent modifier bits. So Command+Shift, or Command with Caps Lock on,
        /// returns without sending anything.
        /// </summary>
        private void FixSpecialKeys(NSEvent theEvent)
        {
            //Special handling  for some keys
            if (((ulong)theEvent.ModifierFlags & 4_294_901_760) != (ulong)NSEventModifierMask.CommandKeyMask)
            {
                return;
            }
            switch (theEvent.KeyCode)
            {
                
                //Paste
                case 0x9:
                    NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("paste:"), null, this);
                    break;

                //Copy
                case 0x8:
                    NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("copy:"), null, this);
                    break;

                //Cut
                case 0x7:
                    NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("cut:"), null, this);
                    break;

                //Undo
                case 0x6:
                    NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("undo:"), null, this);
                    break;
                
                //Select all
                case 0x00:
                    NSApplication.SharedApplication.SendAction(new ObjCRuntime.Selector("selectAll:"), null, this);
                    break;
            }
        }

        /// <summary>
        /// Command or Control maps to Alt, and Option maps to Control. Command/Control is checked
        /// first, so Command+Option yields Alt. Shift alone yields None.
        /// </summary>
        private KeyModifiers toModifer(NSEvent theEvent)
        {
            if (theEvent.ModifierFlags.HasFlag(NSEventModifierMask.CommandKeyMask) || theEvent.ModifierFlags.HasFlag(NSEventModifierMask.ControlKeyMask))
            {
                return KeyModifiers.Alt;
            }

            if (theEvent.ModifierFlags.HasFlag(NSEventModifierMask.AlternateKeyMask))
            {
                return KeyModifiers.Control;
            }

            return KeyModifiers.None;
        }

        /// <summary>
        /// NSResponder Represented Object (Weird)
        /// </summary>
        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        /// <summary>
        /// On any key combination that we saw over the br
        /// </summary>
        public IObservable<IKeyCombinationEventArgs> OnKeyCombination => _keys;

        private void ReleaseDesignerOutlets()
        {
        }
    }
}
