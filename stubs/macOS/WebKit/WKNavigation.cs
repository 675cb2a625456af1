// Stand-in for the macOS framework WebKit (navigation actions, delegates and their enums, with WebKit's values).
using System;
using Foundation;

namespace WebKit
{
    public enum WKNavigationType : long
    {
        LinkActivated = 0,
        FormSubmitted = 1,
        BackForward = 2,
        Reload = 3,
        FormResubmitted = 4,
        Other = -1,
    }

    public enum WKNavigationActionPolicy : long
    {
        Cancel = 0,
        Allow = 1,
        Download = 2,
    }

    /// <summary>One navigation of a web view (returned by LoadRequest, passed to the delegate's callbacks).</summary>
    [Register("WKNavigation", true)]
    public partial class WKNavigation : NSObject
    {
        internal WKNavigation(NSUrlRequest request) { Request = request; }
        internal NSUrlRequest Request { get; }
    }

    /// <summary>A frame of the page. The stand-in's pages have one frame, the main one.</summary>
    [Register("WKFrameInfo", true)]
    public partial class WKFrameInfo : NSObject
    {
        internal WKFrameInfo() { }
    }

    /// <summary>What the page or the program asked for: the request, how it came about, and the frame it targets
    /// (null for a link aimed at a new window).</summary>
    [Register("WKNavigationAction", true)]
    public partial class WKNavigationAction : NSObject
    {
        internal WKNavigationAction(WKNavigationType navigationType, NSUrlRequest request, WKFrameInfo targetFrame)
        {
            NavigationType = navigationType;
            Request = request;
            TargetFrame = targetFrame;
        }

        public virtual WKNavigationType NavigationType { get; }
        public virtual NSUrlRequest Request { get; }
        public virtual WKFrameInfo TargetFrame { get; }
    }

    /// <summary>A navigation's response (only passed to NavigationResponseDidBecomeDownload).</summary>
    [Register("WKNavigationResponse", true)]
    public partial class WKNavigationResponse : NSObject
    {
        internal WKNavigationResponse() { }
    }

    /// <summary>What a file input asks for (passed to the UI delegate's RunOpenPanel).</summary>
    [Register("WKOpenPanelParameters", true)]
    public partial class WKOpenPanelParameters : NSObject
    {
        internal WKOpenPanelParameters() { }
    }

    /// <summary>
    /// The navigation delegate. As in WebKit, a method left alone does nothing, and a DecidePolicy left alone
    /// allows the navigation.
    /// </summary>
    [Register("WKNavigationDelegate", true)]
    public partial class WKNavigationDelegate : NSObject
    {
        public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
            => decisionHandler(WKNavigationActionPolicy.Allow);

        public virtual void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation) { }
        public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation) { }
        public virtual void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error) { }
        public virtual void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error) { }
        public virtual void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction navigationAction, WKDownload download) { }
        public virtual void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse navigationResponse, WKDownload download) { }
    }

    /// <summary>The UI delegate. Left alone, RunOpenPanel gives the page no file, as WebKit does.</summary>
    [Register("WKUIDelegate", true)]
    public partial class WKUIDelegate : NSObject
    {
        public virtual void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]> completionHandler)
            => completionHandler(null);
    }
}
