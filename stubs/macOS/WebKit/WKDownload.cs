// Stand-in for the macOS framework WebKit (downloads: the bytes are fetched and written where the delegate says).
using System;
using Foundation;

namespace WebKit
{
    [Register("WKDownload", true)]
    public partial class WKDownload : NSObject
    {
        internal WKDownload(WKWebView webView, NSUrlRequest originalRequest)
        {
            WebView = webView;
            OriginalRequest = originalRequest;
        }

        /// <summary>Set by the navigation delegate (in NavigationActionDidBecomeDownload); asked where to write, told the outcome.</summary>
        public virtual WKDownloadDelegate Delegate { get; set; }

        internal WKWebView WebView { get; }
        internal NSUrlRequest OriginalRequest { get; }
    }

    /// <summary>
    /// A download's delegate. DecideDestination gets the response and a suggested file name and answers a file
    /// URL (null cancels); then DidFinish, or DidFail, follows.
    /// </summary>
    [Register("WKDownloadDelegate", true)]
    public partial class WKDownloadDelegate : NSObject
    {
        public virtual void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl> completionHandler)
            => completionHandler(null);

        public virtual void DidFinish(WKDownload download) { }

        public virtual void DidFail(WKDownload download, NSError error, NSData resumeData) { }
    }
}
