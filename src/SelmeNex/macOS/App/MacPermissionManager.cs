using AppKit;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Maui.App;
using Rxns;
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Logger = SelmeNex.Domain.Services.Application.Logger;

namespace SelmeNex.macOS.App
{
    public class MacPermissionManager : IStartupAction, IDisposeOnCloseBrowser
    {
        private readonly IReplayUIThread _uiThread;

        [DllImport(global::ObjCRuntime.Constants.FoundationLibrary)]
        private static extern IntPtr NSSearchPathForDirectoriesInDomains(nuint directory, nuint domainMask, bool expandTilde);


        public string Title => "Checking Application Permission...";


        public string FaileMessage =>
            "Application Permission check is failed";

        public int Priority => 3;

        public ReplayComponentType ShutdownSequence => ReplayComponentType.OsProhibitionProvider;

        /// <summary>
        /// Matched with Contains, so any bundle identifier that includes one of these strings
        /// counts as VNC Server.
        /// </summary>
        readonly string[] _vncServerProcesses = new string[] {
            "com.realvnc.vncserver_service",
            "com.realvnc.vncserver",
            "com.realvnc.vncserver_agent",
            "com.realvnc.vncserverui"
        };

        public MacPermissionManager(IReplayUIThread uiThread)
        {
            _uiThread = uiThread;
        }

        public IObservable<Unit> OnStart
        {
            get
            {
                // With lockdowns off, neither the folder check nor the VNC check runs.
                if (!ReplayApp.DEBUG_EnforceOsLockdowns)
                {
                    Logger.LogDebug("Mac lockdowns disabled");

                    return Unit.Default.ToObservable();
                }

                Logger.LogDebug("Mac permission check...");

                return _uiThread.InvokeOnUiThread("MacPermissionsLockdown",
                 EnsureAppInCorrectDir() //Note: Otherwise can't check VNC as becomes infinite loop
                 .SelectMany(_ => ThrowIfVNCNotDisabled()));             
            }
        }

        private IObservable<Unit> EnsureAppInCorrectDir()
        {
            return Rxn.DfrCreate(() =>
            {
                // Checked again here so the folder rule holds even when this method is not reached
                // through OnStart.
                if (ReplayApp.DEBUG_EnforceOsLockdowns)
                {
                    var rawApplicationPaths = CoreFoundation.CFArray.StringArrayFromHandle(NSSearchPathForDirectoriesInDomains(
              /* NSApplicationDirectory */ 1,
              /* NSAllDomainsMask */ ushort.MaxValue, true));

                    // Exact string match on the bundle's parent directory. An app inside a
                    // subfolder of Applications fails, as does any path whose form differs from
                    // the one the search path returns.
                    bool isInAppFolder = rawApplicationPaths.Any(a => a.Equals(Path.GetDirectoryName(Foundation.NSBundle.MainBundle.BundlePath)));

                    if (!isInAppFolder)
                    {
                        throw new Exception($"{ReplayApp.Name} Not in Applications Folder!. {ReplayApp.Name} has to be placed in the Applications folder in order for all features to work correctly.{Environment.NewLine}Move the '{ReplayApp.Name}' app to your Applications folder and make sure that you don't have any other versions of {ReplayApp.Name} installed on your system.{Environment.NewLine}{ReplayApp.Name} will quit now.");
                    }
                }
                return Unit.Default;
            }, null, false);
        }

        private IObservable<Unit> ThrowIfVNCNotDisabled()
        {
            return Rxn.DfrCreate(() =>
            {
                // The loop does not stop at the first match; any number of matches leads to one
                // exception.
                bool foundVNCProc = false;
                foreach (var runningApplication in NSWorkspace.SharedWorkspace.RunningApplications)
                {
                    // Apps with a null or blank bundle identifier are skipped and cannot match.
                    if (runningApplication != null && !string.IsNullOrWhiteSpace(runningApplication.BundleIdentifier))
                    {
                        if (_vncServerProcesses.Any(str => runningApplication.BundleIdentifier.Contains(str)))
                        {
                            foundVNCProc = true;
                        }
                    }
                }

                if (foundVNCProc)
                {
                    throw new Exception($"{ReplayApp.Name} app has detected that VNC Server is running in the background.{Environment.NewLine}Please terminate or stop VNC Server before starting {ReplayApp.Name} app again.");
                }
                return Unit.Default;
            }, null, false);
        }

        public void Dispose()
        { }
    }
}
