// Stand-in for the public certificate authorities behind the HTTPS hosts the wallet calls: the
// chain stand-in's own authority, held in memory, issues a server certificate for each host its
// front answers for; its certificate (PEM) goes to a file that SSL_CERT_FILE can name.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ChainStandIn
{
    class CertificateAuthority
    {
        readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        readonly ConcurrentDictionary<string, X509Certificate2> issued = new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

        public X509Certificate2 Certificate { get; }

        public CertificateAuthority()
        {
            var request = new CertificateRequest("CN=Chain stand-in CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        }

        /// <summary>
        /// A certificate with its private key for a host name or IP address.
        /// </summary>
        public X509Certificate2 GetServerCertificate(string host)
        {
            // Unlike a public authority, this one checks no control of the name before signing: it
            // issues for any host or IP address asked, and it keeps one certificate per name,
            // regardless of case, for the life of the object.
            return issued.GetOrAdd(host, Issue);
        }

        X509Certificate2 Issue(string host)
        {
            using (var hostKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=" + host, hostKey, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                if (IPAddress.TryParse(host, out var address))
                    names.AddIpAddress(address);
                else
                    names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
                var serial = new byte[16];
                RandomNumberGenerator.Fill(serial);
                serial[0] &= 0x7f;
                using (var certificate = request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial))
                using (var withKey = certificate.CopyWithPrivateKey(hostKey))
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
            }
        }
    }
}
