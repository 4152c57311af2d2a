/*
 * Extension helpers return a certificate's simple name, for its subject or, with the issuer flag
 * set, for its issuer.
 */
using System.Security.Cryptography.X509Certificates;

namespace ServerDiagnostics.Util
{
	internal static class X509CertificateExtensions
	{
		public static string GetSimpleSubject(this X509Certificate2 certificate)
		{
			return certificate.GetNameInfo(X509NameType.SimpleName, false);
		}

		public static string GetSimpleIssuer(this X509Certificate2 certificate)
		{
			return certificate.GetNameInfo(X509NameType.SimpleName, true);
		}
	}
}
