// Stand-in for the macOS framework WebKit (its network loading: HttpClient, files, data: and blob: URLs, and NSURLErrorDomain errors).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Foundation;

namespace WebKit
{
    /// <summary>What one request got back (before redirects are followed).</summary>
    internal sealed class WebResponse
    {
        public Uri Url;
        public int Status;          // HTTP status; 200 for file:, data:, about:
        public string MimeType;
        public string TextEncoding;
        public string FileName;     // from Content-Disposition
        public bool IsAttachment;
        public Uri Location;        // a redirect's target
        public byte[] Body = Array.Empty<byte>();

        public bool IsRedirect => Location != null && Status >= 300 && Status < 400;
    }

    /// <summary>A failure with the NSError macOS would report for it.</summary>
    internal sealed class WebLoadException : Exception
    {
        public WebLoadException(NSError error) : base(error.LocalizedDescription) { Error = error; }
        public NSError Error { get; }
    }

    internal static class WebLoader
    {
        /// <summary>WebKit's timeout for a request (NSURLRequest's default interval).</summary>
        internal static TimeSpan Timeout = TimeSpan.FromSeconds(60);

        const string BaseUserAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko)";

        /// <summary>One cookie jar and connection pool for all web views, as WebKit's default data store.</summary>
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = new CookieContainer(),
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = System.Threading.Timeout.InfiniteTimeSpan,
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        internal static string UserAgent(string applicationName) =>
            string.IsNullOrWhiteSpace(applicationName) ? BaseUserAgent : BaseUserAgent + " " + applicationName;

        /// <summary>Fetches one URL (no redirect followed). Throws WebLoadException with macOS's error.</summary>
        internal static async Task<WebResponse> Fetch(string urlText, string userAgent)
        {
            if (string.IsNullOrWhiteSpace(urlText))
                throw new WebLoadException(UrlError(-1000, urlText));
            // A URL with no scheme (e.g. "/page") is not one WebKit can load.
            if (!HasScheme(urlText))
                throw new WebLoadException(UrlError(-1002, urlText));
            if (!Uri.TryCreate(urlText, UriKind.Absolute, out var url))
                throw new WebLoadException(UrlError(-1000, urlText));

            switch (url.Scheme.ToLowerInvariant())
            {
                case "http":
                case "https":
                    return await FetchHttp(url, userAgent).ConfigureAwait(false);
                case "file":
                    return FetchFile(url);
                case "data":
                    return FetchData(url, urlText);
                case "blob":
                    // The bytes of a blob: URL are those of the URL after "blob:".
                    var inner = urlText.Substring(urlText.IndexOf(':') + 1);
                    // In WebKit a blob: URL names a blob the page created, and it fails for any
                    // other. Here the inner URL is fetched from the network or disk instead.
                    var r = await Fetch(inner, userAgent).ConfigureAwait(false);
                    r.Url = url;
                    return r;
                case "about":
                    return new WebResponse { Url = url, Status = 200, MimeType = "text/html", TextEncoding = "utf-8" };
                default:
                    throw new WebLoadException(UrlError(-1002, urlText));
            }
        }

        /// <summary>Whether the text starts with a URL scheme ("http:", "blob:", ...).</summary>
        internal static bool HasScheme(string text) => Regex.IsMatch(text ?? "", @"^[A-Za-z][A-Za-z0-9+.\-]*:");

