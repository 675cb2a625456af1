/*
 * Reports WKWebView navigation outcomes to a WkWebViewReplayBrowser renderer and decides which
 * navigations go ahead. DecidePolicy classifies each action into a WebNavigationEvent kept in
 * _lastEvent, which the finish and failure callbacks reuse and the back-button check reads. It can
 * block back navigation, turn blob links into downloads, and delay its allow or cancel answer
 * until the renderer's zoom helper emits. Failures are logged as a multi-line report with NSError
 * fields, a decoded NSURLError name and a netstat connection summary, and are also pushed to the
 * renderer's error stream.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Foundation;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services;
using SelmeNex.Domain.Services.Application;
using SelmeNex.iOS;
using Rxns;
using WebKit;
using SelmeNex.Domain.Services.Application.Remote;

namespace Xamarin.Forms.Platform.iOS
{
    public class WkWebViewReplayNavigationDelegate : WKNavigationDelegate
    {
        private readonly WkWebViewReplayBrowser _renderer;
        /// <summary>
        /// Set by DecidePolicy before its blocking check, and read by the navigated reports and by
        /// ShouldBlockBackButtonUnlessInTests.
        /// </summary>
        private WebNavigationEvent _lastEvent;
        private readonly IReplayUIDialogFactory _dialogs;
        private readonly IReplayAppConsts _consts;
        
        public WkWebViewReplayNavigationDelegate(WkWebViewReplayBrowser renderer, IReplayUIDialogFactory dialogs, IReplayAppConsts consts)
        {
            _consts = consts;
            _dialogs = dialogs;
            _renderer = renderer;
        }
    
        public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            // Both failure callbacks report the web view's current URL as read at that moment, not
            // a URL from the NSError. They send a Failure result carrying the last event kind.
            var url = GetCurrentUrl();
            LogDetailedNetworkError("DidFailNavigation", url, error);
            _renderer.SendNavigated(new WebNavigatedEventArgs(_lastEvent, url, WebNavigationResult.Failure));
        }

        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            var url = GetCurrentUrl();
            LogDetailedNetworkError("DidFailProvisionalNavigation", url, error);
            _renderer.SendNavigated(new WebNavigatedEventArgs(_lastEvent, url, WebNavigationResult.Failure));
        }
    
        /// <summary>
        /// Returns without logging when the error is null. Otherwise each optional part (reason,
        /// suggestion, UserInfo entries, pool stats) is appended only when non-blank, so a plain
        /// error yields just URL, Domain, Code and Description.
        /// </summary>
        private void LogDetailedNetworkError(string context, string url, NSError error)
        {
            if (error == null)
                return;
            
            var errorInfo = $"[NetError-{context}] URL: {url}\n" +
                            $"  Domain: {error.Domain}\n" +
                            $"  Code: {error.Code}\n" +
                            $"  Description: {error.LocalizedDescription}";

            if (!error.LocalizedFailureReason.IsNullOrWhiteSpace())
                errorInfo += $"\n  Reason: {error.LocalizedFailureReason}";

            if (!error.LocalizedRecoverySuggestion.IsNullOrWhiteSpace())
                errorInfo += $"\n  Suggestion: {error.LocalizedRecoverySuggestion}";

            // Network-specific error codes
            if (error.Domain == "NSURLErrorDomain")
            {
                // For example, a code of -1004 adds "Type: CannotConnectToHost - TCP connection
                // failed".
                errorInfo += $"\n  Type: {DecodeNSURLError((int)error.Code)}";
            }

            // Additional connection related info
            if (error.UserInfo != null)
            {
                // The ?. turns a null entry into a null string, which the blank checks below then
                // skip.
                var failingURL = error.UserInfo["NSErrorFailingURLKey"]?.ToString();
                var failingURLString = error.UserInfo["NSErrorFailingURLStringKey"]?.ToString();
                var underlyingError = error.UserInfo["NSUnderlyingError"];

                if (!failingURL.IsNullOrWhiteSpace())
                    errorInfo += $"\n  FailingURL: {failingURL}";
                if (!failingURLString.IsNullOrWhiteSpace())
                    errorInfo += $"\n  FailingString: {failingURLString}";
                if (underlyingError != null)
                    errorInfo += $"\n  UnderlyingError: {underlyingError}";
            }

            // Add connection pool diagnostics
            var connectionPoolStats = GetConnectionPoolStats(url);
            if (!connectionPoolStats.IsNullOrWhiteSpace())
                errorInfo += $"\n  ConnectionPool:\n{connectionPoolStats}";

            Logger.LogError(errorInfo);
            // The same text also reaches subscribers of the renderer's _errors, wrapped as an
            // Exception.
            _renderer._errors.OnNext(new Exception(errorInfo)); // Notify subscribers of the error
        }

        /// <summary>
        /// Returns null when there is nothing to report: a blank URL, a host with characters other
        /// than letters, digits, '.' and '-', or empty netstat output. Only hosts that pass the
        /// character check are appended to the grep arguments. An IPv6 host such as "[::1]" fails
        /// that check because of its brackets and colons.
        /// </summary>
        private string GetConnectionPoolStats(string url)
        {
            try
            {
                if (url.IsNullOrWhiteSpace())
                    return null;

                var uri = new Uri(url);
                var hostname = uri.Host;

                if (hostname.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '-'))
                    return null;

                // Use netstat to check active connections to this host
                var netstatOutput = GetOutput("/usr/sbin/netstat", "-an | grep " + hostname);

                if (netstatOutput.IsNullOrWhiteSpace())
                    return null;

                // Every non-blank line counts as one connection, and states are matched by
                // substring, so FIN_WAIT counts FIN_WAIT_1 and FIN_WAIT_2 lines together. For
                // example, three lines, two ESTABLISHED and one TIME_WAIT, give Total 3,
                // ESTABLISHED 2 and TIME_WAIT 1.
                var lines = netstatOutput.Split('\n').Where(l => !l.IsNullOrWhiteSpace()).ToList();

                // Count connections by state
                var established = lines.Count(l => l.Contains("ESTABLISHED"));
                var timeWait = lines.Count(l => l.Contains("TIME_WAIT"));
                var closeWait = lines.Count(l => l.Contains("CLOSE_WAIT"));
                var synSent = lines.Count(l => l.Contains("SYN_SENT"));
                var finWait = lines.Count(l => l.Contains("FIN_WAIT"));

                var stats = $"    Host: {hostname}\n" +
                            $"    Total connections: {lines.Count}\n" +
                            $"    ESTABLISHED: {established}\n" +
                            $"    TIME_WAIT: {timeWait}\n" +
                            $"    CLOSE_WAIT: {closeWait}\n" +
                            $"    SYN_SENT: {synSent}\n" +
                            $"    FIN_WAIT: {finWait}";

                // Also get global connection count
                var globalOutput = GetOutput("/usr/sbin/netstat", "-an | grep tcp | wc -l");
                // The system total is the trimmed output text, inserted as it is.
                stats += $"\n    System total TCP connections: {globalOutput.Trim()}";

                // Log detailed connections
                if (lines.Any())
                {
                    stats += $"\n    Connection details (first 5):";
                    // Lists at most five lines, in the order netstat printed them.
                    foreach (var line in lines.Take(5))
                    {
                        stats += $"\n      {line.Trim()}";
                    }
                }

                return stats;
            }
            catch (Exception ex)
            {
                // Any exception here, such as a UriFormatException from a malformed URL, becomes a
                // one-line message. The failure report is therefore still logged.
                return $"    Failed to get connection pool stats: {ex.Message}";
            }
        }

        /// <summary>
        /// Waits on WaitR before returning. Each output item is appended to one string with no
        /// separator added, error output is discarded, and a command with no output gives "".
        /// </summary>
        private string GetOutput(string command, string args)
        {
            string output = "";
            Rxns.Rxn.Create(command, args, o => output += $"{o}", error => { }).WaitR();
            return output;
        }

        /// <summary>
        /// Unlisted codes fall to the default, so -999 gives "NSURLError(-999)".
        /// </summary>
        private string DecodeNSURLError(int code)
        {
            // Network connection error codes
            switch (code)
            {
                case -1001: return "TimedOut - Request exceeded timeout interval";
                case -1003: return "CannotFindHost - DNS lookup failed";
                case -1004: return "CannotConnectToHost - TCP connection failed";
                case -1005: return "NetworkConnectionLost - Connection lost during transfer (connection pooling issue?)";
                case -1006: return "DNSLookupFailed - DNS resolution failed";
                case -1009: return "NotConnectedToInternet - No network connectivity";
                case -1011: return "BadServerResponse - Server returned invalid/malformed response";
                case -1012: return "UserCancelledAuthentication - User cancelled auth";
                case -1013: return "UserAuthenticationRequired - Auth required";
                case -1200: return "SecureConnectionFailed - SSL/TLS handshake failed";
                case -1201: return "ServerCertificateHasBadDate - SSL cert date invalid";
                case -1202: return "ServerCertificateUntrusted - SSL cert not trusted";
                case -1203: return "ServerCertificateHasUnknownRoot - SSL cert unknown root";
                case -2000: return "CannotLoadFromNetwork - Cannot load from network";
                default: return $"NSURLError({code})";
            }
        }

        public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
        {
            // Nothing is sent while the web view still reports IsLoading. Only a finish callback
            // seen after loading has settled produces a report.
            if (webView.IsLoading)
                return;

            var currentUrl = GetCurrentUrl();
            if (currentUrl == "file://" + NSBundle.MainBundle.BundlePath + "/")
                return;

            var args = new WebNavigatedEventArgs(_lastEvent, currentUrl, WebNavigationResult.Success);
            _renderer.SendNavigated(args);
        }

        public override void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
        {
            // Marks the renderer as loading as soon as a provisional navigation starts.
            _renderer._isLoading.OnNext(true);
        }

        public override void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse navigationResponse, WKDownload download)
        {
            Logger.LogInfo($"Saw download request B");
        }

        public override void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction navigationAction, WKDownload download)
        {
            Logger.LogInfo($"Saw download request {navigationAction.Request.Url}");
            // Blob links answered with Download in DecidePolicy arrive here. The new delegate
            // receives this delegate's dialog factory and constants.
            download.Delegate = new ReplayWkDownloadDelegate(_dialogs, _consts);
        }

        /// <summary>
        /// WebKit expects decisionHandler to be called once per action. Early branches call it and
        /// return. Otherwise the call happens inside the zoom observable's callbacks, and the outer
        /// catch allows the navigation if something throws first.
        /// </summary>
        public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        {
            try
            {
                Logger.LogDebug("Decide policy called");
                var navigationEvent = WebNavigationEvent.NewPage;
                switch (navigationAction.NavigationType)
                {
                    case WKNavigationType.LinkActivated:
                        navigationEvent = WebNavigationEvent.NewPage;
                        Logger.LogDebug("Download handler triggered");
                        // Links to blob URLs are answered with Download, skipping the event
                        // bookkeeping, and NavigationActionDidBecomeDownload then attaches the
                        // download delegate.
                        if (navigationAction.Request.Url.ToString().StartsWith("blob"))
                        {
                            decisionHandler(WKNavigationActionPolicy.Download);
                            return;
                        }
                        // A null TargetFrame is a request for a new window, such as
                        // target="_blank". It is loaded into this web view instead, and the action
                        // still goes through the checks below.
                        if (navigationAction.TargetFrame == null)
                            webView?.LoadRequest(navigationAction.Request);
                        break;
                    case WKNavigationType.FormSubmitted:
                        navigationEvent = WebNavigationEvent.NewPage;
                        break;
                    case WKNavigationType.BackForward:
                        navigationEvent = WebNavigationEvent.Back;
                        break;
                    case WKNavigationType.Reload:
                        navigationEvent = WebNavigationEvent.Refresh;
                        break;
                    case WKNavigationType.FormResubmitted:
                        navigationEvent = WebNavigationEvent.NewPage;
                        break;
                    case WKNavigationType.Other:
                        navigationEvent = WebNavigationEvent.NewPage;
                        break;
                }

                // Stored before the back-button check, which reads _lastEvent.
                _lastEvent = navigationEvent;
                var lastUrl = navigationAction.Request.Url.ToString();

                // Applied only when the feature flag is on. A blocked action is cancelled and
                // never reaches the zoom step.
                if (ReplayApp.FEATURE_HardwareBackButtonProtection && ShouldBlockBackButtonUnlessInTests(webView, lastUrl, navigationAction.NavigationType))
                {
                    Logger.LogInfo($"Blocked back button from page: " + lastUrl);
                    decisionHandler(WKNavigationActionPolicy.Cancel);
                    return;
                }

                var args = new WebNavigatingEventArgs(navigationEvent, lastUrl);
                // The decision waits for SaveZoomSettingOfPage to emit. The redirect check
                // compares the requested URL with the web view's current one; a non-empty result
                // cancels this navigation and navigates to that URL instead. The Until callback
                // logs any error it receives and allows the navigation.
                _renderer._zoomHack.SaveZoomSettingOfPage(lastUrl).Do(_ =>
                {
                    // block url punctuation weirdness changes on text input
                    var url = _renderer._zoomHack.ShouldRedirectForZoomFix(lastUrl, webView.Url.AbsoluteString);
                    // args is created in this method and its Cancel is never set here, so this
                    // branch answers Allow.
                    if (url.IsNullOrWhitespace())
                        // If the URL hasn't changed on the control, allow or cancel the url's updating
                        decisionHandler(args.Cancel ? WKNavigationActionPolicy.Cancel : WKNavigationActionPolicy.Allow);
                    else
                    {
                        decisionHandler(WKNavigationActionPolicy.Cancel);
                        // If the URL has changed on the control, cancel update and redirect
                        Logger.CatchAndLogErrors(_renderer.NavigateTo(url));
                    }
                }).Until(e =>
                {
                    Logger.LogError("DECIDEPOLICY CRASHED1", e);
                    decisionHandler(WKNavigationActionPolicy.Allow);
                }); // default delayed zoom update is catching in most cases

            }
            catch (Exception e)
            {
                Logger.LogError("DECIDEPOLICY CRASHED", e);
                // Goes through Allow so that an exception thrown by the handler itself is only
                // logged.
                Allow(decisionHandler);
            }
        }

        public void Allow(Action<WKNavigationActionPolicy> decisionHandler)
        {
            try
            {
                decisionHandler(WKNavigationActionPolicy.Allow);
            }
            catch (Exception exception) { Logger.LogError("While decidepolicy", exception); }
        }

        // Test cases tested on
        // UI FUZZER, Erractic security scanner, LIO distorter, mid test video, zoom replay events 
        private bool ShouldBlockBackButtonUnlessInTests(WKWebView webView, string lastUrl, WKNavigationType navigationType)
        {
            // Blocks in two cases. A Back navigation is blocked unless BasicallyContains finds one
            // of the legal-page markers in the current URL, so backing out of a URL containing
            // "privacy" goes ahead while backing out of other pages is cancelled. An Other
            // navigation is blocked when the current URL contains "onetimecode#" and the target is
            // not the logout-to-onetimecode URL. With no current URL, nothing is blocked.
            if (webView.Url == null)
                return false;

            // The user backs from legal pages
            var legalLeavecondition = !webView.Url.AbsoluteString.BasicallyContains("terms-of-use") &&
                                      !webView.Url.AbsoluteString.BasicallyContains("pages=tou") &&
                                      !webView.Url.AbsoluteString.BasicallyContains("pages=privacy") &&
                                      !webView.Url.AbsoluteString.BasicallyContains("privacy") &&
                                      !webView.Url.AbsoluteString.BasicallyContains("/pages/quit")
                                      && _lastEvent == WebNavigationEvent.Back;


            // Can't back out of login onetimecode
            var leaveOneTimeCode =
                !lastUrl.BasicallyContains("logout?returnUrl=/testplayer2/auth/onetimecode")
                && webView.Url.AbsoluteString.BasicallyContains("onetimecode#")
                && navigationType == WKNavigationType.Other;

            return legalLeavecondition || leaveOneTimeCode;
        }

        private string GetCurrentUrl()
        {
            // Yields null when the renderer or the current URL is missing; GetConnectionPoolStats
            // returns null for such a URL.
            return _renderer?._webView.Url?.AbsoluteUrl?.ToString();
        }
    }

    public class WebNavigatingEventArgs : WebNavigationEventArgs
    {
        public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, string url)
            : base(navigationEvent, url)
        {
        }

        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Base for both event-args classes. The protected constructor means only subclasses create it,
    /// and its setters are internal to this assembly.
    /// </summary>
    public class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, string url)
        {
            NavigationEvent = navigationEvent;
            Url = url;
        }

        public WebNavigationEvent NavigationEvent { get; internal set; }

        public string Url { get; internal set; }
    }

    public class WebNavigatedEventArgs : WebNavigationEventArgs
    {
        public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, string url, WebNavigationResult result)
            : base(navigationEvent, url)
        {
            Result = result;
        }

        public WebNavigationResult Result { get; private set; }
    }
}
