using System.Security.Cryptography;

namespace BLL.Process
{
    public static class CryptoProvider
    {
        /// <summary>
        /// Checks an RSA (PKCS#1 v1.5) signature of a SHA-256 digest against a public key.
        /// </summary>
        public static bool verify(byte[] hash, RSAParameters publicKey, byte[] signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(publicKey);
                return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }
    }
}
