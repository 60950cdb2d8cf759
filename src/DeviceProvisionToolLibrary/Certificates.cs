/*
 * Lets HTTPS calls accept a device's self-signed certificate. After GetCertificatesAutomatically
 * runs, a certificate passes if it has no policy errors, or if its only error is a chain error and
 * its subject equals its issuer.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Makes the devices' own (self-signed) certificates acceptable besides the trusted ones.
    /// </summary>
    public sealed class Certificates
    {
        public static Certificates Instance { get; } = new Certificates();

        private Certificates()
        {
        }

        public void GetCertificatesAutomatically()
        {
            // The flags are compared whole, so a name mismatch fails even on a self-signed
            // certificate.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                sslPolicyErrors == SslPolicyErrors.None ||
                (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && certificate != null && certificate.Subject == certificate.Issuer);
        }
    }
}
