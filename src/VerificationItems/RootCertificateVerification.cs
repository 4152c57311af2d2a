/*
 * Checks that a given root certificate is published in Active Directory and offers an Install
 * button to publish it. Verification looks in two Public Key Services entries under
 * CN=Configuration, Certification Authorities and AIA, each named after the certificate's simple
 * subject, and reports Ok only when both hold it. Installing writes the certificate to a file,
 * runs certutil to publish it and add it to the enterprise Root store, then reruns verification.
 */
using NLog;
using ServerDiagnostics.Util;
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ServerDiagnostics.VerificationItems
{
	internal class RootCertificateVerification : VerificationTemplate
	{
		private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

		private Button btnImport;

		private X509Certificate2 certificate;

		private LdapCertStoreHelper ldapCertStoreHelper = new LdapCertStoreHelper();

		public RootCertificateVerification(X509Certificate2 certificate)
		{
			this.certificate = certificate;
			txtTitle.Text = "Root certificate";
			txtTitle.ToolTip = "Check if IXNOLIO Mobile Authentication root certificate has been imported into active directory.";
			btnImport = AddButton(pnlError, "Install", InstallCertificate);
		}

		public override async void VerifyAsync()
		{
			LOGGER.Trace("begin check for root certificate");
			await SetStatusAsync(Status.Pending);
			// The button is shown at the start so that a not-found result offers installation; the
			// catch blocks hide it again when a store cannot be accessed.
			btnImport.Visibility = Visibility.Visible;
			await Task.Delay(300);
			try
			{
				// Example: subject Demo Root gives CN=Demo Root,CN=Certification
				// Authorities,CN=Public Key Services,CN=Services,CN=Configuration, and the helper
				// then appends the domain DN.
				string storeDn = "CN=" + certificate.GetSimpleSubject() + ",CN=Certification Authorities,CN=Public Key Services,CN=Services,CN=Configuration";
				LOGGER.Debug("Looking for root certificate in " + storeDn);
				if (!ldapCertStoreHelper.StoreContainsCertificate(storeDn, certificate))
				{
					await SetError("Root certificate not found in RootCA store.");
					return;
				}
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "Cannot access RootCA store");
				await SetError("Cannot access RootCA store: " + ex.Message);
				btnImport.Visibility = Visibility.Collapsed;
				return;
			}
			try
			{
				string subCaDn = "CN=" + certificate.GetSimpleSubject() + ",CN=AIA,CN=Public Key Services,CN=Services,CN=Configuration";
				LOGGER.Debug("looking for root certificate in " + subCaDn);
				if (!ldapCertStoreHelper.StoreContainsCertificate(subCaDn, certificate))
				{
					await SetError("Root certificate not in SubCA store.");
					return;
				}
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "Cannot access SubCA store");
				await SetError("Cannot access SubCA store: " + ex.Message);
				btnImport.Visibility = Visibility.Collapsed;
				return;
			}
			await SetStatusAsync(Status.Ok);
		}

		private async void InstallCertificate()
		{
			await SetStatusAsync(Status.Pending);
			try
			{
				// RawData is the DER encoding, written to root.crt in the current working
				// directory so that certutil can read it.
				System.IO.File.WriteAllBytes("root.crt", certificate.RawData);
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "Unable to write root certificate to file");
				await SetError("Unable to write certificate file");
				return;
			}
			bool success = await ProcessUtil.ExecuteAsync("certutil", "-dspublish -f root.crt RootCA");
			if (success)
			{
				// The enterprise Root store step runs only if publishing succeeded.
				success = await ProcessUtil.ExecuteAsync("certutil", "-addstore -enterprise -f -v Root root.crt");
			}
			if (success)
			{
				VerifyAsync();
				ImportCompleted();
			}
			else
			{
				await SetError("Certificate import failed.");
			}
			// Deletion runs after success or certutil failure, but not when writing the file
			// failed.
			try
			{
				System.IO.File.Delete("root.crt");
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "Could not delete root certificate file");
			}
		}
	}
}
