using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BLL.Log;
using BLL.Process;

namespace BLL.Security
{
    /// <summary>
    /// Checks of the certificates that outside servers (SMS gateway, directory) present.
    /// </summary>
    public static class CertificateTools
    {
        /// <summary>
        /// Hex SHA-256 of the certificate, the form in which an administrator approves one.
        /// </summary>
        public static string computeHash(X509Certificate2 cert)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "");
        }

        /// <summary>
        /// Keeps the presented certificate in cert; it passes when its chain is trusted and it
        /// names the host, or when its hash is the approved one (approvedHash, else the
        /// setting's). The result is logged under subject.
        /// </summary>
        public static bool Validate(X509Certificate certificate, ref X509Certificate2 cert, string host, string approvedHash,
            LogManager.RouteInfo routeInfo, string subject, GeneralSetting.SmsInfo setting)
        {
            if (certificate == null)
                return false;
            cert = new X509Certificate2(certificate);
            var hash = computeHash(cert);
            var approved = string.IsNullOrEmpty(approvedHash) ? setting?.approvedHash : approvedHash;
            bool valid;
            using (var chain = new X509Chain())
                valid = chain.Build(cert) && cert.GetNameInfo(X509NameType.DnsName, false)?.Equals(host, StringComparison.OrdinalIgnoreCase) == true;
            valid = valid || (!string.IsNullOrEmpty(approved) && approved.Equals(hash, StringComparison.OrdinalIgnoreCase));
            LogManager.Instance.Log(routeInfo, subject, "ValidateCertificate", valid ? "Ok" : "Failed", host, hash);
            return valid;
        }
    }
}
