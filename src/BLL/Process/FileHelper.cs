using System;
using EDMs;

namespace BLL.Process
{
    public static class FileHelper
    {
        /// <summary>
        /// Keeps a file sent as base64 (optionally as a data: URL) in tbl_Files.
        /// </summary>
        public static tbl_Files saveFileFromBase64(string data, DashboardAppDataEntities db, string username, int type)
        {
            if (string.IsNullOrEmpty(data))
                throw new UserErrorException("فایلی فرستاده نشده است");
            var comma = data.StartsWith("data:") ? data.IndexOf(',') : -1;
            byte[] bytes;
            try { bytes = Convert.FromBase64String(comma >= 0 ? data.Substring(comma + 1) : data); }
            catch (FormatException) { throw new UserErrorException("فایل فرستاده شده base64 نیست"); }
            var file = new tbl_Files { Data = bytes, Type = type, Username = username, DateTime = DateTime.Now, GUID = Guid.NewGuid(), FileName = Guid.NewGuid().ToString("N") };
            db.tbl_Files.Add(file);
            db.SaveChanges();
            return file;
        }
    }
}
