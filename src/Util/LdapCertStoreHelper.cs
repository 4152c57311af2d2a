using NLog;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;

namespace ServerDiagnostics.Util
{
	internal class LdapCertStoreHelper
	{
		private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

		private CertStoreUtil certStoreUtil = new CertStoreUtil();

		public string AdDn
		{
			get;
			set;
		}

		public LdapCertStoreHelper()
		{
			try
			{
				using DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://RootDSE");
				AdDn = (string)directoryEntry.Properties["defaultNamingContext"].Value;
				LOGGER.Trace("DN of active directory is " + AdDn);
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "unable to get DN of active directory");
				AdDn = null;
			}
		}

		public bool StoreContainsCertificate(string storeDn, X509Certificate2 certificate)
		{
			LOGGER.Debug("checking if certificate " + certificate.GetSimpleSubject() + " (" + certificate.SerialNumber + ") is in " + storeDn);
			if (!LdapEntryExists(storeDn))
			{
				return false;
			}
			X509Store x509Store = certStoreUtil.OpenLdapStore("LDAP:///" + storeDn + "," + AdDn + "?cACertificate");
			try
			{
				return x509Store.Certificates.Contains(certificate);
			}
			finally
			{
				x509Store.Close();
			}
		}

		public List<X509Certificate2> GetAmaCertificatesInStore(string storeDn, string subjectSuffix)
		{
			List<X509Certificate2> list = new List<X509Certificate2>();
			LOGGER.Debug("looking for certificates in " + storeDn + " with subject ending in " + subjectSuffix + ".");
			if (!LdapEntryExists(storeDn))
			{
				return list;
			}
			X509Store x509Store = certStoreUtil.OpenLdapStore("LDAP:///" + storeDn + "," + AdDn + "?cACertificate");
			try
			{
				foreach (X509Certificate2 certificate in x509Store.Certificates)
				{
					LOGGER.Debug("Checking if cert with serial '" + certificate.SerialNumber + "' and subject " + certificate.GetSimpleSubject() + " is valid...");
					if (X509CertificateUtil.IsValid(certificate) && certificate.GetSimpleSubject().EndsWith(subjectSuffix, StringComparison.CurrentCultureIgnoreCase))
					{
						LOGGER.Debug("found a valid ama-cert (" + certificate.SerialNumber + ")");
						list.Add(certificate);
					}
				}
			}
			finally
			{
				certStoreUtil.CloseStore();
			}
			LOGGER.Debug($"returning {list.Count} certificates");
			return list;
		}

		private bool LdapEntryExists(string storeDn)
		{
			string text = "LDAP://" + storeDn + "," + AdDn;
			if (!DirectoryEntry.Exists(text))
			{
				LOGGER.Debug("The path " + text + " does not exist in the active directory");
				return false;
			}
			return true;
		}
	}
}
