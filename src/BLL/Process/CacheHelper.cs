using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The cached results of one chart (tbl_Cache rows of the chart).
    /// </summary>
    public static class CacheHelper
    {
        /// <summary>
        /// Forgets every cached result of the chart (it has changed).
        /// </summary>
        public static void ClearCacheByChartId(int chartId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var cacheIds = db.tbl_Cache.Where(m => m.ChartId == chartId).Select(m => m.Id).ToList();
                if (cacheIds.Count == 0)
                    return;
                db.tbl_Cache_Datasource.RemoveRange(db.tbl_Cache_Datasource.Where(m => cacheIds.Contains(m.CacheId)));
                db.tbl_Cache.RemoveRange(db.tbl_Cache.Where(m => cacheIds.Contains(m.Id)));
                db.SaveChanges();
            }
        }
    }
}
