/*
 * Starts the macOS app and hosts its web UI. Main hands the arguments to MacReplayApp.Run. Once
 * its view loads, ViewController builds a WKWebView configuration from several attachers and adds
 * a ReplayWebView sized to the view. It then registers that view, itself and a hand-built browser
 * host into the container that ReplayAppBridge.Run sets up. Key presses reaching the controller
 * are logged, Command shortcuts become standard edit actions, and F-keys or letters are pushed as
 * key combinations onto a static subject exposed by OnKeyCombination. RunTest repeatedly starts a
 * process and kills each new process it sees, while pumping the main run loop.
 */
using System;
using System.Linq;
using System.Threading;
using AppKit;
using Foundation;
using CoreFoundation;
using Rxns.Playback;
using SelmeNex.Domain.Services.Application;
using SelmeNex.AppForms.Eto;
using SelmeNex.App;
using System.Reactive;
using System.Reactive.Linq;
using System.IO;
using SelmeNex.macOS.App;
using System.Reflection;
using Autofac;
using WebKit;
using CoreGraphics;
using ObjCRuntime;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Common;
using SelmeNex.Domain.Interfaces.Remote;
using Rxns;
using System.Reactive.Concurrency;
using SelmeNex.macOS;
using System.Diagnostics;

namespace SelmeNex.macOS
{
	class MainClass
	{
		static int Main(string[] args)
		{
			// The exit code is fixed at 0 once Run returns.
			MacReplayApp.Run(args);

			return 0;
		}

		public static void RunTest()
		{
			// AppKit is initialised once, before the ten runs below, which all share one spawn
			// scheduler and one process provider.
			AppKit.NSApplication.Init();

			var spawnLoop = new EventLoopScheduler();
			var processes = new App.MacProcessProvider();

			// Each run blocks its caller until the five-second timer clears cancel, so ten runs
			// take about fifty seconds.
			for (int i = 0; i < 10; i++)
			{
				ReplayApp.Logger.LogDebug($"Run #{i}");
				should_not_fail_when_observing_runningapps(processes, spawnLoop);
			}
		}
		

		/// <summary>
		/// In each run, every newly seen process is killed, a process is started 500 ms in, and the
		/// subscriptions are torn down after 5 s, while the calling thread pumps the main run loop.
		/// </summary>
		public static void should_not_fail_when_observing_runningapps(MacProcessProvider processes, IScheduler spawnLoop)
		{
			//watch procs for 5s
			var cancel = new CancellationTokenSource();

			// MakeReliable is given a factory for the new-process stream plus an error logger;
			// each reported process is logged and killed unless it has already exited.
			var cancelSub = ReplayApp.Logger.CatchAndLogErrors(Rxn.MakeReliable(()
				=> processes.GetNewProcesses()
					.Do(p =>
					{
						ReplayApp.Logger.LogDebug("Saw proc: " + p.Name);
						// GetProcessById throws if the process is already gone; that exception is
						// not caught here and surfaces in the watched stream.
						var proc = Process.GetProcessById(p.ProcessId);
						if(!proc.HasExited)
							proc.Kill();
					
					}),
				e => ReplayApp.Logger.LogError("running apps watcher failed", e)), null);

			// Failures to start the process are only logged, so the timed subscription below keeps
			// running.
			Action spawnProcess = () =>
			{
				try
				{
					Process.Start("/Applications/safari.app");
				}catch(Exception e)
				{
					ReplayApp.Logger.LogError("while killing", e);
				}
			};
			// The spawn timer is given spawnLoop, the EventLoopScheduler shared by all ten runs.
			var spawnNew = ReplayApp.Logger.CatchAndLogErrors(Rxn.Then(500.Ms(), true,spawnLoop).Do(_ =>
			{
				ReplayApp.Logger.LogDebug("Spawning");
				spawnProcess();
			}), null);

			// FirstAsync limits teardown to the first tick. Setting cancel to null ends the pump
			// loop below, and cancelSub is disposed only after a further one-second wait, which
			// gives the watcher time to see the last spawned process.
			ReplayApp.Logger.CatchAndLogErrors(Rxn.Then(5.Seconds()).Do(_ =>
			{
				ReplayApp.Logger.LogDebug("Canceling");
				
				cancel.Dispose();
				spawnNew.Dispose();
				cancel = null;
				ReplayApp.Rxnx.SpinWait(1.Seconds());
				cancelSub.Dispose();
			}).FirstAsync());

			// Pumps the main CFRunLoop in 1 ms slices, returning after each handled source, so
			// main-thread work can run while this thread waits.
			while (cancel != null)
			{
				CFRunLoop.Main.RunInMode(NSRunLoopMode.Default.GetConstant(), 0.001, true);
                System.Threading.Thread.SpinWait(10);
			}
		}


	}

