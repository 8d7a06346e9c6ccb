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
                QueryCache.Remove(db, db.tbl_Cache.Where(m => m.ChartId == chartId).Select(m => m.Id).ToList());
            }
        }
    }
}
