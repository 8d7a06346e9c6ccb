using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The program's one settings row (tbl_Settings).
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The settings row, tracked by db; a new database gets a row with no settings set on first use.
        /// </summary>
        public static tbl_Settings GetSettings(DashboardAppDataEntities db)
        {
            var settings = db.tbl_Settings.FirstOrDefault();
            if (settings == null)
            {
                settings = db.tbl_Settings.Add(new tbl_Settings { JsonProps = "{}" });
                db.SaveChanges();
            }
            return settings;
        }
    }
}
