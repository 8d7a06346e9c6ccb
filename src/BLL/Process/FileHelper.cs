using System;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Files kept in the database (tbl_Files).
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Saves a file sent as base64 (a data URL, "data:mime;base64,...", or bare base64) and
        /// returns its row; its type is the file's mime type.
        /// </summary>
        public static tbl_Files saveFileFromBase64(string base64, DashboardAppDataEntities db, string username, int type = 0)
        {
            string mime = null;
            var data = base64;
            var comma = base64.IndexOf(',');
            if (base64.StartsWith("data:") && comma > 0)
            {
                mime = base64.Substring(5, comma - 5).Replace(";base64", "");
                data = base64.Substring(comma + 1);
            }
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                throw new UserErrorException("فایل ارسال شده معتبر نیست");
            }
            var file = new tbl_Files { FileName = mime, Type = type, Data = bytes, Username = username, DateTime = DateTime.Now, GUID = Guid.NewGuid() };
            db.tbl_Files.Add(file);
            db.SaveChanges();
            return file;
        }
    }
}
