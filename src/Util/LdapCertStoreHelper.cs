/*
 * Looks up CA certificates published in Active Directory over LDAP. The constructor reads the
 * domain's default naming context from RootDSE once and keeps it in AdDn. Each query takes a store
 * DN relative to that context, appends AdDn, confirms the entry exists, then opens its
 * cACertificate attribute as a certificate store. One query tests whether a given certificate is
 * present; the other collects valid certificates whose subject ends with a suffix.
 */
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

		/// <summary>
		/// Construction never throws: a lookup failure is only logged and leaves AdDn null.
		/// </summary>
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

		/// <summary>
		/// Returns false without opening a store when the entry is missing; otherwise it searches
		/// the store's collection for the certificate, and the finally block closes the store even
		/// if the search throws.
		/// </summary>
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
			List<X509Certificate2> certificates = new List<X509Certificate2>();
			LOGGER.Debug("looking for certificates in " + storeDn + " with subject ending in " + subjectSuffix + ".");
			if (!LdapEntryExists(storeDn))
			{
				// A missing entry yields an empty list, not an error.
				return certificates;
			}
			X509Store x509Store = certStoreUtil.OpenLdapStore("LDAP:///" + storeDn + "," + AdDn + "?cACertificate");
			try
			{
				foreach (X509Certificate2 certificate in x509Store.Certificates)
				{
					LOGGER.Debug("Checking if cert with serial '" + certificate.SerialNumber + "' and subject " + certificate.GetSimpleSubject() + " is valid...");
					// Keeps a certificate only if X509CertificateUtil.IsValid accepts it and its
					// simple subject name ends with the suffix, compared case-insensitively under
					// the current culture.
					if (X509CertificateUtil.IsValid(certificate) && certificate.GetSimpleSubject().EndsWith(subjectSuffix, StringComparison.CurrentCultureIgnoreCase))
					{
						LOGGER.Debug("found a valid ama-cert (" + certificate.SerialNumber + ")");
						certificates.Add(certificate);
					}
				}
			}
			finally
			{
				certStoreUtil.CloseStore();
			}
			LOGGER.Debug($"returning {certificates.Count} certificates");
			return certificates;
		}

		private bool LdapEntryExists(string storeDn)
		{
			string path = "LDAP://" + storeDn + "," + AdDn;
			if (!DirectoryEntry.Exists(path))
			{
				LOGGER.Debug("The path " + path + " does not exist in the active directory");
				return false;
			}
			return true;
		}
	}
}
