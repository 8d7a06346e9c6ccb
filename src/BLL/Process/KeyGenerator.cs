using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace BLL.Process
{
    public static class KeyGenerator
    {
        /// <summary>
        /// Reads a key written as serialized RSAParameters XML.
        /// </summary>
        public static RSAParameters GetKeyFromString(string key)
        {
            using (var reader = new StringReader(key))
                return (RSAParameters)new XmlSerializer(typeof(RSAParameters)).Deserialize(reader);
        }
    }
}
