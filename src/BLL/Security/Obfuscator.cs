using System;
using System.Linq;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using BLL.Log;

namespace BLL.Security
{
    /// <summary>
    /// Keeps stored secrets (data sources' passwords) unreadable: AES with a key made from
    /// appSettings "ObfuscatorKey".
    /// </summary>
    public static class Obfuscator
    {
        private static byte[] Key()
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["ObfuscatorKey"] ?? ""));
        }

        /// <summary>
        /// Base64 of a random IV followed by the encrypted text; null stays null.
        /// </summary>
        public static string Obfuscate(string text, LogManager.RouteInfo routeInfo)
        {
            return text == null ? null : Convert.ToBase64String(Obfuscate(Encoding.UTF8.GetBytes(text), routeInfo));
        }

        /// <summary>
        /// The clear text of Obfuscate's result; a text that isn't one is logged and given back as
        /// it is.
        /// </summary>
        public static string DeObfuscate(string text, LogManager.RouteInfo routeInfo)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            try
            {
                var data = Convert.FromBase64String(text);
                var iv = new byte[16];
                Array.Copy(data, iv, 16);
                return Encoding.UTF8.GetString(Decrypt(data, iv));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                LogManager.Instance.Log(routeInfo, "Obfuscator", "DeObfuscate", "Failed", null, e.Message);
                return text;
            }
        }

        /// <summary>
        /// Bytes obfuscated as text is: a random IV followed by the encrypted bytes.
        /// </summary>
        public static byte[] Obfuscate(byte[] data, LogManager.RouteInfo routeInfo)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                    return aes.IV.Concat(enc.TransformFinalBlock(data, 0, data.Length)).ToArray();
            }
        }

        /// <summary>
        /// The bytes Obfuscate was given; bytes that aren't its result are refused.
        /// </summary>
        public static byte[] DeObfuscate(byte[] data, LogManager.RouteInfo routeInfo)
        {
            try
            {
                return Decrypt(data, data.Take(16).ToArray());
            }
            catch (Exception e) when (e is CryptographicException || e is ArgumentException)
            {
                LogManager.Instance.Log(routeInfo, "Obfuscator", "DeObfuscate", "Failed", null, e.Message);
                throw new Process.UserErrorException("فایل معتبر نیست");
            }
        }

        /// <summary>
        /// The clear bytes of data, its IV (iv) followed by the encrypted bytes.
        /// </summary>
        private static byte[] Decrypt(byte[] data, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }
    }
}
