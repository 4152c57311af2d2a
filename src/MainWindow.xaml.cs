/*
 * Builds the window's list of certificate checks and keeps it in step with trial mode. On load,
 * trial mode is read from the application settings and the list is built: an
 * LdapsCertificateVerification item and a domain controller item come first, then CA items whose
 * certificates depend on trial mode (the embedded root, a root or sub from settings, or none in
 * trial). Each item is added to lstVerification and started with VerifyAsync. CA items also report
 * imports through ImportComplete, which re-runs every item. Toggling the trial checkbox sets the
 * flag and rebuilds the whole list.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using ServerDiagnostics.Util;
using ServerDiagnostics.VerificationItems;

namespace ServerDiagnostics
{
    public partial class MainWindow
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Trial mode flag: it decides which CA certificates are checked and is passed to the
        /// issuing CA item, so it must be set before InitVerificationListItems runs.
        /// </summary>
        private bool trial;

        public MainWindow()
        {
            InitializeComponent();

            Version version = Assembly.GetEntryAssembly().GetName().Version;
            VersionText.Text = version.ToString();

            // With three-state off, a click only switches between checked and unchecked, so only
            // the Checked and Unchecked handlers below take part.
            TrialCheckbox.IsThreeState = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Branding.ProductName + " - Server Diagnostics";

            var appSettings = System.Configuration.ConfigurationManager.AppSettings;

            // Only the exact strings "1" and "true" enable trial mode; a missing key (null),
            // "True" or "yes" all give false.
            if (appSettings.Get("trial") == "1" || appSettings.Get("trial") == "true")
            {
                trial = true;
            }
            else
            {
                trial = false;
            }

            // The checkbox is synced with the configured value before the list is built from the
            // flag.
            TrialCheckbox.IsChecked = trial;

            InitVerificationListItems();
        }

        /// <summary>
        /// Decides which CA certificates to check, validates their issuer relationship, and adds
        /// one item per certificate plus an issuing CA item. In trial mode both certificates stay
        /// null, so only the issuing CA item is added, with a null parent. Otherwise the embedded
        /// root is used unless the root-certificate setting replaces it, and a sub certificate is
        /// checked only when sub-certificate is set. A parse or issuer error shows a message and
        /// closes the window before any CA item is added.
        /// </summary>
        private void AddCACertificateVerificationItems()
        {
            string rootCertificateBase64 =
                "MIIFeTCCA2GgAwIBAgIMP4V5gXnuSUC9qg+aMA0GCSqGSIb3DQEBCwUAMEgxITAfBgNVBAMMGEFpcklEIFZJUlRVQUwgUm9vdCBDQSBWMTEWMBQGA1UECgwNY2VydGdhdGUgR21iSDELMAkGA1UEBhMCREUwHhcNMjAxMTA0MDczNTEwWhcNMzUxMTAxMDczNTEwWjBIMSEwHwYDVQQDDBhBaXJJRCBWSVJUVUFMIFJvb3QgQ0EgVjExFjAUBgNVBAoMDWNlcnRnYXRlIEdtYkgxCzAJBgNVBAYTAkRFMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAwJ6d6B2/4ObT8ueCElp/GsCGp4DRWOhUxE7nSlQFSaByEtqt+F8R1sgXhUYRxmIP/ucLqh7Un/NQGHxDjEJmP9ZG8rYdY5JoP06cMkTlccOEoqNIoLOMLxO21eIdaxcLKze/B5MtCI1owRaTOQkjf9ZZo2WKdkptudEn+0OuxXjINMjGOH2o+NtQYDuBG/z2UPJTPtOoHY9bgmNu/qlIAlCMboONi6dkr48OO0dEkh8JWXS8URVamoPJch8WNmGxdu5FkolnPQ8tHfoAvuX/ilb6a2vwhWNPE6jZsFJfrP0xW95TBBx9cxxXHivcwDHQZn0KvdO4VY7msNZ2VgRHKJapaSJyu4dKq5s4GH34U2QjKDhaStB3ivKq/+C2rzHTHrGE+hsjheqtZmkh+4BiDbmTb54D58E3hXFynH4jgHSVqL6n0q3tYYpyUv1wj6ubgyPQDDMGdJGHJfiiVqNL76D/ctVBSEvYrpo9PD0xz2AwmrWRTNcpGcdBEX+ny6YAqUhQsZ5ZvyKFlwtcSEAne5NrYn9DJtigrSVQoyLsW6Un5XWt0RouUohQHOyNhTg0c7mxHFlp8HeZODFCzBZc4GINUYEhnua+vc1JeX63qoYq4mrGq6Qx61aObFr2yz7oYJRU0yhJnmbWlGgCIHJToq5h84eUs3ZlVsa3waO7EKkCAwEAAaNjMGEwDwYDVR0TAQH/BAUwAwEB/zAfBgNVHSMEGDAWgBShMJX7G+0jRmvQd4yk/rb4kD30LTAdBgNVHQ4EFgQUoTCV+xvtI0Zr0HeMpP62+JA99C0wDgYDVR0PAQH/BAQDAgGGMA0GCSqGSIb3DQEBCwUAA4ICAQC4sj1h3yL2v72DlPY/b3+ExScaDPKGdsqzp3oIIGcNxLkRK7B9vpLIX2YjXM+5S04JS3zC6VgjbRw8C4Pw1KLAPTuen5KgyUeJ0H0tvh7rNUYrCljbHCFpRbYN4xxqXP6CR7v2pSVh/FgyyaXYJU7tWD08y2Y7qtZzT14Xd4dh7wcU5BBLtWPxWYnNFwrlMArI98FOJfnEI6WEcvrd4Dw7sYJ/xkyl3+bcQpWEyk8NcizAhDla4d8bEmzHHuSDkPgUvZzLi1fqOLPvpSq/e9V3aW+9W1wqk0LodLKEOIZfMvJuUlbIeuqRahbZRI2BB+CmiyXh7SsPc/GCDmglz2t8OcMO6WaBxeHNeT/ftHNb+Y3qdCwk0ceYiWIf7Kv3FPERyI75/sRHdRtKa3rf9FEZr9TpZNqX5cCDWOyXHTcnT/VLGjzDNNepoV1n6rqD9EdCNVHEPmJ9c8ApM8JHX5Lk4/RO5n8NRpfladjhsPZDfRf1EkZIr1gxRmQwdASwXY31uryxqwR1jZKVkMAhMEf0Pf2lcGpACoc68jJSip2e9ALjTwz8U3cLPqNeI81qVv4DQ4idLDwrT2zHb//ReLIpUcEku1eVpt66glYHOvFRrYAeZMWiv2uvcRwpt4rd0OZYYX5bp1XCk2v9IW1XaF8HeQORoEeUkJXl7wn4bvaqJA==";

            string subCaCertificateBase64 = null;

            X509Certificate2 rootCertificate = null;
            X509Certificate2 subCertificate = null;
            if (trial)
            {
                subCaCertificateBase64 = null;
                rootCertificateBase64 = null;
            }
            else
            {
                var appSettings = System.Configuration.ConfigurationManager.AppSettings;
                if (appSettings.AllKeys.Contains("root-certificate"))
                {
                    LOGGER.Trace("Adding RootCA certificate from config...");
                    // A root from settings replaces the embedded one.
                    rootCertificateBase64 = appSettings.Get("root-certificate");
                    subCaCertificateBase64 = null;
                }

                if (appSettings.AllKeys.Contains("sub-certificate"))
                {
                    LOGGER.Trace("Adding SubCA certificate from config...");
                    subCaCertificateBase64 = appSettings.Get("sub-certificate");
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(rootCertificateBase64))
                {
                    rootCertificate = parseBase64Certificate(rootCertificateBase64);

                    // Compares subject and issuer name strings only; a root whose two names differ
                    // is rejected as not self-signed, and its signature is not examined here.
                    if (rootCertificate.Issuer != rootCertificate.Subject)
                    {
                        MessageBox.Show("root certificate is not self-signed", "Settings-Error");
                        Close();
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(subCaCertificateBase64))
                {
                    subCertificate = parseBase64Certificate(subCaCertificateBase64);

                    // The sub certificate must name the root's subject as its issuer, again by
                    // comparing distinguished name strings.
                    if (subCertificate.Issuer != rootCertificate.Subject)
                    {
                        MessageBox.Show("sub certificate seems not to be issued by root certificate",
                            "Settings-Error");
                        Close();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing or the checks above ends here; no CA item is added
                // and the window closes.
                LOGGER.Error(ex, "cannot parse certificate(s)");
                MessageBox.Show("cannot parse certificates", "Settings-Error");
                Close();
                return;
            }

            // Each certificate item is subscribed to ImportComplete before VerifyAsync starts, so
            // an import done from that item reaches OnImportCompleted.
            if (rootCertificate != null)
            {
                LOGGER.Trace("Adding rootCertificateVerification for '" + rootCertificate.FriendlyName + "'.");
                RootCertificateVerification rootCertificateVerification = new RootCertificateVerification(rootCertificate);
                lstVerification.Items.Add(rootCertificateVerification);
                rootCertificateVerification.ImportComplete += OnImportCompleted;
                rootCertificateVerification.VerifyAsync();
            }

            if (subCertificate != null)
            {
                LOGGER.Trace("Adding subCertificateVerification for '" + subCertificate.FriendlyName + "'.");
                SubCertificateVerification subCertificateVerification =
                    new SubCertificateVerification(subCertificate);
                lstVerification.Items.Add(subCertificateVerification);
                subCertificateVerification.ImportComplete += OnImportCompleted;
                subCertificateVerification.VerifyAsync();
            }

            IssuingCACertificateVerification issuingCaCertificateVerification =
                new IssuingCACertificateVerification(trial, subCertificate ?? rootCertificate);
            lstVerification.Items.Add(issuingCaCertificateVerification);
            issuingCaCertificateVerification.ImportComplete += OnImportCompleted;
            issuingCaCertificateVerification.VerifyAsync();
        }

        /// <summary>
        /// Re-runs every item in the list, not just the one that raised the event, so checks that
        /// read the same stores pick up the new certificate.
        /// </summary>
        private void OnImportCompleted()
        {
            foreach (VerificationTemplate item in lstVerification.Items)
            {
                item.VerifyAsync();
            }
        }

        /// <summary>
        /// Normalises base64 before decoding: all whitespace, such as line breaks, is removed and
        /// missing padding is restored. Example: 1,478 characters leave remainder 2, so "==" is
        /// added to reach 1,480; remainder 3 gets one "=". A remainder of 1 cannot be valid base64
        /// and is left for Convert.FromBase64String to reject, which the caller's catch turns into
        /// a settings error.
        /// </summary>
        private X509Certificate2 parseBase64Certificate(string base64)
        {
            base64 = Regex.Replace(base64, @"\s+", "");
            if (base64.Length % 4 == 2)
            {
                base64 += "==";
            }

            if (base64.Length % 4 == 3)
            {
                base64 += "=";
            }

            return new X509Certificate2(Convert.FromBase64String(base64));
        }

        private void Impressum_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The link target is the clicked element's ToolTip, which must be a string; the cast
            // throws for any other tooltip content.
            Process.Start(new ProcessStartInfo((string)((FrameworkElement)sender).ToolTip));
        }

        /// <summary>
        /// Rebuilds the list from scratch. Clearing first lets this run on load and on each
        /// checkbox toggle without leaving items from the previous mode. The two non-CA items are
        /// added and started before the CA items, which fixes their order in the list.
        /// </summary>
        private void InitVerificationListItems()
        {
            // remove all verification items
            lstVerification.Items.Clear();

            LdapsCertificateVerification ldapsCertificateVerification = new LdapsCertificateVerification();
            lstVerification.Items.Add(ldapsCertificateVerification);
            ldapsCertificateVerification.VerifyAsync();

            DomainControllerCertificateVerification domainControllerCertificateVerification =
                new DomainControllerCertificateVerification();
            lstVerification.Items.Add(domainControllerCertificateVerification);
            domainControllerCertificateVerification.VerifyAsync();

            AddCACertificateVerificationItems();
        }

        private void TrialCheckbox_OnChecked(object sender, RoutedEventArgs e)
        {
            // The flag must be set before the rebuild, since AddCACertificateVerificationItems
            // reads it.
            trial = true;
            InitVerificationListItems();
        }

        private void TrialCheckbox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            // Same order as the checked handler: update the flag, then rebuild.
            trial = false;
            InitVerificationListItems();
        }
    }
}
