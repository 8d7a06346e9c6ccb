using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The cached results of charts (tbl_Cache), each tied to the sources it read (tbl_Cache_Datasource).
    /// </summary>
    public static class QueryCache
    {
        /// <summary>
        /// Forgets every cached result that read the source.
        /// </summary>
        public static void ClearCache(long datasourceId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                Remove(db, db.tbl_Cache_Datasource.Where(m => m.DatasourceId == datasourceId).Select(m => m.CacheId).ToList());
            }
        }

        /// <summary>
        /// Forgets the cached results of the ids, with their ties to sources.
        /// </summary>
        internal static void Remove(DashboardAppDataEntities db, List<int> cacheIds)
        {
            if (cacheIds.Count == 0)
                return;
            db.tbl_Cache_Datasource.RemoveRange(db.tbl_Cache_Datasource.Where(m => cacheIds.Contains(m.CacheId)));
            db.tbl_Cache.RemoveRange(db.tbl_Cache.Where(m => cacheIds.Contains(m.Id)));
            db.SaveChanges();
        }
    }
}
