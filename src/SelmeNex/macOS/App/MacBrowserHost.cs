/*
 * Hosts the replay web view on macOS and manages the native window and OS lockdown around it. At
 * construction it starts a UI-thread lookup that caches the first native window in the static
 * MainWindow, titles, sizes and centres it, and passes it to the form and dialog factories.
 * MakeFullScreen starts an assessment session, waits for IsStarted to report true, then hides the
 * dock and menu bar, blocks app switching and force quit, and toggles the cached window to full
 * screen. MakeNormalScreen resets those options and ends the session, and both return at once when
 * DEBUG_EnforceOsLockdowns is off. StopFromSleeping holds an IOKit display-sleep assertion for as
 * long as its handle lives, and the blackout and top-most members do nothing here.
 */
using System;
using AppKit;
using EtoForms = global::Eto.Forms;
using Foundation;
using SelmeNex.Domain.Interfaces;
using CoreGraphics;
using System.Linq;
using System.Reactive.Linq;
using System.IO;
using ObjCRuntime;
using Autofac;
using SelmeNex.AppForms;
using Rxns;
using SelmeNex.Domain.Services.Application;
using System.Runtime.InteropServices;
using Logger = SelmeNex.Domain.Services.Application.Logger;
using System.Reactive.Disposables;
using System.Reactive.Concurrency;
using SelmeNex.Domain.Services.Application.HttpProxy;
using System.Reactive;
using Xamarin.Forms.Platform.iOS;
using CoreFoundation;
using System.Reactive.Subjects;
using SelmeNex.AppForms.Eto;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.App;
using SelmeNex.AppEto;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// MacBrowserHost
    /// </summary>
    public class MacBrowserHost : WkWebViewReplayBrowser, IBrowserHost, IDisposeOnCloseBrowser
    {
        /// <summary>
        /// Static, so every instance and later call shares one window once it has been discovered;
        /// MakeFullScreen toggles it directly and relies on discovery having set it.
        /// </summary>
        public static NSWindow MainWindow;

        private readonly IReplayUIThread _ui;

        private readonly IReplayUIFormFactory _ff;
        private readonly IReplayUIDialogFactory _dialogs;
        private readonly IReplayAppConsts _replayConsts;

        /// <summary>
        /// IOKit power-management entry points; StopFromSleeping creates an assertion with the
        /// first and releases it by its id with the second.
        /// </summary>
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
         public static extern int IOPMAssertionCreateWithName(IntPtr assertionType, int assertionLevel, IntPtr assertionName, out int assertionID);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
        public static extern int IOPMAssertionRelease(int assertionID);

        static MacBrowserHost()
        {
        }

        public ReplayComponentType ShutdownSequence => ReplayComponentType.Browser;

        /// <summary>
        /// Returns the cached window at once when set; otherwise, on the UI thread, it takes the
        /// first application window, and on failure logs, calls NSApplication.Init and retries
        /// once, so a second failure reaches the subscriber.
        /// </summary>
        public IObservable<NSWindow> DiscoverMainWindowAndStyle()
        {
            if (MainWindow != null) return MainWindow.ToObservable();

            Logger.LogDebug("Attempting to lookup MacOS native window");

            return _ui.InvokeOnUiThread("GetMainNSWindow", () =>
            {
                //https://bugzilla.xamarin.com/show_bug.cgi?id=26200
                try
                {
                    MainWindow = NSApplication.SharedApplication.DangerousWindows[0];
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to init with", ex);
                    NSApplication.Init();
                    MainWindow = NSApplication.SharedApplication.DangerousWindows[0];
                }

                MainWindow.Title = ReplayApp.Name;

                // The origin 0,0 only lasts until Center moves the window; display: false skips an
                // immediate redraw.
                MainWindow.SetFrame(new CGRect(0, 0, _replayConsts.Width, _replayConsts.Height),
                    display: false);
                MainWindow.Center();
                MainWindow.AnimationBehavior = NSWindowAnimationBehavior.None;

                Logger.LogDebug($"Viewport ({MainWindow.Frame.X},{MainWindow.Frame.Y}, {MainWindow.Frame.Width}x{MainWindow.Frame.Height}))");

                //Clear the delegate before we start so when you close the app and come back
                //it doesn't complain about calling gui methods on the wrong screen
                MainWindow.WeakDelegate = null;

                // Both factories get the same window so forms and dialogs created later can attach
                // to it.
                _ff.SetMainWindow(MainWindow);
                _dialogs.SetMainWindow(MainWindow);

                return MainWindow;
            }, false);
        }

        /// <summary>
        /// Shared by MakeFullScreen and MakeNormalScreen; its IsStarted stream gates entry to kiosk
        /// mode.
        /// </summary>
        readonly AssessmentModeAdapter _aeSession = new AssessmentModeAdapter();
        readonly CompositeDisposable _resources = new CompositeDisposable();

        public MacBrowserHost(ReplayWebView webView, IReplayAppConsts replayConsts, IReplayUIFormFactory ff, IReplayUIDialogFactory dialogs, IReplayUIThread ui) : base(webView, replayConsts, dialogs)
        {
            _replayConsts = replayConsts;

            _ui = ui;
            _ff = ff;
            _dialogs = dialogs;

            // Errors are logged rather than thrown, so a failed lookup leaves MainWindow null.
            DiscoverMainWindowAndStyle().CatchAndLogErrors();
        }

        /// <summary>
        /// Returning early when a session is already started keeps repeated calls from starting a
        /// second session or toggling full screen back off.
        /// </summary>
        public override IObservable<Unit> MakeFullScreen()
        {
            // We already in kiosk mode
            if (!ReplayApp.DEBUG_EnforceOsLockdowns || _aeSession.IsStarted.Value())
            {
                return Unit.Default.ToObservable();
            }
            return Rxn.MakeReliable(() => _uiThread.InvokeOnUiThread("Kiosk", Rxn.Create(() =>
            {
                Logger.LogDebug("Starting Assessment.");

                // The chain waits for the first true on IsStarted, so the presentation options are
                // applied only after the session reports it has started.
                _aeSession.StartAssessmentSession();
                return _aeSession.IsStarted.FirstAsync(w => w);
            }).Do(_ =>
            {
                Logger.LogDebug("Styling to full screen.");

                // These options stay in force until MakeNormalScreen resets them to Default.
                NSApplication.SharedApplication.PresentationOptions =
                          NSApplicationPresentationOptions.HideDock |
                            NSApplicationPresentationOptions.HideMenuBar |
                            NSApplicationPresentationOptions.DisableAppleMenu |
                            NSApplicationPresentationOptions.DisableProcessSwitching |
                            NSApplicationPresentationOptions.DisableForceQuit |
                            NSApplicationPresentationOptions.DisableHideApplication |
                            NSApplicationPresentationOptions.AutoHideToolbar;

                MainWindow.ToggleFullScreen(null);
            })), e =>
            {
                Logger.LogInfo("Failed to enter Assessment mode!", e.ToString());
            }).Select(_ => Unit.Default);
        }

        public override IObservable<Unit> MakeNormalScreen()
        {
            // Unlike MakeFullScreen, this does not check IsStarted; whenever lockdowns are
            // enforced it resets the options and ends the session.
            if (!ReplayApp.DEBUG_EnforceOsLockdowns)
            {
                return Unit.Default.ToObservable();
            }
            return Rxn.MakeReliable(() => _uiThread
                 .InvokeOnUiThread("Kioskdisable", Rxn.Create(() =>
                 {
                     Logger.LogDebug("Exiting Assessment.");

                     // The options are reset before the session ends, and the window's full-screen
                     // state is not toggled here.
                     NSApplication.SharedApplication.PresentationOptions = NSApplicationPresentationOptions.Default;

                     _aeSession.End();
                 })), e =>
                 {
                     Logger.LogDebug("Failed to exit Assessment mode!", e.ToString());
                 }).Select(_ => Unit.Default);
        }

        public override IObservable<Unit> BlackoutScreen()
        {
            return Unit.Default.ToObservable();
        }

        public override IDisposable StopFromSleeping()
        {
            // The CFStrings go into the returned CompositeDisposable, so they stay alive until the
            // handle is disposed, after their handles have been passed to IOKit.
            CFString noDisplaySleepAssert = new CFString("NoDisplaySleepAssertion");
            CFString stopSleepAction = new CFString("Watching Clip");
            // Zero means no assertion has been taken, which the release guard below relies on when
            // the handle is disposed before the timer fires.
            int assertionID = 0;

            // The assertion is requested once, when the 29 second timer fires. Disposing the handle
            // stops the timer, releases the assertion if it was made, then frees the CFStrings.
            return new CompositeDisposable(Rxn.Then(TimeSpan.FromSeconds(29), true)
                      .Do(_ => { IOPMAssertionCreateWithName(noDisplaySleepAssert.Handle, 255, stopSleepAction.Handle, out assertionID); })
                      .CatchAndLogErrors(),
                      Disposable.Create(() => { if (assertionID != 0) IOPMAssertionRelease(assertionID); }), noDisplaySleepAssert, stopSleepAction);
        }

        /// <summary>
        /// Tracked resources are disposed and the collection cleared before the base class
        /// disposes.
        /// </summary>
        public override void Dispose()
        {
            _resources.Dispose();
            _resources.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Has no effect on macOS and returns an empty handle, as do RestoreFromBlackout and
        /// SetTopMost.
        /// </summary>
        public override IDisposable BlackoutOtherScreens()
        {
            return Disposable.Empty;
        }

        public override IDisposable RestoreFromBlackout()
        {
            return Disposable.Empty;
        }

        public override IDisposable SetTopMost(bool isTop)
        {
            return Disposable.Empty;
        }

        /// <summary>
        /// Pairs a full-screen flag with a completion signal; because OnComplete is a
        /// ReplaySubject, subscribers that arrive after Done still receive the Unit and the
        /// completion.
        /// </summary>
        public class DisaplayTask
        {
            public bool IsFullScreen { get; set; }
            public ReplaySubject<Unit> OnComplete { get; set; } = new ReplaySubject<Unit>();

            public DisaplayTask(bool isFullScreen)
            {
                IsFullScreen = isFullScreen;
            }

            /// <summary>
            /// Emits one Unit and then completes; on a second call the subject has already
            /// completed, so the extra OnNext is ignored.
            /// </summary>
            public void Done()
            {
                OnComplete.OnNext(Unit.Default);
                OnComplete.OnCompleted();
            }
        }
    }
}
