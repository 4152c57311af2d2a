/*
 * Opens an LDAP URL as a read-only CryptoAPI certificate store through crypt32 and wraps the
 * native handle in an X509Store. The handle is kept in the instance so CloseStore can release it
 * later, so callers open, read and close on the same object.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ServerDiagnostics.Util
{
	/// <summary>
	///     Opens the cACertificate values of an LDAP object in active directory as a certificate store (Windows' CryptoAPI).
	/// </summary>
	internal class CertStoreUtil
	{
		private const int CERT_STORE_PROV_LDAP_W = 16;
		private const uint X509_ASN_ENCODING = 0x00000001;
		private const uint PKCS_7_ASN_ENCODING = 0x00010000;
		private const uint CERT_STORE_READONLY_FLAG = 0x00008000;

		private IntPtr storeHandle = IntPtr.Zero;

		[DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CertOpenStore(IntPtr storeProvider, uint encodingType, IntPtr cryptProv, uint flags, string para);

		[DllImport("crypt32.dll", SetLastError = true)]
		private static extern bool CertCloseStore(IntPtr certStore, uint flags);

		public X509Store OpenLdapStore(string url)
		{
			// The encoding type combines the X.509 and PKCS #7 ASN encodings, and the URL is
			// passed as the provider's parameter.
			storeHandle = CertOpenStore(new IntPtr(CERT_STORE_PROV_LDAP_W), X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IntPtr.Zero, CERT_STORE_READONLY_FLAG, url);
			if (storeHandle == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			return new X509Store(storeHandle);
		}

		public void CloseStore()
		{
			if (storeHandle != IntPtr.Zero)
			{
				CertCloseStore(storeHandle, 0);
				storeHandle = IntPtr.Zero;
			}
		}
	}
}
