/*
 * Checks whether this machine's local certificate store holds a certificate fit for this domain
 * controller, and lets the user import one. The FQDN is computed once in the constructor and used
 * by both the scan and the import. VerifyAsync looks through LocalMachine\My for a certificate
 * that passes both CheckKeyUsage and CheckSubject. The Import button loads a PKCS#12 file, applies
 * the same two checks, adds it to that store and then re-runs VerifyAsync.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using ServerDiagnostics.Dialogs;

namespace ServerDiagnostics.VerificationItems
{
    /// <summary>
    ///     This class checks if the domain controller has the correct domain controller certificate.
    /// </summary>
    internal class DomainControllerCertificateVerification : VerificationTemplate
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Computed once per instance; the main window creates a new instance on each list rebuild,
        /// and that instance picks up a changed host or domain name.
        /// </summary>
        private string fqdn;

        public DomainControllerCertificateVerification()
        {
            fqdn = GetFQDN();
            txtTitle.Text = "Domain Controller certificate";
            txtTitle.ToolTip = "Check if this domain controller posesses a certificate that allows smart card login.";
            AddButton(pnlError, "Import", ImportCertificate);
        }

        public override async void VerifyAsync()
        {
            LOGGER.Trace("begin check for domain controller certificate");
            await SetStatusAsync(Status.Pending);

            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);

                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        LOGGER.Debug("checking " + cert.SerialNumber);
                        // Key usage is tested first, and && skips the subject test for
                        // certificates with the wrong usages. The first certificate that passes
                        // both sets Ok and leaves the using block, which closes the store.
                        if (CheckKeyUsage(cert) && CheckSubject(cert))
                        {
                            LOGGER.Debug("Matching certificate found! Serial number: " + cert.SerialNumber);
                            await SetStatusAsync(Status.Ok);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while opening or scanning the store lands here, so a read failure
                // is reported apart from a missing certificate.
                LOGGER.Error(ex, "Cannot access locale machine certificate store");
                await SetError("Cannot access locale machine certificate store: " + ex.Message);
                return;
            }


            // Reached when the store is empty or no certificate passed both checks.
            await SetError("No matching certificate found.");
        }

        private void ImportCertificate()
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "PKCS-12 files|*.p12;*.pfx|All files|*.*";
            // ShowDialog returns bool?; anything but true, such as cancel or a closed window,
            // stops the import.
            if (fileDialog.ShowDialog() != true)
            {
                return;
            }


            PasswordDialog dialog = new PasswordDialog();
            if (dialog.ShowDialog() != true)
            {
                return;
            }


            X509Certificate2 cert;
            try
            {
                // MachineKeySet stores the private key in the machine key store and PersistKeySet
                // keeps it after this object is gone, so the key stays usable once the certificate
                // is in the LocalMachine store. A wrong password or an unreadable file throws and
                // is reported below.
                cert = new X509Certificate2(fileDialog.FileName, dialog.Password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Failed to open certificate file '" + fileDialog.FileName + "'");
                MessageBox.Show("Could not open file:\n" + ex.Message, "Error");
                return;
            }


            // The name check runs before the usage check, so a file failing both only reports the
            // name mismatch; nothing is written to the store unless both pass.
            if (!CheckSubject(cert))
            {
                MessageBox.Show(
                    "CommonName and/or SubjectAltName is not equal to the FQDN (" + fqdn + ")",
                    "Error");
                return;
            }

            if (!CheckKeyUsage(cert))
            {
                MessageBox.Show("Incorrect Key Usage",
                    "Error");
                return;
            }

            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    // Opens the store with write access; a denied open or add is caught below.
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                    LOGGER.Debug("Added certificate to store");
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "could not add certificate to local machine store");
                MessageBox.Show("Could not add certificate to local machine store:\n" + ex.Message, "Error");
                return;
            }


            // Re-running the check makes the item's status reflect the new certificate.
            VerifyAsync();
        }

        /// <summary>
        /// Both comparisons ignore case using the current culture; for example, a CN of
        /// DC01.Corp.Local matches an fqdn of dc01.corp.local.
        /// </summary>
        private bool CheckSubject(X509Certificate2 certificate)
        {
            bool cnMatch = string.Equals(
                certificate.GetNameInfo(X509NameType.SimpleName, false),
                fqdn,
                StringComparison.CurrentCultureIgnoreCase);

            bool sanMatch = string.Equals(
                certificate.GetNameInfo(X509NameType.DnsName, false),
                fqdn,
                StringComparison.CurrentCultureIgnoreCase);

            // CN and SAN must both match our FQDN
            return cnMatch && sanMatch;
        }

        /// <summary>
        /// All four conditions are required. For example, a certificate with DigitalSignature and
        /// KeyEncipherment but only the server authentication EKU returns false.
        /// </summary>
        private bool CheckKeyUsage(X509Certificate2 certificate)
        {
            X509KeyUsageFlags ku = X509CertificateUtil.GetKeyUsage(certificate);
            var eku = X509CertificateUtil.GetEnhancedKeyUsage(certificate);

            // Permitted Key Usage
            // CERT_DIGITAL_SIGNATURE_KEY_USAGE, CERT_KEY_ENCIPHERMENT_KEY_USAGE,
            // "1.3.6.1.5.5.7.3.2" (CLIENT_AUTH), "1.3.6.1.5.5.7.3.1" (SERVER_AUTH)
            if (ku.HasFlag(X509KeyUsageFlags.DigitalSignature) && ku.HasFlag(X509KeyUsageFlags.KeyEncipherment) &&
                eku.Any(oid => oid.Value == "1.3.6.1.5.5.7.3.2") && eku.Any(oid => oid.Value == "1.3.6.1.5.5.7.3.1"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds host.domain from the host name and the machine's DNS domain, appending the domain
        /// only when the host name does not already end with it. Example: host "dc01" and domain
        /// "corp.local" give "dc01.corp.local"; a host name that is already "dc01.corp.local" is
        /// returned unchanged.
        /// </summary>
        internal static string GetFQDN()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();

            domainName = "." + domainName;
            if (!hostName.EndsWith(domainName)) // if hostname doesn't end with domain name
            {
                hostName += domainName;
            }

            return hostName;
        }
    }
}