	/// <summary>
	/// Register exposes the class to the Objective-C runtime under the name ViewController, so a
	/// storyboard or nib can create it through the NativeHandle constructor.
	/// </summary>
	[Register("ViewController")]
	public class ViewController : NSViewController, IKeyCombinationsProvider
	{
		/// <summary>
		/// Static, so every instance and every OnKeyCombination subscriber share one key stream;
		/// events are pushed from PublishKeyEventToReplay.
		/// </summary>
		public static System.Reactive.Subjects.ISubject<IKeyCombinationEventArgs> _keys = new System.Reactive.Subjects.Subject<IKeyCombinationEventArgs>();

		public ViewController(NativeHandle handle) : base(handle)
		{
			ReplayApp.Logger.LogInfo("Loading viewcontroller");
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();

			ReplayApp.Platform = ReplayPlatform.MacOS;

			var _log = ReplayApp.Logger;
			_log.WriteToDebug();

			var repo = new InMemoryTapeRepo(_ => new InMemoryTapeSource());
			var replayApi = new SelmeNex.App.WkWebViewReplayApiBridge();
			var webAppLogger = new iOS.WkWebViewReplayLogger();


			var replayConsts = new MacReplayConsts();
			var pwd = new PasswordService();
			var key = new DotnetBekGenerator(pwd);

			var cfg = new WKWebViewConfiguration();
			// Each attacher takes the configuration and returns it. The two defined in this file
			// add document-end user scripts in the order they are called.
			cfg = webAppLogger.Attach(cfg);
			// The user agent suffix carries the OS version as major.minor.patch, the secure header
			// from the key generator, obtained by blocking on WaitR, and the platform name.
			cfg.ApplicationNameForUserAgent = $"DeviceVersion {NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major}.{NSProcessInfo.ProcessInfo.OperatingSystemVersion.Minor}.{NSProcessInfo.ProcessInfo.OperatingSystemVersion.PatchVersion} SEB REPLAY {key.GetSecureHeader().WaitR()} {ReplayPlatform.MacOS}";

			cfg = replayApi.Attach(cfg);
			cfg = WkWebViewDisableWebContextMenus.Attach(cfg);
			 
			cfg = WkWebViewEnableBlobLink.Attach(cfg);

			if (ReplayApp.DEBUG_EnableDEBUGMODE)
			{
				//Allow for debug menu
				cfg.Preferences.SetValueForKey(NSNumber.FromBoolean(true), new NSString("DeveloperExtrasEnabled"));
			}

			// Turns off WebKit's backspace-as-back navigation, so the key cannot leave the current
			// page.
			cfg.Preferences.SetValueForKey(NSNumber.FromBoolean(false), new NSString("BackspaceKeyNavigationEnabled"));


			var webView = new ReplayWebView(new CGRect(0, 0, View.Frame.Width, View.Frame.Height), cfg);

			View.AddSubview(webView);
			webView.Frame = new CGRect(0, 0, View.Frame.Width, View.Frame.Height);

			// Each window resize notification re-fits the web view to the controller's view.
			// Skip(1) ignores the first notification after subscribing, and the subscription is
			// disposed in the FinallyR action below.
			var resizeWebView = _log.CatchAndLogErrors(Rxn.Create<Unit>(o => NSNotificationCenter.DefaultCenter.AddObserver(NSWindow.DidResizeNotification, x =>
			{
				o.OnNext(Unit.Default);
			})).Skip(1)
				.Do(_ =>
			{
				webView.Frame = new CGRect(0, 0, View.Frame.Width, View.Frame.Height);
			}));

			EtoReplayDialogFactory.PlatformBoostrapper = new Eto.Mac.Platform();

            // The size is taken from the main screen, not the view, so replayConsts holds the full
            // display size.
            replayConsts.Width = (float)AppKit.NSScreen.MainScreen.Frame.Size.Width;
            replayConsts.Height = (float)AppKit.NSScreen.MainScreen.Frame.Size.Height;
            replayConsts.args = MacReplayApp.Args;

			// Content is looked up next to the executing assembly. A missing folder is only
			// logged, and the zip path is still registered below.
			var me = new FileInfo(Assembly.GetExecutingAssembly().Location);

			var contentDir = Path.Combine(me.DirectoryName, "Content");

			if (!Directory.Exists(contentDir))
			{
				_log.LogDebug("REPLAY WILL NOT FUNCTION CORRECLT, NO INDEXHTML");
			}
			else
			{
				foreach (var x in Directory.GetFiles(Path.Combine(contentDir), "*.*", SearchOption.AllDirectories))
				{
					_log.LogDebug((Path.Combine(contentDir, x) ?? ""), "CONTENT");
				}
			}

			// This callback adds macOS registrations to the container that ReplayAppBridge.Run
			// builds. The FinallyR action disposes the resize watcher and exits the process with
			// code 0.
			_log.CatchAndLogErrors(ReplayAppBridge.Run(replayConsts, cb =>
			{
				
				cb.RegisterModule<MacModule>();
				cb.Register(_ => pwd).AsImplementedInterfaces().SingleInstance();
				cb.Register(_ => key).AsImplementedInterfaces().SingleInstance();
				// ExternallyOwned keeps the container from disposing the web view, which belongs
				// to this controller's view hierarchy.
				cb.Register(_=>webView).AsSelf().SingleInstance().ExternallyOwned();
				
				// The browser host is built by hand so that SetReplay can wire it. The callback
				// passed there attaches the JS browser API to the browser it receives, using the
				// same replayApi that was attached to the configuration.
				cb.Register(a =>
				{
					var cc = a.Resolve<IComponentContext>();

					var bh = new MacBrowserHost(cc.Resolve<ReplayWebView>(), cc.Resolve<IReplayAppConsts>(), cc.Resolve<IReplayUIFormFactory>(), cc.Resolve<IReplayUIDialogFactory>(), cc.Resolve<IReplayUIThread>());

					bh.SetReplay(cc.Resolve<ICleanCacheManager>()
						, cc.Resolve<IProfileManager>()
						, cc.Resolve<IReplayUIThread>()
						, cc.Resolve<IClipboardManager>()
						, b =>
					{
						replayApi.Attach(b, cc.Resolve<IReplayJsBrowserApi>());
					}, cc.Resolve<SelmeNex.App.Helpers.JSFixZoomHack>()
					);

					return bh;
				}).SingleInstance().ExternallyOwned().AsImplementedInterfaces();

				// Registering this controller lets the container supply IKeyCombinationsProvider,
				// backed by the static _keys subject.
				cb.Register(_ => this).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
				// Registered as a plain string, so any component resolving string gets this path.
				cb.Register(_ => Path.Combine(contentDir,"indexhtml.zip")).AsSelf().SingleInstance();
			}).FinallyR(() =>
			{
					resizeWebView.Dispose();
					Environment.Exit(0);
			}));
		}

	
	    /// <summary>
	    /// Order: log the key, run Command shortcuts, publish the key combination, then pass the
	    /// event to the base class. Any exception is logged and swallowed, so it does not escape
	    /// KeyDown.
	    /// </summary>
	    public override void KeyDown(NSEvent theEvent)
	    {
            try
            {
			
                ReplayApp.Logger.LogDebug($"Saw Key {theEvent.CharactersIgnoringModifiers}:{theEvent.KeyCode}:{toModifer(theEvent)}");
	
                FixSpecialKeys(theEvent);
			
                PublishKeyEventToReplay(theEvent);

                base.KeyDown(theEvent);
            }
            catch (Exception e)
            {
                ReplayApp.Logger.LogError("Failed to process keydown", e);
            }
		}

