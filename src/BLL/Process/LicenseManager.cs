using System;
using System.Security.Cryptography;
using System.Text;

namespace BLL.Process
{
    /// <summary>
    /// What a licence request is made of: this machine's description, encrypted with a fresh key.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Base64 of the machine name, OS and processor count, AES-encrypted with a new key and
        /// IV, which are handed back for decoding the licence that answers it.
        /// </summary>
        public static string GetSystemInfo(out byte[] key, out byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                key = aes.Key;
                iv = aes.IV;
                var info = Encoding.UTF8.GetBytes(string.Join("|", Environment.MachineName, Environment.OSVersion, Environment.ProcessorCount));
                using (var encryptor = aes.CreateEncryptor())
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(info, 0, info.Length));
            }
        }
    }
}
