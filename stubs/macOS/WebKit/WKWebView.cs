// Stand-in for the macOS framework WebKit (WKWebView: real loads with HttpClient, delegate callbacks on the main queue; no JavaScript runs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CoreFoundation;
using CoreGraphics;
using Foundation;

namespace WebKit
{
    /// <summary>
    /// A web view. LoadRequest asks the navigation delegate's DecidePolicy, then fetches the URL off the main
    /// thread and reports DidStartProvisionalNavigation, then DidFinishNavigation (Url set, IsLoading false) or
    /// DidFailProvisionalNavigation (an NSURLErrorDomain error). A Download decision hands the bytes to a
    /// WKDownload. Delegate callbacks run on the main queue. What the page would show is printed as [host] lines.
    /// </summary>
    [Register("WKWebView", true)]
    public partial class WKWebView : NSView
    {
        readonly WKWebViewConfiguration configuration;
        readonly WKFrameInfo mainFrame = new WKFrameInfo();
        readonly List<string> backForward = new List<string>();   // main thread only
        int current = -1;                                         // index of the page shown in backForward
        volatile WKNavigation provisional;                        // the navigation being loaded (set on the main thread)

        static WeakReference<WKWebView> latest = new WeakReference<WKWebView>(null);

        public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            latest = new WeakReference<WKWebView>(this);
            WebKitHostCommands.EnsureRegistered();
        }

        /// <summary>The most recently created web view (the one the host console's commands act on).</summary>
        internal static WKWebView Latest => latest.TryGetTarget(out var w) ? w : null;

        public virtual WKNavigationDelegate NavigationDelegate { get; set; }

        public virtual WKUIDelegate UIDelegate { get; set; }

        volatile NSUrl committedUrl;    // the page shown
        volatile NSUrl provisionalUrl;  // the page being loaded
        volatile WKNavigation pendingNavigation; volatile NSUrl pendingUrl; // a LoadRequest not started yet

        /// <summary>
        /// As WebKit's URL: the URL a LoadRequest asked for, until its load starts or is refused; then the URL
        /// being loaded while the load is provisional; else the page shown (null before the first page). After a
        /// failed load it is the page shown again.
        /// </summary>
        public virtual NSUrl Url => pendingUrl ?? provisionalUrl ?? committedUrl;

        void ClearPending(WKNavigation navigation)
        {
            if (pendingNavigation == navigation) { pendingUrl = null; pendingNavigation = null; }
        }

        /// <summary>True from the start of a load until it finishes or fails.</summary>
        public virtual bool IsLoading { get; private set; }

        internal WKWebViewConfiguration Configuration => configuration;
        internal WKFrameInfo MainFrame => mainFrame;
        internal bool CanGoBack => current > 0;
        internal bool CanGoForward => current >= 0 && current < backForward.Count - 1;
        internal string BackUrl => CanGoBack ? backForward[current - 1] : null;
        internal int HistoryIndex => current;

        /// <summary>Starts a navigation (type Other, as for a program load) and returns at once.</summary>
        public virtual WKNavigation LoadRequest(NSUrlRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var navigation = new WKNavigation(request);
            pendingNavigation = navigation;
            pendingUrl = request.Url;
            Start(new WKNavigationAction(WKNavigationType.Other, request, mainFrame), navigation, historyIndex: -1);
            return navigation;
        }

        /// <summary>Prints the script (no JavaScript runs here) and completes with no result, on the main queue.</summary>
        public virtual void EvaluateJavaScript(string javascript, Action<NSObject, NSError> completionHandler)
        {
            Console.WriteLine($"[host] js: {Shorten(javascript)}");
            DispatchQueue.MainQueue.DispatchAsync(() => completionHandler?.Invoke(null, null));
        }

        /// <summary>Called before the context menu opens, with the items it would show; a subclass may change them.</summary>
        public override void WillOpenMenu(NSMenu menu, NSEvent theEvent) { }

        internal static string Shorten(string text, int max = 160)
        {
            var flat = Regex.Replace(text ?? "", @"\s+", " ").Trim();
            return flat.Length <= max ? flat : flat.Substring(0, max - 1) + "…";
        }

        // ---- navigations ----

