// Stand-in for the page in a WKWebView: the host console's post, click, back, upload and menu commands.
using System;
using System.Linq;
using System.Threading;
using AppKit;
using Foundation;

namespace WebKit
{
    /// <summary>The page's side of the host console. Each acts on the most recently created web view.</summary>
    internal static class WebKitHostCommands
    {
        static int registered;

        internal static void EnsureRegistered()
        {
            if (Interlocked.Exchange(ref registered, 1) == 1) return;
            HostConsole.Register("post", "post <handler> <body>   (the page posts a script message; body is the rest of the line)", Post);
            HostConsole.Register("click", "click <url> [new]   (the page's link; 'new' aims at a new window)", Click);
            HostConsole.Register("back", "back   (the page goes back in its history)", _ => Back());
            HostConsole.Register("upload", "upload   (the page's file input asks for a file)", _ => Upload());
            HostConsole.Register("menu", "menu   (the page's context menu opens)", _ => Menu());
        }

        static WKWebView WebView()
        {
            var w = WKWebView.Latest;
            if (w == null) Console.WriteLine("[host] no web view");
            return w;
        }

        static void Post(string[] args)
        {
            var webView = WebView();
            if (webView == null) return;
            if (args.Length == 0) { Console.WriteLine("[host] usage: post <handler> <body>"); return; }
            var name = args[0];
            var all = HostConsole.CurrentArguments ?? "";
            var body = all.Length > name.Length ? all.Substring(name.Length).TrimStart() : "";
            var controller = webView.Configuration.UserContentController;
            var handler = controller?.HandlerNamed(name);
            if (handler == null)
            {
                var known = controller?.HandlerNames ?? Array.Empty<string>();
                Console.WriteLine($"[host] post: the page has no window.webkit.messageHandlers.{name} (handlers: {(known.Length == 0 ? "none" : string.Join(", ", known))})");
                return;
            }
            handler.DidReceiveScriptMessage(controller, new WKScriptMessage(new NSString(body), name, webView, webView.MainFrame));
        }

        static void Click(string[] args)
        {
            var webView = WebView();
            if (webView == null) return;
            if (args.Length == 0) { Console.WriteLine("[host] usage: click <url> [new]"); return; }
            var target = args[0];
            // A relative link is resolved against the page, as the page would.
            if (!WebLoader.HasScheme(target) && webView.Url != null
                && Uri.TryCreate(webView.Url.ToString(), UriKind.Absolute, out var page) && Uri.TryCreate(page, target, out var resolved))
                target = resolved.AbsoluteUri;
            var newWindow = args.Skip(1).Any(a => string.Equals(a, "new", StringComparison.OrdinalIgnoreCase));
            var request = new NSUrlRequest(new NSUrl(target));
            webView.Start(new WKNavigationAction(WKNavigationType.LinkActivated, request, newWindow ? null : webView.MainFrame),
                new WKNavigation(request), historyIndex: -1);
        }

        static void Back()
        {
            var webView = WebView();
            if (webView == null) return;
            var back = webView.BackUrl;
            if (back == null) { Console.WriteLine("[host] back: no previous page"); return; }
            var request = new NSUrlRequest(new NSUrl(back));
            webView.Start(new WKNavigationAction(WKNavigationType.BackForward, request, webView.MainFrame),
                new WKNavigation(request), historyIndex: webView.HistoryIndex - 1);
        }

        static void Upload()
        {
            var webView = WebView();
            if (webView == null) return;
            var ui = webView.UIDelegate;
            if (ui == null) { Console.WriteLine("[host] upload: no file"); return; }
            var calls = 0;
            ui.RunOpenPanel(webView, new WKOpenPanelParameters(), webView.MainFrame, urls =>
            {
                if (Interlocked.Increment(ref calls) > 1) { Console.WriteLine("[host] upload: the completion handler was called more than once"); return; }
                if (urls == null || urls.Length == 0) Console.WriteLine("[host] upload: no file");
                else Console.WriteLine($"[host] upload: the page got {string.Join(", ", urls.Select(u => u?.ToString()))}");
            });
        }

        static void Menu()
        {
            var webView = WebView();
            if (webView == null) return;
            var items = new System.Collections.Generic.List<NSMenuItem>();
            if (webView.CanGoBack) items.Add(new NSMenuItem("Back"));
            if (webView.CanGoForward) items.Add(new NSMenuItem("Forward"));
            items.Add(new NSMenuItem("Reload"));
            if (webView.Configuration.Preferences?.IsOn("DeveloperExtrasEnabled") == true) items.Add(new NSMenuItem("Inspect Element"));
            var menu = new NSMenu("") { Items = items.ToArray() };
            var theEvent = new NSEvent(NSEventType.RightMouseDown, 0, "", "", 0, webView.Window);
            webView.WillOpenMenu(menu, theEvent);
            var left = menu.Items ?? Array.Empty<NSMenuItem>();
            Console.WriteLine(left.Length == 0
                ? "[host] menu: no items, no menu shown"
                : $"[host] menu: {string.Join(", ", left.Select(i => i?.Title))}");
        }
    }
}
