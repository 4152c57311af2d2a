/*
 * Tests X509CertificateUtil against certificates built in memory with CertificateRequest. It
 * covers validity windows around the current time, chain building before and after a self-signed
 * root is placed in the current user's Root store, and key usage extensions that are present or
 * absent.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ServerDiagnostics.Tests
{
    public class X509CertificateUtilTests
    {
        private static CertificateRequest Request(string subject, params X509Extension[] extensions)
        {
            // Each call creates a fresh 2048-bit RSA key and prefixes the subject with CN=.
            CertificateRequest request = new CertificateRequest("CN=" + subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            foreach (X509Extension extension in extensions)
            {
                request.CertificateExtensions.Add(extension);
            }
            return request;
        }

        /// <summary>
        /// Marks a certificate as a CA without a path length limit, and the last argument makes the
        /// extension critical.
        /// </summary>
        private static X509Extension CaConstraints() => new X509BasicConstraintsExtension(true, false, 0, true);

        [Fact]
        public void IsValidOnlyWithinValidityPeriod()
        {
            // The three certificates share one key and differ only in validity: one day either
            // side of now, ten days ago to yesterday, and tomorrow to ten days ahead.
            CertificateRequest request = Request("dc.corp.example");
            using X509Certificate2 current = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using X509Certificate2 expired = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddDays(-1));
            using X509Certificate2 notYetValid = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(1), DateTimeOffset.Now.AddDays(10));

            Assert.True(X509CertificateUtil.IsValid(current));
            Assert.False(X509CertificateUtil.IsValid(expired));
            Assert.False(X509CertificateUtil.IsValid(notYetValid));
        }

        [Fact]
        public void IsChainValidOnlyOnceTheRootIsTrusted()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            using X509Certificate2 root = Request("Test Root CA", CaConstraints()).CreateSelfSigned(now.AddDays(-1), now.AddDays(10));
            using X509Certificate2 issuingCa = Request("Test_IssuingCA", CaConstraints())
                .Create(root, now.AddDays(-1), now.AddDays(5), new byte[] { 1, 2, 3, 4 });

            // While the root is not yet trusted, the chain cannot reach a trusted anchor, so
            // building fails.
            Assert.False(X509CertificateUtil.IsChainValid(issuingCa));

            using X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(root);
            try
            {
                Assert.True(X509CertificateUtil.IsChainValid(issuingCa));
            }
            finally
            {
                // Removing the root in finally leaves the store as it was, even when the assertion
                // fails.
                store.Remove(root);
            }
        }

        [Fact]
        public void KeyUsagesOfDomainControllerCertificate()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            // These are the server authentication and client authentication purposes, in the order
            // the test expects them back.
            OidCollection serverAndClientAuth = new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") };
            using X509Certificate2 dcCertificate = Request("dc.corp.example",
                    new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true),
                    new X509EnhancedKeyUsageExtension(serverAndClientAuth, false))
                .CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
            using X509Certificate2 plain = Request("dc.corp.example").CreateSelfSigned(now.AddDays(-1), now.AddDays(1));

            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, X509CertificateUtil.GetKeyUsage(dcCertificate));
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.1", "1.3.6.1.5.5.7.3.2" }, X509CertificateUtil.GetEnhancedKeyUsage(dcCertificate).Select(oid => oid.Value));
            // A certificate without either extension yields None and an empty sequence rather than
            // null.
            Assert.Equal(X509KeyUsageFlags.None, X509CertificateUtil.GetKeyUsage(plain));
            Assert.Empty(X509CertificateUtil.GetEnhancedKeyUsage(plain));
        }
    }
}