        /// <summary>Runs a navigation action: policy, then a load or a download. historyIndex is the back-forward
        /// entry a BackForward action goes to (-1 for a new entry).</summary>
        internal void Start(WKNavigationAction action, WKNavigation navigation, int historyIndex)
        {
            _ = Run();

            async Task Run()
            {
                try
                {
                    var policy = await DecidePolicy(action).ConfigureAwait(false);
                    var url = action.Request?.Url?.ToString();
                    if (policy != WKNavigationActionPolicy.Allow || action.TargetFrame == null)
                        await OnMain(() => ClearPending(navigation)).ConfigureAwait(false);
                    switch (policy)
                    {
                        case WKNavigationActionPolicy.Allow:
                            if (action.TargetFrame == null)
                            {
                                // WebKit would ask the UI delegate for a new web view; there is none, so nothing opens.
                                Console.WriteLine($"[host] page: link to a new window not opened: {url}");
                                return;
                            }
                            await Load(navigation, url, historyIndex).ConfigureAwait(false);
                            break;
                        case WKNavigationActionPolicy.Download:
                            await Download(action).ConfigureAwait(false);
                            break;
                        default:
                            Console.WriteLine($"[host] page: navigation to {url} cancelled by the app");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[host] webkit: navigation failed: {e}");
                }
            }
        }

        /// <summary>Asks the navigation delegate on the main queue; without one the navigation is allowed.
        /// The handler may be called on any thread, once.</summary>
        Task<WKNavigationActionPolicy> DecidePolicy(WKNavigationAction action)
        {
            var decided = new TaskCompletionSource<WKNavigationActionPolicy>(TaskCreationOptions.RunContinuationsAsynchronously);
            var calls = 0;
            void Handler(WKNavigationActionPolicy policy)
            {
                if (Interlocked.Increment(ref calls) > 1)
                {
                    Console.WriteLine("[host] webkit: the decision handler was called more than once");
                    return;
                }
                decided.TrySetResult(policy);
            }

            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                var d = NavigationDelegate;
                if (d == null) { Handler(WKNavigationActionPolicy.Allow); return; }
                try
                {
                    d.DecidePolicy(this, action, Handler);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[host] webkit: DecidePolicy threw, navigation cancelled: {e.Message}");
                    Handler(WKNavigationActionPolicy.Cancel);
                }
            });
            return decided.Task;
        }

        static Task OnMain(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            DispatchQueue.MainQueue.DispatchAsync(() =>
            {
                try { action(); done.TrySetResult(true); }
                catch (Exception e) { done.TrySetException(e); }
            });
            return done.Task;
        }

        string UserAgent => WebLoader.UserAgent(configuration.ApplicationNameForUserAgent);

        async Task Load(WKNavigation navigation, string url, int historyIndex)
        {
            await OnMain(() =>
            {
                // A newer navigation stops the one still loading, as WebKit does.
                var older = provisional;
                provisional = navigation;
                if (older != null)
                {
                    Console.WriteLine($"[host] page: load of {older.Request?.Url} stopped by a newer navigation");
                    NavigationDelegate?.DidFailProvisionalNavigation(this, older, WebLoader.UrlError(-999, older.Request?.Url?.ToString()));
                }
                pendingUrl = null;
                pendingNavigation = null;
                provisionalUrl = new NSUrl(url);
                IsLoading = true;
                NavigationDelegate?.DidStartProvisionalNavigation(this, navigation);
            }).ConfigureAwait(false);

            var redirects = 0;
            WebResponse response;
            while (true)
            {
                try
                {
                    response = await WebLoader.Fetch(url, UserAgent).ConfigureAwait(false);
                }
                catch (WebLoadException e)
                {
                    await Fail(navigation, url, e.Error).ConfigureAwait(false);
                    return;
                }
                if (provisional != navigation) return; // stopped by a newer navigation
                if (!response.IsRedirect) break;

                if (++redirects > 16)
                {
                    await Fail(navigation, url, WebLoader.UrlError(-1007, url)).ConfigureAwait(false);
                    return;
                }
                // A server redirect is a new action for the delegate to decide on.
                var next = response.Location.AbsoluteUri;
                var policy = await DecidePolicy(new WKNavigationAction(WKNavigationType.Other, new NSUrlRequest(new NSUrl(next)), mainFrame)).ConfigureAwait(false);
                if (policy != WKNavigationActionPolicy.Allow)
                {
                    await Fail(navigation, next, WebLoader.FrameLoadInterrupted(next)).ConfigureAwait(false);
                    return;
                }
                url = next;
                await OnMain(() => { if (provisional == navigation) provisionalUrl = new NSUrl(next); }).ConfigureAwait(false);
            }

            if (!WebLoader.CanShow(response))
            {
                // WebKit does not show this kind of response and, with no response policy of the app, stops the load.
                await Fail(navigation, url, WebLoader.FrameLoadInterrupted(url)).ConfigureAwait(false);
                return;
            }

            await OnMain(() =>
            {
                if (provisional != navigation) return;
                provisional = null;
                committedUrl = new NSUrl(url);
                provisionalUrl = null;
                if (historyIndex >= 0 && historyIndex < backForward.Count)
                {
                    backForward[historyIndex] = url;
                    current = historyIndex;
                }
                else
                {
                    if (current < backForward.Count - 1) backForward.RemoveRange(current + 1, backForward.Count - current - 1);
                    backForward.Add(url);
                    current = backForward.Count - 1;
                }
                IsLoading = false;
                var title = WebLoader.TitleOf(response);
                Console.WriteLine($"[host] page: {url}{(title != null ? $" \"{title}\"" : "")} (HTTP {response.Status}, {response.MimeType ?? "no type"}, {response.Body.Length} bytes)");
                NavigationDelegate?.DidFinishNavigation(this, navigation);
            }).ConfigureAwait(false);
        }

        Task Fail(WKNavigation navigation, string url, NSError error) => OnMain(() =>
        {
            if (provisional != navigation) return;
            provisional = null;
            provisionalUrl = null;
            IsLoading = false;
            Console.WriteLine($"[host] page: could not load {url}: {error.LocalizedDescription} ({error.Domain} {error.Code})");
            NavigationDelegate?.DidFailProvisionalNavigation(this, navigation, error);
        });

        // ---- downloads ----

        async Task Download(WKNavigationAction action)
        {
            var url = action.Request?.Url?.ToString();
            var download = new WKDownload(this, action.Request);
            await OnMain(() => NavigationDelegate?.NavigationActionDidBecomeDownload(this, action, download)).ConfigureAwait(false);

            WebResponse response;
            try
            {
                response = await WebLoader.Fetch(url, UserAgent).ConfigureAwait(false);
                for (var redirects = 0; response.IsRedirect && redirects < 16; redirects++)
                    response = await WebLoader.Fetch(response.Location.AbsoluteUri, UserAgent).ConfigureAwait(false);
                if (response.IsRedirect) throw new WebLoadException(WebLoader.UrlError(-1007, url));
            }
            catch (WebLoadException e)
            {
                Console.WriteLine($"[host] download: {url} failed: {e.Error.LocalizedDescription} ({e.Error.Domain} {e.Error.Code})");
                await OnMain(() => download.Delegate?.DidFail(download, e.Error, null)).ConfigureAwait(false);
                return;
            }

            var nsResponse = new NSUrlResponse(new NSUrl(url), response.MimeType, response.Body.Length, response.TextEncoding);
            var suggested = WebLoader.SuggestedFilename(response);
            var destination = new TaskCompletionSource<NSUrl>(TaskCreationOptions.RunContinuationsAsynchronously);
            await OnMain(() =>
            {
                var d = download.Delegate;
                if (d == null) { destination.TrySetResult(null); return; }
                d.DecideDestination(download, nsResponse, suggested, u => destination.TrySetResult(u));
            }).ConfigureAwait(false);

            var to = await destination.Task.ConfigureAwait(false);
            if (to == null)
            {
                Console.WriteLine($"[host] download: {url} cancelled (no destination)");
                await OnMain(() => download.Delegate?.DidFail(download, WebLoader.UrlError(-999, url), null)).ConfigureAwait(false);
                return;
            }

            var path = to.IsFileUrl ? to.Path : to.ToString();
            var error = Write(path, response.Body);
            if (error != null)
            {
                Console.WriteLine($"[host] download: {url} could not be written to {path}: {error.LocalizedDescription}");
                await OnMain(() => download.Delegate?.DidFail(download, error, null)).ConfigureAwait(false);
                return;
            }
            Console.WriteLine($"[host] download: {url} saved to {path} ({response.Body.Length} bytes, suggested name \"{suggested}\")");
            await OnMain(() => download.Delegate?.DidFinish(download)).ConfigureAwait(false);
        }

        /// <summary>Writes the download; as WebKit, an existing file is not overwritten. Returns the error, if any.</summary>
        static NSError Write(string path, byte[] bytes)
        {
            var name = Path.GetFileName(path);
            var folder = Path.GetFileName(Path.GetDirectoryName(path)?.TrimEnd('/') ?? "");
            try
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                file.Write(bytes, 0, bytes.Length);
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return CocoaError(4, $"The file “{name}” couldn’t be saved in the folder “{folder}” because the folder doesn’t exist.", path);
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path))
            {
                return CocoaError(516, $"“{name}” couldn’t be saved because an item with the same name already exists.", path);
            }
            catch (UnauthorizedAccessException)
            {
                return CocoaError(513, $"You don’t have permission to save the file “{name}” in the folder “{folder}”.", path);
            }
            catch (IOException)
            {
                return CocoaError(512, $"The file “{name}” couldn’t be saved in the folder “{folder}”.", path);
            }
        }

        static NSError CocoaError(int code, string description, string path)
        {
            var info = new NSMutableDictionary();
            info.Add(NSError.LocalizedDescriptionKey, new NSString(description));
            info.Add(new NSString("NSFilePath"), new NSString(path));
            return new NSError(NSError.CocoaErrorDomain, code, info);
        }
    }
}