		/// <summary>
		/// Out target for Enum.TryParse, reused across calls; it is only read right after a
		/// successful parse.
		/// </summary>
		object _charTyped;

		private void PublishKeyEventToReplay(NSEvent theEvent)
		{
			
			// F1 to F12 are matched by hardware key code first. Otherwise the unmodified
			// characters are prefixed with Key and parsed case-insensitively, so "a" or "A"
			// becomes KeyKeyA's member KeyCode.KeyA if it exists. Empty input, or text with no
			// matching member, yields no event.
			var key = DetectFunctionKey(theEvent.KeyCode) ??
			          //if a letter (including shift for casing)
			          (!theEvent.CharactersIgnoringModifiers.IsNullOrWhiteSpace() && Enum.TryParse(typeof(KeyCode), "Key" + theEvent.CharactersIgnoringModifiers, true,
				          out _charTyped)
				          ? (KeyCode) _charTyped
				          : (KeyCode?) null);


			if (key.HasValue) _keys.OnNext(new KeyCombinationsProvider.KeyCombinationEventArgs(new Domain.Interfaces.KeyCombination(key.Value, toModifer(theEvent)), null));
		}

		//https://developer.apple.com/documentation/carbon/1540/events/keycodes?language=objc
		private KeyCode? DetectFunctionKey(ushort keyCode)
		{
			// Maps the NSKey function-key codes to KeyCode; any other code returns null, so the
			// caller falls back to character parsing.
			switch (keyCode)
			{
                case (ushort)NSKey.F1:
                    return KeyCode.F1;
                case (ushort)NSKey.F2:
                    return KeyCode.F2;
                case (ushort)NSKey.F3:
                    return KeyCode.F3;
                case (ushort)NSKey.F4:
                    return KeyCode.F4;
                case (ushort)NSKey.F5:
                    return KeyCode.F5;
                case (ushort)NSKey.F6:
                    return KeyCode.F6;
                case (ushort)NSKey.F7:
                    return KeyCode.F7;
                case (ushort)NSKey.F8:
                    return KeyCode.F8;
                case (ushort)NSKey.F9:
                    return KeyCode.F9;
                case (ushort)NSKey.F10:
                    return KeyCode.F10;
                case (ushort)NSKey.F11:
                    return KeyCode.F11;
                case (ushort)NSKey.F12:
                    return KeyCode.F12;
                default:
                    return null;
            }
		}

