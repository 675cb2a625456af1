// Stand-in for the macOS framework AppKit (NSApplication: start from Info.plist and Main.storyboard, main loop, termination).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public enum NSApplicationTerminateReply : ulong
    {
        Cancel = 0,
        Now = 1,
        Later = 2,
    }

    [Flags]
    public enum NSApplicationPresentationOptions : ulong
    {
        Default = 0,
        AutoHideDock = 1 << 0,
        HideDock = 1 << 1,
        AutoHideMenuBar = 1 << 2,
        HideMenuBar = 1 << 3,
        DisableAppleMenu = 1 << 4,
        DisableProcessSwitching = 1 << 5,
        DisableForceQuit = 1 << 6,
        DisableSessionTermination = 1 << 7,
        DisableHideApplication = 1 << 8,
        DisableMenuBarTransparency = 1 << 9,
        FullScreen = 1 << 10,
        AutoHideToolbar = 1 << 11,
        DisableCursorLocationAssistance = 1 << 12,
    }

    /// <summary>The application delegate. The stand-in calls these as macOS does.</summary>
    [Register("NSApplicationDelegate", false)]
    public partial class NSApplicationDelegate : NSObject
    {
        public NSApplicationDelegate() { }
        protected internal NSApplicationDelegate(NativeHandle handle) : base(handle) { }

        public virtual void WillFinishLaunching(NSNotification notification) { }
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void DidBecomeActive(NSNotification notification) { }
        public virtual void DidResignActive(NSNotification notification) { }
        public virtual void DidHide(NSNotification notification) { }
        public virtual void DidUnhide(NSNotification notification) { }
        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
        public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender) => NSApplicationTerminateReply.Now;
        public virtual void WillTerminate(NSNotification notification) { }
        public virtual void OpenUrls(NSApplication application, NSUrl[] urls) { }
    }

    [Register("NSApplication", true)]
    public partial class NSApplication : NSResponder
    {
        static readonly object gate = new object();
        static NSApplication shared;
        static int initialized;
        volatile bool running;
        int terminating;
        NSApplicationPresentationOptions presentationOptions;

        NSApplication() { }

        /// <summary>The application (NSApp).</summary>
        public static NSApplication SharedApplication
        {
            get
            {
                lock (gate) return shared ??= new NSApplication();
            }
        }

        /// <summary>Prepares AppKit: the shared application and the main bundle (Info.plist beside the executable).</summary>
        public static void Init()
        {
            _ = SharedApplication;
            if (Interlocked.Exchange(ref initialized, 1) == 1) return;
            _ = NSBundle.MainBundle;
        }

        public NSApplicationDelegate Delegate { get; set; }

        /// <summary>The application's windows.</summary>
        public NSWindow[] DangerousWindows => NSWindow.AppWindows;

        public NSWindow[] Windows => NSWindow.AppWindows;

        public NSWindow MainWindow => NSWindow.AppWindows.LastOrDefault();

        /// <summary>
        /// In this stub the key window is always the last window and so the same as the main
        /// window; in AppKit the two can differ, and the key window can be null while windows are
        /// open.
        /// </summary>
        public NSWindow KeyWindow => MainWindow;

        public bool Running => running;

        public NSApplicationPresentationOptions PresentationOptions
        {
            get => presentationOptions;
            set
            {
                // Any combination is stored here; AppKit throws for combinations it does not
                // allow.
                presentationOptions = value;
                Console.WriteLine($"[host] presentation options: {value}");
            }
        }

        /// <summary>
        /// Starts the application as macOS does: reads Info.plist, loads the storyboard named by NSMainStoryboardFile
        /// (the app delegate and the window with its content view controller, found by their [Register] names),
        /// calls ViewDidLoad, then runs the main loop on the calling thread (main-queue work, InvokeOnMainThread work
        /// and host-console commands) until the application terminates.
        /// </summary>
        public static void Main(string[] args)
        {
            Init();
            MainThread.TakeOver();
            var app = SharedApplication;
            app.running = true;
            try
            {
                Storyboard.LoadMain(app);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[host] the application could not start: {e}");
                Environment.Exit(1);
            }
            HostConsole.StartReader();
            MainThread.Serve(() => false);
        }

        /// <summary>Asks the delegate (ApplicationShouldTerminate); on Now tells it WillTerminate and ends the process
        /// with exit code 0; on Cancel nothing happens.</summary>
        public void Terminate(NSObject sender)
        {
            if (Volatile.Read(ref terminating) == 1) return;
            var reply = Delegate?.ApplicationShouldTerminate(this) ?? NSApplicationTerminateReply.Now;
            // Later is treated like Cancel here. In AppKit, Later waits until
            // ReplyToApplicationShouldTerminate is called.
            if (reply != NSApplicationTerminateReply.Now)
            {
                Console.WriteLine($"[host] terminate request answered {reply}");
                return;
            }
            if (Interlocked.Exchange(ref terminating, 1) == 1) return;
            Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification", this));
            Console.WriteLine("[host] application terminated");
            Environment.Exit(0);
        }

        /// <summary>The last window closed: terminate if the delegate says so.</summary>
        internal void LastWindowClosed()
        {
            var d = Delegate;
            if (d != null && d.ApplicationShouldTerminateAfterLastWindowClosed(this)) Terminate(this);
        }

        /// <summary>Sends an action message; a null target means the first responder.</summary>
        public bool SendAction(Selector theAction, NSObject theTarget, NSObject sender)
        {
            // This stub only prints and always returns true, without sending anything. AppKit
            // delivers the action and returns false when no target takes it.
            Console.WriteLine($"[host] sent {theAction?.Name} to {(theTarget == null ? "first responder" : theTarget.GetType().Name)}");
            return true;
        }

        /// <summary>Ends the current modal dialog (the first one waiting for an answer) with the code.</summary>
        public void StopModalWithCode(nint returnCode) => Dialogs.EndCurrent(returnCode);

        public void StopModal() => Dialogs.EndCurrent(-1000);

        /// <summary>Ends the sheet shown in <paramref name="sheet"/> with the code.</summary>
        public void EndSheet(NSWindow sheet, nint returnCode) => Dialogs.EndSheet(sheet, returnCode);

        public void EndSheet(NSWindow sheet) => Dialogs.EndSheet(sheet, -1000);

        public void ActivateIgnoringOtherApps(bool flag) => Console.WriteLine("[host] application activated");
    }

    /// <summary>Loads Main.storyboard (or the file Info.plist names) as macOS does at start.</summary>
    internal static class Storyboard
    {
        internal static void LoadMain(NSApplication app)
        {
            var bundle = NSBundle.MainBundle;
            var name = bundle.InfoDictionary["NSMainStoryboardFile"]?.ToString() ?? "Main";
            var file = Path.Combine(bundle.ExecutableFolder, name.EndsWith(".storyboard") ? name : name + ".storyboard");
            if (!File.Exists(file) && bundle.BundlePath != bundle.ExecutableFolder)
                file = Path.Combine(bundle.ResourcePath, Path.GetFileName(file));
            if (!File.Exists(file)) throw new FileNotFoundException($"storyboard {name} not found beside the executable", file);

            var doc = XDocument.Load(file);
            var all = doc.Descendants().ToList();
            XElement ById(string id) => id == null ? null : all.FirstOrDefault(e => (string)e.Attribute("id") == id);

            // The application scene: <application> whose delegate outlet points at a <customObject customClass="AppDelegate"/>
            var application = all.FirstOrDefault(e => e.Name.LocalName == "application");
            var delegateId = application?.Descendants().FirstOrDefault(e => e.Name.LocalName == "outlet" && (string)e.Attribute("property") == "delegate")?.Attribute("destination")?.Value;
            var delegateClass = (string)ById(delegateId)?.Attribute("customClass")
                ?? all.Where(e => e.Name.LocalName == "customObject").Select(e => (string)e.Attribute("customClass"))
                      .FirstOrDefault(c => c != null && c != "NSObject" && c != "NSApplication");

            // The initial window controller, its window and (by the window.shadowedContentViewController segue) its content
            var initialId = (string)doc.Root?.Attribute("initialViewController");
            var windowController = ById(initialId) ?? all.FirstOrDefault(e => e.Name.LocalName == "windowController");
            var windowElement = windowController?.Elements().FirstOrDefault(e => e.Name.LocalName == "window");
            var contentId = windowController?.Descendants().FirstOrDefault(e => e.Name.LocalName == "segue"
                && ((string)e.Attribute("relationship"))?.EndsWith("ContentViewController") == true)?.Attribute("destination")?.Value;
            var contentElement = ById(contentId) ?? all.FirstOrDefault(e => e.Name.LocalName == "viewController" && e.Attribute("customClass") != null);
            var controllerClass = (string)contentElement?.Attribute("customClass");

            if (delegateClass != null)
            {
                app.Delegate = (NSApplicationDelegate)Create(delegateClass, typeof(NSApplicationDelegate), false);
                app.Delegate.WillFinishLaunching(new NSNotification("NSApplicationWillFinishLaunchingNotification", app));
            }

            var window = new NSWindow { Title = (string)windowElement?.Attribute("title") ?? bundle.InfoDictionary["CFBundleName"]?.ToString() ?? "" };
            // The window always covers the main screen here; AppKit uses the content rect stored
            // in the storyboard.
            window.SetFrame(NSScreen.MainScreen.Frame, false);
            if (controllerClass != null)
            {
                var controller = (NSViewController)Create(controllerClass, typeof(NSViewController), true);
                controller.View = new NSView(NSScreen.MainScreen.Frame);
                window.ContentViewController = controller;
                controller.ViewDidLoad();
            }
            window.MakeKeyAndOrderFront(app);
            Console.WriteLine($"[host] {bundle.InfoDictionary["CFBundleName"]?.ToString() ?? "application"} started; type a command a line (unknown ones print the list)");

            app.Delegate?.DidFinishLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification", app));
            app.Delegate?.DidBecomeActive(new NSNotification("NSApplicationDidBecomeActiveNotification", app));
        }

        /// <summary>Creates the class registered under <paramref name="registeredName"/> (its [Register] name).</summary>
        static object Create(string registeredName, Type baseType, bool withHandle)
        {
            var type = FindRegistered(registeredName, baseType)
                ?? throw new TypeLoadException($"no class registered as \"{registeredName}\" (a {baseType.Name}) in the program");
            if (withHandle)
            {
                var ctor = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(NativeHandle) }, null);
                if (ctor != null) return ctor.Invoke(new object[] { new NativeHandle((IntPtr)Environment.TickCount64) });
            }
            return Activator.CreateInstance(type, true);
        }

        static Type FindRegistered(string name, Type baseType)
        {
            var entry = Assembly.GetEntryAssembly();
            var assemblies = new[] { entry }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a != entry && !a.IsDynamic)).Where(a => a != null);
            foreach (var a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var match = types.FirstOrDefault(t => baseType.IsAssignableFrom(t) && t.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);
                if (match != null) return match;
            }
            return null;
        }
    }
}
