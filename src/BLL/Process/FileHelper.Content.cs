using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BLL.Process
{
    public static partial class FileHelper
    {
        /// <summary>
        /// The kind of a file by its content: pdf, png, jpg, gif, zip (also xlsx/docx), xml
        /// (text that starts with a tag), txt (other UTF-8 text) or null.
        /// </summary>
        public static string ContentKind(byte[] data)
        {
            bool starts(params byte[] magic) => data.Length >= magic.Length && magic.Select((b, i) => data[i] == b).All(m => m);
            if (starts(0x25, 0x50, 0x44, 0x46)) return "pdf";
            if (starts(0x89, 0x50, 0x4E, 0x47)) return "png";
            if (starts(0xFF, 0xD8, 0xFF)) return "jpg";
            if (starts(0x47, 0x49, 0x46, 0x38)) return "gif";
            if (starts(0x50, 0x4B, 0x03, 0x04)) return "zip";
            if (data.Contains((byte)0))
                return null;
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
            return text.StartsWith("<") ? "xml" : "txt";
        }

        /// <summary>
        /// True when the file's content is of one of the kinds allowed (as ContentKind names them).
        /// </summary>
        public static bool CheckFileExtension(byte[] data, List<string> allowed)
        {
            var kind = ContentKind(data ?? new byte[0]);
            return kind != null && allowed.Contains(kind);
        }
    }
}