		/// <summary>
		/// Masking to device-independent flags and testing for equality means only Command on its
		/// own qualifies; Command+Shift+V, for instance, does nothing here.
		/// </summary>
		private void FixSpecialKeys(NSEvent theEvent)
		{
			//fixup web-view paste
			var isPressingCtrlCommand = (theEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask) == NSEventModifierMask.CommandKeyMask;

			if (!isPressingCtrlCommand) return;

			//handle ctrl+a/c/v/x/z
			switch (theEvent.KeyCode)
			{
				case (ushort)NSKey.V: //ctrl+v
					// SendAction with a null target goes to the first responder and up the
					// responder chain, so the focused web content receives the standard edit
					// action.
					NSApplication.SharedApplication.SendAction(new Selector("paste:"), null, this);
					break;
				case (ushort)NSKey.C: //ctrl+c
					NSApplication.SharedApplication.SendAction(new Selector("copy:"), null, this);
					break;
				case (ushort)NSKey.X: //ctrl+x
					NSApplication.SharedApplication.SendAction(new Selector("cut:"), null, this);
					break;
				case (ushort)NSKey.Z: //ctrl+z
					NSApplication.SharedApplication.SendAction(new Selector("undo:"), null, this);
					break;
				case (ushort)NSKey.A: //ctrl+a
					NSApplication.SharedApplication.SendAction(new Selector("selectAll:"), null, this);
					break;
			}
		}

		/// <summary>
		/// Command or Control is checked before Option, and the result is a single modifier value,
		/// never a combination.
		/// </summary>
		private KeyModifiers toModifer(NSEvent theEvent)
		{
			if (theEvent.ModifierFlags.HasFlag(NSEventModifierMask.CommandKeyMask) || theEvent.ModifierFlags.HasFlag(NSEventModifierMask.ControlKeyMask)) return KeyModifiers.Shift;
			if (theEvent.ModifierFlags.HasFlag(NSEventModifierMask.AlternateKeyMask)) return KeyModifiers.Ctrl;
			return KeyModifiers.None;
		}

		/// <summary>
		/// Exposes the static subject, so subscribers receive keys from any ViewController
		/// instance.
		/// </summary>
		public IObservable<IKeyCombinationEventArgs> OnKeyCombination => _keys;

		private void ReleaseDesignerOutlets()
		{

		}
	}

	public class WkWebViewDisableWebContextMenus
	{
		/// <summary>
		/// Only when DEBUG_EnforceOsLockdowns is set, this injects a document-end script into every
		/// frame that cancels each contextmenu event. Otherwise cfg comes back unchanged.
		/// </summary>
		public static WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
		{
			if (ReplayApp.DEBUG_EnforceOsLockdowns)
			{


				//https://developer.apple.com/forums/thread/88198?page=3
				cfg.UserContentController.AddUserScript(new WKUserScript(new NSString(
						@"
window.addEventListener('contextmenu', (event) =>
{
    event.preventDefault();
});
".CleanJSCommentsAndLines()), WKUserScriptInjectionTime.AtDocumentEnd, false));
			}
			return cfg;
		}
	}

	public class WkWebViewEnableBlobLink
	{
		public static WKWebViewConfiguration Attach(WKWebViewConfiguration cfg)
		{
			// Always injected into every frame. Clicks on links whose href starts with blob: are
			// cancelled, and the blob is fetched and read as a data URL. That URL is then written
			// back to the link and opened in the link's target, or in the current window when it
			// has none.
			cfg.UserContentController.AddUserScript(new WKUserScript(new NSString(@"

function blobToDataURL(blob, callback) {
    var a = new FileReader();
    a.onload = function(e) {callback(e.target.result);}
    a.readAsDataURL(blob);
}

document.addEventListener('click', function(event) {
  if ( event.target.matches('a[href^=""blob:""]') ) {
     event.preventDefault();
     (async el=>{
       const url = el.href;
       const blob = await fetch(url).then(r => r.blob());
       blobToDataURL(blob, datauri => window.open(el.href=datauri,el.target||'_self'));
     })(event.target);
   }
});

".CleanJSCommentsAndLines()), WKUserScriptInjectionTime.AtDocumentEnd, false));
			return cfg;
		}
	}
}
