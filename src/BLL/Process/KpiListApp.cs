using System.Linq;
using BLL.Log;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// What the mobile app reads to know when to refresh its lists.
    /// </summary>
    public static class KpiListApp
    {
        /// <summary>
        /// Raises the app data version (tbl_Version, a counter starting at 1) so the mobile app
        /// reloads, and logs it.
        /// </summary>
        public static void UpdateAppVersion(LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var row = db.tbl_Version.FirstOrDefault() ?? db.tbl_Version.Add(new tbl_Version());
                row.version = (int.TryParse(row.version, out var version) ? version + 1 : 1).ToString();
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "Settings", "UpdateApp", "Ok", null, row.version);
            }
        }
    }
}
