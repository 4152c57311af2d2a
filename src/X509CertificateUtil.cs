using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ServerDiagnostics
{
    internal static class X509CertificateUtil
    {
        /// <summary>
        ///     The certificate is within its validity period now.
        /// </summary>
        public static bool IsValid(X509Certificate2 certificate)
        {
            // Local time, like NotBefore and NotAfter.
            DateTime now = DateTime.Now;
            // Both bounds inclusive.
            return certificate.NotBefore <= now && now <= certificate.NotAfter;
        }

        /// <summary>
        ///     A chain builds up to a trusted root. Revocation is not checked, as a domain controller often cannot
        ///     reach the CA's revocation lists.
        /// </summary>
        public static bool IsChainValid(X509Certificate2 certificate)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // False for any chain error, such as an untrusted root or an expired member.
                return chain.Build(certificate);
            }
        }

        public static X509KeyUsageFlags GetKeyUsage(X509Certificate2 certificate)
        {
            // Only the first key usage extension is read; with none the result is None.
            X509KeyUsageExtension extension = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            return extension == null ? X509KeyUsageFlags.None : extension.KeyUsages;
        }

        public static IEnumerable<Oid> GetEnhancedKeyUsage(X509Certificate2 certificate)
        {
            X509EnhancedKeyUsageExtension extension = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            // Empty when the extension is absent, so callers need no null check.
            return extension == null ? Enumerable.Empty<Oid>() : extension.EnhancedKeyUsages.Cast<Oid>();
        }
    }
}
