using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    /// <summary>
    /// Owns the handler that the app's requests go through, and hands proxy credentials to those
    /// that need them.
    /// </summary>
    public class AppReliabilityManager
    {
        protected IRequireProxyCredentials[] _setAuth;

        public AppReliabilityManager(IReplayUIFormFactory uiFactory, IRequireProxyCredentials[] setAuth)
        {
            _setAuth = setAuth;
        }

        public HttpMessageHandler HttpHandler { get; set; }

        public void SetCredentials(ICredentials credentials)
        {
            foreach (var auth in _setAuth) auth.SetCredentials(credentials);
        }
    }

    /// <summary>
    /// Logs every request that fails, by error or by status, and passes the result on.
    /// </summary>
    public class HttpErrorReliabilityHandler : DelegatingHandler
    {
        public HttpErrorReliabilityHandler(AppReliabilityManager reliability, HttpMessageHandler inner) : base(inner)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                    Logger.LogError($"Request failed: {request.Method} {request.RequestUri} {(int)response.StatusCode} {response.ReasonPhrase}");
                return response;
            }
            catch (Exception e)
            {
                Logger.LogError($"Request failed: {request.Method} {request.RequestUri}", e);
                throw;
            }
        }
    }

    /// <summary>
    /// Accepts only certificates whose hash is pinned. No pins are known to this build.
    /// </summary>
    public class RemoteCertificatePinning
    {
        private readonly string[] _pins = { };

        public bool IsValid(X509Certificate certificate) => certificate != null && _pins.Contains(certificate.GetCertHashString(), StringComparer.OrdinalIgnoreCase);

        public bool IsValid(X509Chain chain) => chain.ChainElements.Cast<X509ChainElement>().Any(e => IsValid(e.Certificate));
    }

    public class AppInfoProvider : IAppInfoProvider
    {
        public AppInfoProvider(string name, string version)
        {
            Version = version;
        }

        public string Version { get; }
    }
}
