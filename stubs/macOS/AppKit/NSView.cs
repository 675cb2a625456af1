// Stand-in for the macOS framework AppKit (responders and views; nothing is drawn).
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    [Register("NSResponder", true)]
    public partial class NSResponder : NSObject
    {
        public NSResponder() { }
        protected internal NSResponder(NativeHandle handle) : base(handle) { }

        public virtual NSResponder NextResponder { get; set; }

        /// <summary>Default as in AppKit: passes the key on to the next responder; at the end of the chain the key is
        /// not handled and macOS beeps.</summary>
        public virtual void KeyDown(NSEvent theEvent)
        {
            if (NextResponder != null) NextResponder.KeyDown(theEvent);
            else Console.WriteLine("[host] beep (key not handled)");
        }

        public virtual void KeyUp(NSEvent theEvent) => NextResponder?.KeyUp(theEvent);
    }

    [Register("NSView", true)]
    public partial class NSView : NSResponder
    {
        readonly List<NSView> subviews = new List<NSView>();
        NSWindow window;

        public NSView() { }
        public NSView(CGRect frameRect) { Frame = frameRect; }
        protected internal NSView(NativeHandle handle) : base(handle) { }

        public virtual CGRect Frame { get; set; }
        public virtual CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);
        public virtual bool Hidden { get; set; }
        public NSView Superview { get; private set; }
        public NSView[] Subviews { get { lock (subviews) return subviews.ToArray(); } }

        /// <summary>The window this view is in (its own, or its superview's).</summary>
        public virtual NSWindow Window
        {
            get => window ?? Superview?.Window;
            internal set => window = value;
        }

        public virtual void AddSubview(NSView aView)
        {
            if (aView == null) return;
            aView.RemoveFromSuperview();
            lock (subviews) subviews.Add(aView);
            aView.Superview = this;
            aView.NextResponder = this;
        }

        public virtual void RemoveFromSuperview()
        {
            var parent = Superview;
            if (parent == null) return;
            lock (parent.subviews) parent.subviews.Remove(this);
            Superview = null;
        }

        /// <summary>Called before the view's context menu opens (AppKit: -willOpenMenu:withEvent:). Default: nothing.</summary>
        public virtual void WillOpenMenu(NSMenu menu, NSEvent theEvent) { }

        /// <summary>AppKit's default: the key equivalent is not handled here.</summary>
        public virtual bool PerformKeyEquivalent(NSEvent theEvent) => false;
    }
}
