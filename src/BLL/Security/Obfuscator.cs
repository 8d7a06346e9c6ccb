using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BLL.Log;

namespace BLL.Security
{
    /// <summary>
    /// Hides stored secrets (e.g. the mail password) from plain reading: AES with the program's
    /// own key and a random IV, as Base64. Anyone holding the program can reverse it.
    /// </summary>
    public static class Obfuscator
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("BLL.Security.Obfuscator"));

        /// <summary>
        /// Base64 of IV + ciphertext of the text; null stays null.
        /// </summary>
        public static string Obfuscate(string text, LogManager.RouteInfo routeInfo)
        {
            if (text == null)
                return null;
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = Encoding.UTF8.GetBytes(text);
                        cs.Write(bytes, 0, bytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// The text Obfuscate hid; a value it didn't make is logged and throws.
        /// </summary>
        public static string DeObfuscate(string text, LogManager.RouteInfo routeInfo)
        {
            if (text == null)
                return null;
            try
            {
                var data = Convert.FromBase64String(text);
                using (var aes = Aes.Create())
                {
                    aes.Key = Key;
                    var iv = new byte[aes.BlockSize / 8];
                    Array.Copy(data, iv, iv.Length);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                LogManager.Instance.Log(routeInfo, "Obfuscator", "DeObfuscate", "Failed", null, ex.Message);
                throw;
            }
        }
    }
}
