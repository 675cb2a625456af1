// Stand-in for the macOS framework Security (SecTrust, SecCertificate): trust is evaluated with this machine's X509Chain.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Security
{
    /// <summary>macOS's result codes of a trust evaluation (SecTrustResultType), with their values.</summary>
    public enum SecTrustResult
    {
        Invalid = 0,
        Proceed = 1,
        Confirm = 2,
        Deny = 3,
        Unspecified = 4,
        RecoverableTrustFailure = 5,
        FatalTrustFailure = 6,
        ResultOtherError = 7,
    }

    /// <summary>One certificate of a trust (SecCertificateRef).</summary>
    public partial class SecCertificate
    {
        readonly X509Certificate2 certificate;

        internal SecCertificate(X509Certificate2 certificate)
        {
            this.certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public X509Certificate ToX509Certificate() => new X509Certificate(certificate);

        public X509Certificate2 ToX509Certificate2() => new X509Certificate2(certificate);
    }

    /// <summary>
    /// The server's certificates (leaf first) and the host they were offered for (SecTrustRef with the SSL
    /// policy). Evaluate builds the chain with the system's roots and no custom trust, and maps the outcome
    /// onto macOS's result codes.
    /// </summary>
    public partial class SecTrust
    {
        readonly List<SecCertificate> certificates;
        readonly X509Certificate2[] chainCertificates;
        readonly string host;

        /// <param name="leaf">The server's certificate.</param>
        /// <param name="intermediates">Further certificates the server sent (may be null).</param>
        /// <param name="host">The host name the SSL policy checks the leaf against (null: not checked).</param>
        internal SecTrust(X509Certificate2 leaf, IEnumerable<X509Certificate2> intermediates, string host)
        {
            if (leaf == null) throw new ArgumentNullException(nameof(leaf));
            var all = new List<X509Certificate2> { leaf };
            if (intermediates != null)
                all.AddRange(intermediates.Where(c => c != null && c.Thumbprint != leaf.Thumbprint));
            chainCertificates = all.ToArray();
            certificates = all.Select(c => new SecCertificate(c)).ToList();
            this.host = host;
        }

        public long Count => certificates.Count;

        public SecCertificate this[long index] => certificates[checked((int)index)];

        public SecTrustResult Evaluate()
        {
            if (chainCertificates.Length == 0)
                return SecTrustResult.Invalid;
            try
            {
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1")); // server authentication
                for (int i = 1; i < chainCertificates.Length; i++)
                    chain.ChainPolicy.ExtraStore.Add(chainCertificates[i]);

                var built = chain.Build(chainCertificates[0]);
                var statuses = chain.ChainStatus.Select(s => s.Status)
                    .Concat(chain.ChainElements.SelectMany(e => e.ChainElementStatus.Select(s => s.Status)))
                    .Where(s => s != X509ChainStatusFlags.NoError)
                    .Aggregate(X509ChainStatusFlags.NoError, (a, b) => a | b);

                const X509ChainStatusFlags fatal =
                    X509ChainStatusFlags.NotSignatureValid |
                    X509ChainStatusFlags.Revoked |
                    X509ChainStatusFlags.InvalidBasicConstraints |
                    X509ChainStatusFlags.Cyclic |
                    X509ChainStatusFlags.InvalidExtension |
                    X509ChainStatusFlags.HasNotSupportedCriticalExtension |
                    X509ChainStatusFlags.ExplicitDistrust;
                if ((statuses & fatal) != 0)
                    return SecTrustResult.FatalTrustFailure;

                var hostMatches = string.IsNullOrEmpty(host) || chainCertificates[0].MatchesHostname(host);
                if (built && statuses == X509ChainStatusFlags.NoError && hostMatches)
                    return SecTrustResult.Unspecified; // trusted through the system's roots, no user setting

                // Untrusted or partial chain, expired, wrong host, wrong usage: the user could still be asked.
                return SecTrustResult.RecoverableTrustFailure;
            }
            catch (Exception)
            {
                return SecTrustResult.ResultOtherError;
            }
        }
    }
}