        static async Task<WebResponse> FetchHttp(Uri url, string userAgent)
        {
            // This token bounds the whole request, body included. In WebKit the 60-second interval
            // is an idle timeout, restarted whenever data arrives, so a slow but steady download
            // times out here and not on macOS.
            using var timeout = new CancellationTokenSource(Timeout);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                request.Headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
                var type = response.Content.Headers.ContentType;
                var disposition = response.Content.Headers.ContentDisposition;
                Uri location = null;
                if (response.Headers.Location != null)
                    location = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(url, response.Headers.Location);
                return new WebResponse
                {
                    Url = url,
                    Status = (int)response.StatusCode,
                    MimeType = type?.MediaType ?? MimeOf(url.AbsolutePath, body),
                    TextEncoding = type?.CharSet,
                    FileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"'),
                    IsAttachment = string.Equals(disposition?.DispositionType, "attachment", StringComparison.OrdinalIgnoreCase),
                    Location = location,
                    Body = body,
                };
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                throw new WebLoadException(UrlError(-1001, url.OriginalString));
            }
            catch (HttpRequestException e)
            {
                throw new WebLoadException(UrlError(CodeOf(e), url.OriginalString));
            }
            catch (IOException)
            {
                throw new WebLoadException(UrlError(-1005, url.OriginalString));
            }
        }

        static WebResponse FetchFile(Uri url)
        {
            var path = url.LocalPath;
            if (!File.Exists(path))
                throw new WebLoadException(UrlError(-1100, url.OriginalString));
            try
            {
                var bytes = File.ReadAllBytes(path);
                return new WebResponse { Url = url, Status = 200, MimeType = MimeOf(path, bytes), Body = bytes };
            }
            catch (UnauthorizedAccessException)
            {
                throw new WebLoadException(UrlError(-1102, url.OriginalString));
            }
            catch (IOException)
            {
                throw new WebLoadException(UrlError(-1100, url.OriginalString));
            }
        }

        static WebResponse FetchData(Uri url, string text)
        {
            var comma = text.IndexOf(',');
            if (comma < 0) throw new WebLoadException(UrlError(-1000, text));
            var meta = text.Substring(5, comma - 5);
            var payload = text.Substring(comma + 1);
            var isBase64 = meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase);
            if (isBase64) meta = meta.Substring(0, meta.Length - 7);
            byte[] bytes;
            try
            {
                // A percent escape that is not valid UTF-8, such as %FF, stays as those three
                // characters here; WebKit gives the raw byte.
                bytes = isBase64 ? Convert.FromBase64String(Uri.UnescapeDataString(payload)) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
            }
            catch (FormatException)
            {
                throw new WebLoadException(UrlError(-1000, text));
            }
            var mime = meta.Split(';')[0];
            return new WebResponse { Url = url, Status = 200, MimeType = mime.Length == 0 ? "text/plain" : mime, Body = bytes };
        }

        /// <summary>The NSURLErrorDomain code macOS gives for a failed HTTP request.</summary>
        static int CodeOf(HttpRequestException e)
        {
            var socket = FindInner<SocketException>(e);
            if (socket != null)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused: return -1004;
                    case SocketError.HostNotFound:
                    case SocketError.TryAgain:
                    case SocketError.NoData:
                    case SocketError.NoRecovery: return -1003;
                    case SocketError.TimedOut: return -1001;
                    case SocketError.NetworkUnreachable:
                    case SocketError.NetworkDown: return -1009;
                    case SocketError.HostUnreachable:
                    case SocketError.HostDown: return -1004;
                    case SocketError.ConnectionReset:
                    case SocketError.ConnectionAborted:
                    case SocketError.Shutdown: return -1005;
                }
            }
            var auth = FindInner<AuthenticationException>(e);
            switch (e.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError: return -1003;
                case HttpRequestError.SecureConnectionError:
                    return auth != null && auth.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase) ? -1202 : -1200;
                case HttpRequestError.ResponseEnded: return -1005;
                case HttpRequestError.InvalidResponse: return -1017;
                case HttpRequestError.ConnectionError: return -1004;
            }
            if (auth != null) return -1200;
            if (FindInner<IOException>(e) != null) return -1005;
            return -1;
        }

        static T FindInner<T>(Exception e) where T : Exception
        {
            for (var x = e; x != null; x = x.InnerException)
                if (x is T t) return t;
            return null;
        }

        /// <summary>macOS's description of an NSURLErrorDomain code.</summary>
        internal static string Describe(int code, string host) => code switch
        {
            -999 => "cancelled",
            -1000 => "bad URL",
            -1001 => "The request timed out.",
            -1002 => "unsupported URL",
            -1003 => "A server with the specified hostname could not be found.",
            -1004 => "Could not connect to the server.",
            -1005 => "The network connection was lost.",
            -1007 => "too many HTTP redirects",
            -1009 => "The Internet connection appears to be offline.",
            -1017 => "cannot parse response",
            -1100 => "The requested URL was not found on this server.",
            -1102 => "You do not have permission to access the requested resource.",
            -1200 => "An SSL error has occurred and a secure connection to the server cannot be made.",
            -1202 => $"The certificate for this server is invalid. You might be connecting to a server that is pretending to be “{host}” which could put your confidential information at risk.",
            _ => "unknown error",
        };

        /// <summary>An NSURLErrorDomain error as macOS gives it: description, failing URL (as NSURL and string) and the
        /// underlying CFNetwork error.</summary>
        internal static NSError UrlError(int code, string url)
        {
            string host = null;
            if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var u)) host = u.Host;
            var info = new NSMutableDictionary();
            info.Add(NSError.LocalizedDescriptionKey, new NSString(Describe(code, host)));
            if (code == -1202)
                info.Add(NSError.LocalizedRecoverySuggestionErrorKey, new NSString("Would you like to connect to the server anyway?"));
            if (url != null)
            {
                var failing = NSUrl.FromString(url);
                if (failing != null) info.Add(new NSString("NSErrorFailingURLKey"), failing);
                info.Add(new NSString("NSErrorFailingURLStringKey"), new NSString(url));
            }
            if (code != -999)
                info.Add(NSError.UnderlyingErrorKey, new NSError(new NSString("kCFErrorDomainCFNetwork"), code));
            return new NSError(NSError.NSUrlErrorDomain, code, info);
        }

        /// <summary>WebKit's error when a load is stopped by a policy decision ("Frame load interrupted").</summary>
        internal static NSError FrameLoadInterrupted(string url)
        {
            var info = new NSMutableDictionary();
            info.Add(NSError.LocalizedDescriptionKey, new NSString("Frame load interrupted"));
            if (url != null)
            {
                var failing = NSUrl.FromString(url);
                if (failing != null) info.Add(new NSString("NSErrorFailingURLKey"), failing);
                info.Add(new NSString("NSErrorFailingURLStringKey"), new NSString(url));
            }
            return new NSError(new NSString("WebKitErrorDomain"), 102, info);
        }

        /// <summary>Whether WebKit would show this response in the page (otherwise the load is interrupted).</summary>
        internal static bool CanShow(WebResponse r)
        {
            if (r.IsAttachment) return false;
            var m = (r.MimeType ?? "").ToLowerInvariant();
            return m.Length == 0 || m.StartsWith("text/") || m.StartsWith("image/") || m.StartsWith("video/") || m.StartsWith("audio/")
                   || m.Contains("html") || m.Contains("xml") || m.Contains("json") || m.Contains("javascript") || m == "application/pdf";
        }

        internal static string MimeOf(string path, byte[] body)
        {
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                case ".txt": return "text/plain";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".pdf": return "application/pdf";
                case ".xml": return "application/xml";
                case ".zip": return "application/zip";
                default: return "application/octet-stream";
            }
        }

        /// <summary>The page's title, for the [host] line saying what the page shows.</summary>
        internal static string TitleOf(WebResponse r)
        {
            if (r.Body.Length == 0 || !(r.MimeType ?? "").Contains("html")) return null;
            var text = Encoding.UTF8.GetString(r.Body, 0, Math.Min(r.Body.Length, 65536));
            var m = Regex.Match(text, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? Regex.Replace(WebUtility.HtmlDecode(m.Groups[1].Value), @"\s+", " ").Trim() : null;
        }

        /// <summary>The file name WebKit suggests for a download.</summary>
        internal static string SuggestedFilename(WebResponse r)
        {
            if (!string.IsNullOrWhiteSpace(r.FileName)) return Path.GetFileName(r.FileName);
            var text = r.Url?.OriginalString ?? "";
            if (text.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) text = text.Substring(5);
            if (Uri.TryCreate(text, UriKind.Absolute, out var u) && u.Scheme != "data")
            {
                var name = Path.GetFileName(Uri.UnescapeDataString(u.AbsolutePath));
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            return "Unknown";
        }
    }
}
