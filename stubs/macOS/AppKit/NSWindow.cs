// Stand-in for the macOS framework AppKit (windows, view controllers and the screen; nothing is drawn).
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public enum NSWindowLevel : long
    {
        Normal = 0,
        Dock = 20,
        Floating = 3,
        ModalPanel = 8,
        MainMenu = 24,
        Status = 25,
        PopUpMenu = 101,
        ScreenSaver = 1000,
    }

    public enum NSWindowAnimationBehavior : long
    {
        Default = 0,
        None = 2,
        DocumentWindow = 3,
        UtilityWindow = 4,
        AlertPanel = 5,
    }

    /// <summary>The one screen of the stand-in: a fixed size, no display needed.</summary>
    [Register("NSScreen", true)]
    public partial class NSScreen : NSObject
    {
        static readonly NSScreen main = new NSScreen(new CGRect(0, 0, 1440, 900));
        NSScreen(CGRect frame) { Frame = frame; }

        public static NSScreen MainScreen => main;
        public static NSScreen[] Screens => new[] { main };
        public CGRect Frame { get; }
        /// <summary>The frame less the menu bar (25 points at the top).</summary>
        public CGRect VisibleFrame => new CGRect(Frame.X, Frame.Y, Frame.Width, Frame.Height - 25);
    }

    [Register("NSWindow", true)]
    public partial class NSWindow : NSResponder
    {
        public static readonly NSString DidResizeNotification = new NSString("NSWindowDidResizeNotification");
        public static readonly NSString WillCloseNotification = new NSString("NSWindowWillCloseNotification");
        public static readonly NSString DidEnterFullScreenNotification = new NSString("NSWindowDidEnterFullScreenNotification");
        public static readonly NSString DidExitFullScreenNotification = new NSString("NSWindowDidExitFullScreenNotification");

        static readonly List<NSWindow> appWindows = new List<NSWindow>();

        /// <summary>The application's windows (the ones NSApplication.DangerousWindows lists), in creation order.</summary>
        internal static NSWindow[] AppWindows { get { lock (appWindows) return appWindows.ToArray(); } }

        readonly bool listed;
        string title = "";
        NSViewController contentViewController;
        NSView contentView;
        CGRect frameBeforeFullScreen;

        /// <summary>A window of the application (listed in NSApplication.DangerousWindows until closed).</summary>
        public NSWindow() : this(true) { }

        internal NSWindow(bool listedByApplication)
        {
            listed = listedByApplication;
            if (listed) lock (appWindows) appWindows.Add(this);
        }

        protected internal NSWindow(NativeHandle handle) : base(handle)
        {
            listed = true;
            lock (appWindows) appWindows.Add(this);
        }

        public string Title
        {
            get => title;
            set
            {
                title = value ?? "";
                if (IsVisible) Console.WriteLine($"[host] window title \"{title}\"");
            }
        }

        public CGRect Frame { get; private set; }

        public NSWindowLevel Level { get; set; }

        public NSWindowAnimationBehavior AnimationBehavior { get; set; }

        /// <summary>The window's delegate (any object; nothing calls it here).</summary>
        public NSObject WeakDelegate { get; set; }

        public bool IsVisible { get; internal set; }

        /// <summary>True while the window is shown as a sheet on another window.</summary>
        public bool IsSheet { get; internal set; }

        public bool IsFullScreen { get; private set; }

        public NSResponder FirstResponder { get; private set; }

        public NSViewController ContentViewController
        {
            get => contentViewController;
            set
            {
                contentViewController = value;
                if (value != null) ContentView = value.View;
            }
        }

        public NSView ContentView
        {
            get => contentView;
            set
            {
                if (contentView != null) contentView.Window = null;
                contentView = value;
                if (value != null)
                {
                    value.Window = this;
                    value.Frame = new CGRect(0, 0, Frame.Width, Frame.Height);
                }
            }
        }

        /// <summary>Makes the responder the first responder; true when it took the role.</summary>
        public bool MakeFirstResponder(NSResponder aResponder)
        {
            FirstResponder = aResponder;
            return true;
        }

        public void SetFrame(CGRect frameRect, bool display)
        {
            var resized = frameRect.Size != Frame.Size;
            Frame = frameRect;
            if (contentView != null) contentView.Frame = new CGRect(0, 0, frameRect.Width, frameRect.Height);
            if (listed) Console.WriteLine($"[host] window \"{title}\" frame x {frameRect.X} y {frameRect.Y} size {frameRect.Width}x{frameRect.Height}");
            if (resized) NSNotificationCenter.DefaultCenter.PostNotificationName(DidResizeNotification, this);
        }

        public void SetFrame(CGRect frameRect, bool display, bool animate) => SetFrame(frameRect, display);

        /// <summary>Centres the window on the screen (horizontally centred, a little above the middle, as AppKit does).</summary>
        public void Center()
        {
            var screen = NSScreen.MainScreen.VisibleFrame;
            var x = screen.X + (screen.Width - Frame.Width) / 2;
            var y = screen.Y + (screen.Height - Frame.Height) * 2 / 3;
            Frame = new CGRect(x < 0 ? 0 : x, y < 0 ? 0 : y, Frame.Width, Frame.Height);
            if (listed) Console.WriteLine($"[host] window \"{title}\" centred at x {Frame.X} y {Frame.Y}");
        }

        /// <summary>Enters or leaves full screen: the window takes the whole screen (or gets its frame back).</summary>
        public void ToggleFullScreen(NSObject sender)
        {
            IsFullScreen = !IsFullScreen;
            Console.WriteLine($"[host] window \"{title}\" {(IsFullScreen ? "enters" : "leaves")} full screen");
            if (IsFullScreen)
            {
                frameBeforeFullScreen = Frame;
                SetFrame(NSScreen.MainScreen.Frame, true);
                NSNotificationCenter.DefaultCenter.PostNotificationName(DidEnterFullScreenNotification, this);
            }
            else
            {
                SetFrame(frameBeforeFullScreen, true);
                NSNotificationCenter.DefaultCenter.PostNotificationName(DidExitFullScreenNotification, this);
            }
        }

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            IsVisible = true;
            if (listed) Console.WriteLine($"[host] window \"{title}\" shown, size {Frame.Width}x{Frame.Height}");
        }

        public void OrderOut(NSObject sender) => IsVisible = false;

        public void PerformClose(NSObject sender) => Close();

        /// <summary>Closes the window. When the application's last window closes, the application's delegate is asked
        /// (ApplicationShouldTerminateAfterLastWindowClosed) whether to terminate, as macOS does.</summary>
        public void Close()
        {
            internalClose();
            bool wasListed, noneLeft;
            lock (appWindows)
            {
                wasListed = appWindows.Remove(this);
                noneLeft = appWindows.Count == 0;
            }
            if (!wasListed) return;
            Console.WriteLine($"[host] window \"{title}\" closed");
            IsVisible = false;
            if (noneLeft) NSApplication.SharedApplication.LastWindowClosed();
        }

        /// <summary>Extra closing work of subclasses (the dialogs drop their pending answer).</summary>
        internal virtual void internalClose() { }

        public override string ToString() => $"<NSWindow \"{title}\" {Frame}>";
    }

    [Register("NSPanel", true)]
    public partial class NSPanel : NSWindow
    {
        /// <summary>A panel (alert and file panels): not one of the application's windows.</summary>
        internal NSPanel() : base(false) { }

        internal override void internalClose() => Dialogs.Dismiss(this);
    }

    [Register("NSViewController", true)]
    public partial class NSViewController : NSResponder
    {
        NSView view;

        public NSViewController() { }
        protected internal NSViewController(NativeHandle handle) : base(handle) { }

        /// <summary>The controller's view; as if loaded from the storyboard, it is made on first use, the size of the screen.</summary>
        public virtual NSView View
        {
            get => view ??= new NSView(NSScreen.MainScreen.Frame);
            set => view = value;
        }

        public bool IsViewLoaded => view != null;

        public virtual void ViewDidLoad() { }

        public virtual void ViewWillAppear() { }

        public virtual void ViewDidAppear() { }

        public virtual NSObject RepresentedObject { get; set; }
    }
}
