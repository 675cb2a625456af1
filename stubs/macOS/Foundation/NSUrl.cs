// Stand-in for the macOS framework Foundation (URLs, requests, responses, errors).
using System;
using System.IO;

namespace Foundation
{
    [Register("NSURL", true)]
    public partial class NSUrl : NSObject, IEquatable<NSUrl>
    {
        readonly string text;
        readonly Uri uri;

        public NSUrl(string urlString)
        {
            text = urlString ?? throw new ArgumentNullException(nameof(urlString));
            Uri.TryCreate(text, UriKind.Absolute, out uri);
        }

        /// <summary>A URL from a string; null when the string is not a URL, as macOS answers nil.</summary>
        public static NSUrl FromString(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (!Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out _)) return null;
            return new NSUrl(s);
        }

        /// <summary>A file URL for a local path.</summary>
        public static NSUrl FromFilename(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            var full = System.IO.Path.GetFullPath(path);
            if (Directory.Exists(full) && !full.EndsWith("/")) full += "/";
            return new NSUrl(new Uri(full).AbsoluteUri);
        }

        public static NSUrl CreateFileUrl(string path) => FromFilename(path);

        public string AbsoluteString => uri != null ? text : null;
        public NSUrl AbsoluteUrl => uri != null ? this : null;
        public string Scheme => uri?.Scheme ?? SchemeOf(text);
        public string Host => uri != null && !string.IsNullOrEmpty(uri.Host) ? uri.Host : null;
        public NSNumber Port => uri != null && !uri.IsDefaultPort && uri.Port > 0 ? NSNumber.FromInt32(uri.Port) : null;
        public string Query => uri != null && uri.Query.Length > 1 ? uri.Query.Substring(1) : null;
        public string Fragment => uri != null && uri.Fragment.Length > 1 ? uri.Fragment.Substring(1) : null;
        public bool IsFileUrl => string.Equals(Scheme, "file", StringComparison.OrdinalIgnoreCase);

        /// <summary>The path, unescaped (a local path for a file URL).</summary>
        public string Path
        {
            get
            {
                if (uri == null) return null;
                if (uri.IsFile) return uri.LocalPath.Length > 1 ? uri.LocalPath.TrimEnd('/') : uri.LocalPath;
                return Uri.UnescapeDataString(uri.AbsolutePath);
            }
        }

        public string LastPathComponent => Path == null ? null : System.IO.Path.GetFileName(Path.TrimEnd('/'));
        public string PathExtension => Path == null ? null : System.IO.Path.GetExtension(Path).TrimStart('.');

        static string SchemeOf(string s)
        {
            var i = s.IndexOf(':');
            return i > 0 ? s.Substring(0, i) : null;
        }

        public override string ToString() => text;
        public override string Description => text;
        public bool Equals(NSUrl other) => other is not null && other.text == text;
        public override bool Equals(object obj) => Equals(obj as NSUrl);
        public override int GetHashCode() => text.GetHashCode();
        public static implicit operator NSUrl(string s) => s == null ? null : new NSUrl(s);
    }

    [Register("NSURLRequest", true)]
    public partial class NSUrlRequest : NSObject
    {
        public NSUrlRequest() { }
        public NSUrlRequest(NSUrl url) { Url = url; }
        public static NSUrlRequest FromUrl(NSUrl url) => new NSUrlRequest(url);
        public virtual NSUrl Url { get; protected set; }
        public virtual string HttpMethod { get; protected set; } = "GET";
        public override string ToString() => $"<NSURLRequest {Url}>";
    }

    [Register("NSURLResponse", true)]
    public partial class NSUrlResponse : NSObject
    {
        public NSUrlResponse() { }
        public NSUrlResponse(NSUrl url, string mimetype, nint expectedContentLength, string textEncodingName)
        {
            Url = url; MimeType = mimetype; ExpectedContentLength = expectedContentLength; TextEncodingName = textEncodingName;
        }
        public virtual NSUrl Url { get; protected set; }
        public virtual string MimeType { get; protected set; }
        public virtual long ExpectedContentLength { get; protected set; } = -1;
        public virtual string TextEncodingName { get; protected set; }
        public virtual string SuggestedFilename => Url?.LastPathComponent is { Length: > 0 } n ? n : "Unknown";
    }

    [Register("NSError", true)]
    public partial class NSError : NSObject
    {
        public static readonly NSString NSUrlErrorDomain = new NSString("NSURLErrorDomain");
        public static readonly NSString CocoaErrorDomain = new NSString("NSCocoaErrorDomain");
        public static readonly NSString PosixErrorDomain = new NSString("NSPOSIXErrorDomain");
        public static readonly NSString LocalizedDescriptionKey = new NSString("NSLocalizedDescription");
        public static readonly NSString LocalizedFailureReasonErrorKey = new NSString("NSLocalizedFailureReason");
        public static readonly NSString LocalizedRecoverySuggestionErrorKey = new NSString("NSLocalizedRecoverySuggestion");
        public static readonly NSString UnderlyingErrorKey = new NSString("NSUnderlyingError");
        public static readonly NSString ErrorFailingUrlStringKey = new NSString("NSErrorFailingURLStringKey");

        public NSError() : this(new NSString(""), 0, null) { }

        public NSError(NSString domain, nint code, NSDictionary userInfo = null)
        {
            Domain = domain?.ToString() ?? "";
            Code = code;
            UserInfo = userInfo ?? new NSDictionary();
        }

        public static NSError FromDomain(NSString domain, nint code, NSDictionary userInfo = null) => new NSError(domain, code, userInfo);

        public string Domain { get; }
        public nint Code { get; }
        public NSDictionary UserInfo { get; }

        public string LocalizedDescription =>
            UserInfo[LocalizedDescriptionKey]?.ToString() ?? $"The operation couldn’t be completed. ({Domain} error {Code}.)";
        public string LocalizedFailureReason => UserInfo[LocalizedFailureReasonErrorKey]?.ToString();
        public string LocalizedRecoverySuggestion => UserInfo[LocalizedRecoverySuggestionErrorKey]?.ToString();

        public override string ToString() => LocalizedDescription;
        public override string Description => $"Error Domain={Domain} Code={Code} \"{LocalizedDescription}\" UserInfo={UserInfo}";
    }
}
