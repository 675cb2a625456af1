// Stand-in for the macOS framework Foundation (NSUrlSessionHandler): real HTTP requests through .NET's HttpClientHandler.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Security;

namespace Foundation
{
    /// <summary>Asked for each HTTPS connection; true accepts the server's trust, false rejects the connection.</summary>
    public delegate bool NSUrlSessionHandlerTrustOverrideForUrlCallback(NSUrlSessionHandler sender, string url, SecTrust trust);

    /// <summary>
    /// An HttpMessageHandler making real requests. For HTTPS, TrustOverrideForUrl (when set) decides on the
    /// server's certificate alone; without it the system's validation applies. Credentials serve the server's
    /// and the proxy's authentication.
    /// </summary>
    public partial class NSUrlSessionHandler : HttpMessageHandler
    {
        readonly object gate = new object();
        HttpMessageInvoker invoker;
        ICredentials credentials;

        public NSUrlSessionHandlerTrustOverrideForUrlCallback TrustOverrideForUrl { get; set; }

        public ICredentials Credentials
        {
            get => credentials;
            set
            {
                lock (gate)
                {
                    credentials = value;
                    // HttpClientHandler's settings are fixed once it has sent; later requests use a new one.
                    invoker = null;
                }
            }
        }

        HttpMessageInvoker Invoker
        {
            get
            {
                lock (gate)
                {
                    if (invoker != null) return invoker;
                    var inner = new HttpClientHandler
                    {
                        Credentials = credentials,
                        DefaultProxyCredentials = credentials,
                        ServerCertificateCustomValidationCallback = ValidateServer,
                    };
                    invoker = new HttpMessageInvoker(inner, disposeHandler: true);
                    return invoker;
                }
            }
        }

        bool ValidateServer(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var trustOverride = TrustOverrideForUrl;
            if (trustOverride == null)
                return errors == SslPolicyErrors.None;
            if (certificate == null)
                return false;

            var sent = new System.Collections.Generic.List<X509Certificate2>();
            if (chain != null)
                foreach (var element in chain.ChainElements)
                    sent.Add(element.Certificate);

            var url = request?.RequestUri?.AbsoluteUri;
            var trust = new SecTrust(certificate, sent, request?.RequestUri?.IdnHost);
            try
            {
                return trustOverride(this, url, trust);
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Invoker.SendAsync(request, cancellationToken);

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
            => Invoker.Send(request, cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                lock (gate)
                {
                    invoker?.Dispose();
                    invoker = null;
                }
            base.Dispose(disposing);
        }
    }
}
