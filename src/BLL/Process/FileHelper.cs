using System;
using System.Linq;
using System.Text.RegularExpressions;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Pictures sent as data URLs and kept in tbl_Files.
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
        /// Stores a picture given as a data URL (data:mime;base64,...) in tbl_Files under the
        /// user's name and the owner type, and saves db so the row has its id.
        /// </summary>
        public static tbl_Files saveFileFromBase64(string data, DashboardAppDataEntities db, string username, int type = 0)
        {
            var match = Regex.Match(data ?? "", @"^data:(.*?);base64,(.*)$", RegexOptions.Singleline);
            checkName(match.Success ? match.Groups[1].Value : null);
            var guid = Guid.NewGuid();
            var file = db.tbl_Files.Add(new tbl_Files
            {
                FileName = guid + "." + match.Groups[1].Value.Split('/').Last(),
                Type = type,
                Data = Convert.FromBase64String(match.Groups[2].Value),
                Username = username,
                DateTime = DateTime.Now,
                GUID = guid
            });
            db.SaveChanges();
            return file;
        }
    }
}
