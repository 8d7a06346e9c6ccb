using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Texts made by Obfuscator, read back.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The clear text of an obfuscated token; a token that isn't one is refused.
        /// </summary>
        public static string Decrypt(this string token)
        {
            var clear = Obfuscator.DeObfuscate(token, null);
            if (string.IsNullOrEmpty(token) || clear == token)
                throw new UserErrorException("توکن نامعتبر است");
            return clear;
        }
    }
}
