/*
 * Checks that an issuing CA certificate is published in the directory's public key services
 * containers, and offers to publish one with certutil. VerifyAsync collects candidates from
 * NTAuthCertificates through LdapCertStoreHelper and requires a valid chain for the first one. In
 * trial mode it keeps only candidates that are also under Certification Authorities, and in both
 * modes it then keeps only those also under AIA; Ok means at least one candidate survived every
 * filter. A store that cannot be read hides the Import button, which each new run shows again.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ServerDiagnostics.Util;

namespace ServerDiagnostics.VerificationItems
{
    /// <summary>
    ///     This class checks if the issuing CA certificate from IXNOLIO Mobile Authentication (or own CA, if using Trial mode)
    ///     is stored in NTAuthCA
    /// </summary>
    internal class IssuingCACertificateVerification : VerificationTemplate
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fixed at construction; a trial toggle in the main window replaces this item rather than
        /// changing the flag.
        /// </summary>
        private bool trial;
        private X509Certificate2 parentCertificate;
        private Button btnImport;

        private LdapCertStoreHelper ldapCertStoreHelper = new LdapCertStoreHelper();

        public IssuingCACertificateVerification(bool trial, X509Certificate2 parentCertificate)
        {
            this.trial = trial;
            this.parentCertificate = parentCertificate;

            txtTitle.Text = "Issuing CA certificate";
            txtTitle.ToolTip =
                "Check if your issuing CA certificate has been imported into active directory.";

            btnImport = AddButton(pnlError, "Import", ImportCertificate);
        }

        public override async void VerifyAsync()
        {
            LOGGER.Trace("begin check for issuing CA certificate");

            await SetStatusAsync(Status.Pending);
            // Shown again on every run because a previous run may have collapsed it after a store
            // access failure.
            btnImport.Visibility = Visibility.Visible;

            /*
             * check NTAuthCA store
             * This certificate must be available in the NTAuth lds store, in the Certification Authorities>NTAuthCertificates object. This permits smart card UPN mapping for the name of the CA.
             */

            List<X509Certificate2> matchingCertsInNtAuthCa = null;
            try
            {
                string ntAuthCaDn = "CN=NTAuthCertificates,CN=Public Key Services,CN=Services,CN=Configuration";
                LOGGER.Debug("Looking for issuing CA certificates in " + ntAuthCaDn);
                // The second argument is chosen by trial mode; the returned list is the candidate
                // set that the later stages shrink.
                matchingCertsInNtAuthCa = ldapCertStoreHelper.GetAmaCertificatesInStore(ntAuthCaDn,
                    trial ? "_Trial_IssuingCA" : "_IssuingCA");
                if (matchingCertsInNtAuthCa.Count == 0)
                {
                    await SetError("Issuing CA certificate not found in NTAuthCA store.");
                    return;
                }


                // check if chain is ok and certificate is SelfSigned
                if (!X509CertificateUtil.IsChainValid(matchingCertsInNtAuthCa[0]))
                {
                    // Only the first candidate's chain is tested; the other candidates go on to
                    // the store checks without this test.
                    await SetError("Issuing CA certificate is not selfsigned and the chain is not valid.");
                    return;
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Cannot access NTAuthCA store");
                // The button is hidden for access failures only; errors about a missing
                // certificate leave it available.
                btnImport.Visibility = Visibility.Collapsed;
                await SetError("Cannot access NTAuthCA store: " + ex.Message);
                return;
            }

            // if trial, check root store
            if (trial)
            {
                try
                {
                    // Iterating over a copy lets candidates be removed from
                    // matchingCertsInNtAuthCa inside the loop; removing from the list being
                    // enumerated would throw InvalidOperationException.
                    foreach (X509Certificate2 candidate in new List<X509Certificate2>(matchingCertsInNtAuthCa))
                    {
                        // The container DN is built from the candidate's simple subject; for
                        // example, a subject name of Example CA gives CN=Example
                        // CA,CN=Certification Authorities,... followed by the rest of the path.
                        string rootCertDn = "CN=" + candidate.GetSimpleSubject() +
                                            ",CN=Certification Authorities,CN=Public Key Services,CN=Services,CN=Configuration";
                        LOGGER.Debug("Looking for issuing CA certificate in " + rootCertDn);
                        if (!ldapCertStoreHelper.StoreContainsCertificate(rootCertDn, candidate))
                        {
                            // cert not found, remove it from candidates
                            matchingCertsInNtAuthCa.Remove(candidate);
                        }
                    }

                    // Every candidate lacked an entry under Certification Authorities.
                    if (matchingCertsInNtAuthCa.Count == 0)
                    {
                        await SetError(
                            "Issuing CA certificate was found in NTAuthCA store but could not be found in RootCA store.");

                        return;
                    }
                }
                catch (Exception ex)
                {
                    LOGGER.Error(ex, "Cannot access RootCA store");
                    btnImport.Visibility = Visibility.Collapsed;
                    await SetError("Cannot access RootCA store: " + ex.Message);
                    return;
                }
            }


            /*
             * subCA checks
             * This AIA store contains all of the intermediate CA certificates that are part of the certification chain for the NTAuth store. Subordinate CA certificates are published in this object automatically.
             */
            try
            {
                // Runs in both modes on the candidates left by the earlier stages, using the same
                // copy-and-remove pattern.
                foreach (X509Certificate2 candidate in new List<X509Certificate2>(matchingCertsInNtAuthCa))
                {
                    string subCaDn = "CN=" + candidate.GetSimpleSubject() +
                                     ",CN=AIA,CN=Public Key Services,CN=Services,CN=Configuration";
                    LOGGER.Debug("Looking for issuing CA certificate in " + subCaDn);
                    if (!ldapCertStoreHelper.StoreContainsCertificate(subCaDn, candidate))
                    {
                        // cert not found, remove it from candidates
                        matchingCertsInNtAuthCa.Remove(candidate);
                    }
                }

                if (matchingCertsInNtAuthCa.Count == 0)
                {
                    await SetError(
                        "Issuing CA certificate was found in NTAuthCA store but could not be found in SubCA store.");

                    return;
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Cannot access SubCA store");
                btnImport.Visibility = Visibility.Collapsed;
                await SetError("Cannot access SubCA store: " + ex.Message);
                return;
            }

            LOGGER.Debug(string.Format("Found {0} suitable IssuingCA certificate(s)", matchingCertsInNtAuthCa.Count));

            await SetStatusAsync(Status.Ok);
        }

        /// <summary>
        /// Publishes a user-chosen certificate file with four certutil calls, each run only if the
        /// previous one returned true. The steps are: directory publish as RootCA (trial) or SubCA,
        /// enterprise store Root or CA, directory publish as NTAuthCA, and enterprise store NTAuth.
        /// A failing step stops the chain and sets the error, and steps already done stay in place.
        /// </summary>
        private async void ImportCertificate()
        {
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Filter = "Certificate files|*.cer;*.crt|All files|*.*",
                Title = "Select issuing CA certificate"
            };

            if (fileDialog.ShowDialog() != true || string.IsNullOrEmpty(fileDialog.FileName))
            {
                return;
            }

            string certFile = fileDialog.FileName;
            LOGGER.Trace("Importing issuing CA certificate from " + certFile);
            await SetStatusAsync(Status.Pending);

            // The file path is wrapped in quotes so a path with spaces stays one argument.
            if (await ProcessUtil.ExecuteAsync("certutil", "-dspublish -f \"" + certFile + "\" " + (trial ? "RootCA" : "SubCA")))
            {
                if (await ProcessUtil.ExecuteAsync("certutil", "-addstore -enterprise -f -v " + (trial ? "Root" : "CA") + " \"" + certFile + "\""))
                {
                    if (await ProcessUtil.ExecuteAsync("certutil", "-dspublish -f \"" + certFile + "\" NTAuthCA"))
                    {
                        if (await ProcessUtil.ExecuteAsync("certutil", "-addstore -enterprise NTAuth \"" + certFile + "\""))
                        {
                            // success!
                            VerifyAsync();
                            // Returning here skips the failure message below; the status is then
                            // left to the new VerifyAsync run.
                            return;
                        }
                    }
                }
            }

            await SetError("Certificate import failed.");
        }
    }
}
