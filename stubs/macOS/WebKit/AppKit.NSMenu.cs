// Stand-in for the macOS framework AppKit (NSMenu, NSMenuItem: the context menu a WKWebView opens; nothing is drawn).
using System;
using Foundation;

namespace AppKit
{
    [Register("NSMenu", true)]
    public partial class NSMenu : NSObject
    {
        public NSMenu() : this("") { }
        public NSMenu(string title) { Title = title ?? ""; }

        public string Title { get; set; }

        /// <summary>The menu's items, in order; setting replaces them all.</summary>
        public NSMenuItem[] Items { get; set; } = Array.Empty<NSMenuItem>();
    }

    [Register("NSMenuItem", true)]
    public partial class NSMenuItem : NSObject
    {
        public NSMenuItem() : this("") { }
        public NSMenuItem(string title) { Title = title ?? ""; }

        public string Title { get; set; }

        public override string ToString() => Title;
    }
}
