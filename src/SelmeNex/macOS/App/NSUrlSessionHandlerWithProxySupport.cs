/*
 * HTTP handler that checks each server certificate against pinned values and can take proxy
 * credentials. The trust callback accepts a leaf that is pinned directly. Otherwise the platform
 * must report the chain as trusted and a built chain must match the pins. Any exception during the
 * check rejects the connection.
 */
using System;
using Foundation;
using SelmeNex.Domain.Interfaces;
using Security;
using System.Net.Http;
using System.Net;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using System.Security.Cryptography.X509Certificates;
using SelmeNex.Domain.Services.Application;
using System.Security.Cryptography;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.macOS.App
{
    public class NSUrlSessionHandlerWithProxySupport : NSUrlSessionHandler, IRequireProxyCredentials
    {
        public NSUrlSessionHandlerWithProxySupport()
        {
            // Returning true accepts the server's certificate for this request; false rejects it.
            TrustOverrideForUrl = (sender, url, trust) =>
            {

                // With this debug flag on, all pin checks are skipped and every certificate is
                // accepted.
                if (ReplayApp.DEBUG_EnableDEBUGMODE)
                {
                    Logger.LogDebug("Certificate pinning disabled", "SSL");
                    return true;
                }

                try
                {
                    // With no certificates there is nothing to check, so the connection is
                    // rejected.
                    if (trust == null || trust.Count == 0)
                        return false;

                    var validator = new RemoteCertificatePinning();

                    // Index 0 is the server's own certificate, checked first against the pins.
                    X509Certificate leaf = trust[0].ToX509Certificate();

                    if (validator.IsValid(leaf))
                        return true;
                    else
                        Logger.LogInfo($"Telbelio pinned certificate not found: {leaf.GetCertHashString()}");

                    // Update our view on the state of ssl policy
                    var sslPolicyErrors = trust.Evaluate();
                    // Any result but a trusted chain (Proceed or Unspecified) rejects here. A
                    // trusted chain goes on to the chain check against the pins.
                    if (sslPolicyErrors != SecTrustResult.Proceed && sslPolicyErrors != SecTrustResult.Unspecified)
                    {
                        Logger.LogInfo($"Certifcate Policy Error: {sslPolicyErrors}");
                        return false;
                    }


                    // Builds a chain from the leaf and accepts only if the validator approves that
                    // chain.
                    var leafCertificate = trust[0].ToX509Certificate2();
                    X509Chain chain = new X509Chain();
                    chain.Build(leafCertificate);
                    return validator.IsValid(chain);
                }
                catch (Exception ex)
                {
                    // Any failure while checking, such as a conversion error, ends in rejection.
                    Logger.LogError("While validating ssl", ex);
                    return false;
                }
            };
        }

        /// <summary>
        /// Lets the reliability manager pass proxy credentials straight to the handler.
        /// </summary>
        public void SetCredentials(ICredentials credentials)
        {
            Credentials = credentials;
        }
    }
}
