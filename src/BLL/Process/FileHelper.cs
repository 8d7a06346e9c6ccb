using System;
using System.Linq;
using System.Text.RegularExpressions;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Files (pictures) sent as base64 and kept in tbl_Files.
    /// </summary>
    public static partial class FileHelper
    {
        private static readonly string[] ImageTypes = { "image/png", "image/jpeg", "image/jpg", "image/gif", "image/bmp", "image/x-icon" };

        /// <summary>
        /// Throws unless the MIME type is one of the pictures the program shows.
        /// </summary>
        public static void checkName(string mime)
        {
            if (!ImageTypes.Contains((mime ?? "").Trim().ToLowerInvariant()))
                throw new UserErrorException("نوع فایل مجاز نیست؛ فقط تصویر (png، jpg، gif، bmp، ico) پذیرفته می‌شود");
        }

        /// <summary>
        /// Stores a file given as base64, bare or as a data URL of a picture
        /// (data:mime;base64,...), in tbl_Files under the user's name and the owner type, and
        /// saves db so the row has its id.
        /// </summary>
        public static tbl_Files saveFileFromBase64(string data, DashboardAppDataEntities db, string username, int type = 0)
        {
            var match = Regex.Match(data ?? "", @"^data:(.*?);base64,(.*)$", RegexOptions.Singleline);
            if (match.Success)
                checkName(match.Groups[1].Value);
            byte[] bytes;
            try { bytes = Convert.FromBase64String(match.Success ? match.Groups[2].Value : data ?? ""); }
            catch (FormatException) { throw new UserErrorException("فایل ارسال شده معتبر نیست"); }
            var guid = Guid.NewGuid();
            var file = db.tbl_Files.Add(new tbl_Files
            {
                FileName = guid + (match.Success ? "." + match.Groups[1].Value.Split('/').Last() : ""),
                Type = type,
                Data = bytes,
                Username = username,
                DateTime = DateTime.Now,
                GUID = guid
            });
            db.SaveChanges();
            return file;
        }
    }
}
