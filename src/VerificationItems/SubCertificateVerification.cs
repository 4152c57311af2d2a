/*
 * Checks that one given sub CA certificate is present in the directory's AIA container and has a
 * valid chain, and can publish it with certutil. InstallCertificate writes the certificate to a
 * temporary file, runs two certutil commands, restarts its own check, calls ImportCompleted, and
 * then deletes the file.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ServerDiagnostics.Util;

namespace ServerDiagnostics.VerificationItems
{
    /// <summary>
    ///     This class checks if the sub certificate from IXNOLIO Mobile Authentication is stored in the
    ///     correct LDAP path.
    /// </summary>
    internal class SubCertificateVerification : VerificationTemplate
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();
        private Button btnImport;

        /// <summary>
        /// Set by the main window, which only creates this item for a parsed sub certificate, so it
        /// is not null there.
        /// </summary>
        private X509Certificate2 certificate;

        private LdapCertStoreHelper ldapCertStoreHelper = new LdapCertStoreHelper();

        public SubCertificateVerification(X509Certificate2 certificate)
        {
            this.certificate = certificate;

            txtTitle.Text = "Sub certificate";
            txtTitle.ToolTip =
                "Check if IXNOLIO Mobile Authentication sub certificate has been imported into active directory.";

            btnImport = AddButton(pnlError, "Install", InstallCertificate);
        }

        public override async void VerifyAsync()
        {
            LOGGER.Trace("begin check for sub certificate");

            await SetStatusAsync(Status.Pending);
            btnImport.Visibility = Visibility.Visible;

            // Keeps the Pending status on screen for 300 ms before the lookup; the await leaves
            // the UI thread free meanwhile.
            await Task.Delay(300);

            /*
             * subCA checks
             * This AIA store contains all of the intermediate CA certificates that are part of the certification chain for the NTAuth store. Subordinate CA certificates are published in this object automatically.
             */
            try
            {
                string subCaDn = "CN=" + certificate.GetSimpleSubject() +
                                 ",CN=AIA,CN=Public Key Services,CN=Services,CN=Configuration";
                LOGGER.Debug("looking for sub certificate in " + subCaDn);
                // Presence is checked before the chain, so a missing certificate is reported even
                // when its chain would also fail.
                if (!ldapCertStoreHelper.StoreContainsCertificate(subCaDn, certificate))
                {
                    await SetError("SubCA certificate not in SubCA store.");
                    return;
                }

                // verify the certificate chain
                if (!X509CertificateUtil.IsChainValid(certificate))
                {
                    await SetError(
                        "SubCA certificate chain is not valid. Maybe you need to import the RootCA certificate?");

                    return;
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Cannot access SubCA store");
                await SetError("Cannot access SubCA store: " + ex.Message);
                // The button is hidden for access failures only; a missing certificate or an
                // invalid chain keeps the Install button.
                btnImport.Visibility = Visibility.Collapsed;
                return;
            }


            await SetStatusAsync(Status.Ok);
        }

        private async void InstallCertificate()
        {
            await SetStatusAsync(Status.Pending);

            // write to file
            try
            {
                // RawData is the DER encoding. The relative name puts sub.crt in the current
                // working directory and replaces any file already there.
                System.IO.File.WriteAllBytes("sub.crt", certificate.RawData);
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Unable to write sub certificate to file");
                await SetError("Unable to write certificate file");
                return;
            }

            if (await ProcessUtil.ExecuteAsync("certutil", "-dspublish -f sub.crt SubCA"))
            {
                if (await ProcessUtil.ExecuteAsync("certutil", "-addstore -enterprise -f -v CA sub.crt"))
                {
                    // VerifyAsync is async void, so it returns at its first await and
                    // ImportCompleted follows at once.
                    VerifyAsync();
                    ImportCompleted();
                }
                else
                {
                    await SetError("Certificate import failed.");
                }
            } else
            {
                await SetError("Certificate import failed.");
            }

            try
            {
                // Reached after both success and certutil failure, so the temporary file is
                // removed either way; a failure to delete is only logged.
                System.IO.File.Delete("sub.crt");
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Could not delete sub certificate file");
            }
        }
    }
}
