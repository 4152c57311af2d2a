/*
 * Connects to the domain controller's FQDN on the LDAPS port and runs a TLS handshake. It maps the
 * outcome onto the item's status: Pending while running, Ok when the handshake succeeds, and Error
 * with a message otherwise. Certificate failures and connection failures are reported with
 * different texts.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ServerDiagnostics.VerificationItems
{
    /// <summary>
    ///     This class checks if the domain controller answers LDAPS with a valid certificate.
    /// </summary>
    internal class LdapsCertificateVerification : VerificationTemplate
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        private const int LdapsPort = 636;

        public LdapsCertificateVerification()
        {
            txtTitle.Text = "LDAPS certificate";
            txtTitle.ToolTip = "Check if this domain controller answers LDAPS with a valid certificate.";
        }

        public override async void VerifyAsync()
        {
            LOGGER.Trace("begin check for LDAPS certificate");
            await SetStatusAsync(Status.Pending);

            string fqdn = DomainControllerCertificateVerification.GetFQDN();
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    await client.ConnectAsync(fqdn, LdapsPort);
                    using (SslStream sslStream = new SslStream(client.GetStream()))
                    {
                        // validates the certificate's chain and its name against the FQDN
                        await sslStream.AuthenticateAsClientAsync(fqdn);
                    }
                }
            }
            catch (AuthenticationException ex)
            {
                // A rejected certificate surfaces as an AuthenticationException, and this catch
                // stays ahead of the general one so handshake failures get their own message.
                LOGGER.Error(ex, "LDAPS certificate of " + fqdn + " is not valid");
                await SetError("LDAPS certificate is not valid: " + ex.Message);
                // Returning keeps the Ok status below from replacing the error.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure ends here, such as name resolution or a refused connection
                // during ConnectAsync.
                LOGGER.Error(ex, "Cannot connect to " + fqdn + " via LDAPS");
                await SetError("Cannot connect to " + fqdn + ":" + LdapsPort + " via LDAPS: " + ex.Message);
                return;
            }

            await SetStatusAsync(Status.Ok);
        }
    }
}
