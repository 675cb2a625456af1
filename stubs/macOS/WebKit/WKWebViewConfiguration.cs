// Stand-in for the macOS framework WebKit (configuration, preferences, user scripts and script message handlers).
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;

namespace WebKit
{
    public enum WKUserScriptInjectionTime : long
    {
        AtDocumentStart = 0,
        AtDocumentEnd = 1,
    }

    [Register("WKWebViewConfiguration", true)]
    public partial class WKWebViewConfiguration : NSObject
    {
        public WKWebViewConfiguration() { }

        public virtual WKUserContentController UserContentController { get; set; } = new WKUserContentController();

        /// <summary>Settings by key-value coding (SetValueForKey / ValueForKey), e.g. "DeveloperExtrasEnabled".</summary>
        public virtual WKPreferences Preferences { get; set; } = new WKPreferences();

        /// <summary>Appended to the user agent, as WebKit does.</summary>
        public virtual string ApplicationNameForUserAgent { get; set; }
    }

    [Register("WKPreferences", true)]
    public partial class WKPreferences : NSObject
    {
        public WKPreferences() { }

        internal bool IsOn(string key) => ValueForKey(new NSString(key)) is NSNumber n && n.BoolValue;
    }

    /// <summary>A script the page runs at document start or end (kept, never run: no JavaScript runs here).</summary>
    [Register("WKUserScript", true)]
    public partial class WKUserScript : NSObject
    {
        public WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly)
        {
            Source = source?.ToString() ?? "";
            InjectionTime = injectionTime;
            IsForMainFrameOnly = isForMainFrameOnly;
        }

        internal string Source { get; }
        internal WKUserScriptInjectionTime InjectionTime { get; }
        internal bool IsForMainFrameOnly { get; }
    }

    /// <summary>Keeps the user scripts and the script message handlers (by name, as window.webkit.messageHandlers.NAME).</summary>
    [Register("WKUserContentController", true)]
    public partial class WKUserContentController : NSObject
    {
        readonly object gate = new object();
        readonly List<WKUserScript> scripts = new List<WKUserScript>();
        readonly Dictionary<string, WKScriptMessageHandler> handlers = new Dictionary<string, WKScriptMessageHandler>(StringComparer.Ordinal);

        public WKUserContentController() { }

        public void AddUserScript(WKUserScript userScript)
        {
            if (userScript == null) throw new ArgumentNullException(nameof(userScript));
            lock (gate) scripts.Add(userScript);
        }

        /// <summary>As WebKit, a second handler under a name already taken is refused.</summary>
        public void AddScriptMessageHandler(WKScriptMessageHandler scriptMessageHandler, string name)
        {
            if (scriptMessageHandler == null) throw new ArgumentNullException(nameof(scriptMessageHandler));
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (gate)
            {
                if (handlers.ContainsKey(name))
                    throw new ArgumentException($"Attempt to add script message handler with name '{name}' when one already exists.", nameof(name));
                handlers[name] = scriptMessageHandler;
            }
        }

        internal WKUserScript[] UserScripts { get { lock (gate) return scripts.ToArray(); } }

        internal WKScriptMessageHandler HandlerNamed(string name)
        {
            lock (gate) return handlers.TryGetValue(name, out var h) ? h : null;
        }

        internal string[] HandlerNames { get { lock (gate) return handlers.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray(); } }
    }

    /// <summary>Receives what the page posts with window.webkit.messageHandlers.NAME.postMessage(body).</summary>
    [Register("WKScriptMessageHandler", true)]
    public abstract partial class WKScriptMessageHandler : NSObject
    {
        public abstract void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
    }

    [Register("WKScriptMessage", true)]
    public partial class WKScriptMessage : NSObject
    {
        internal WKScriptMessage(NSObject body, string name, WKWebView webView, WKFrameInfo frameInfo)
        {
            Body = body;
            Name = name;
            WebView = webView;
            FrameInfo = frameInfo;
        }

        /// <summary>What the page posted: a string arrives as an NSString.</summary>
        public virtual NSObject Body { get; }
        internal string Name { get; }
        internal WKWebView WebView { get; }
        internal WKFrameInfo FrameInfo { get; }
    }
}
