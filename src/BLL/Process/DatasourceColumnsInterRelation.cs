using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The relations between data sources (tbl_DatasourceInterRelation, left and right columns
    /// of two data sources).
    /// </summary>
    public class DatasourceColumnsInterRelation
    {
        public static DatasourceColumnsInterRelation GetInstance(DashboardAppDataEntities db = null)
        {
            return new DatasourceColumnsInterRelation();
        }

        /// <summary>
        /// The data source and those joined to it by active relations, directly or through
        /// others; empty for no data source.
        /// </summary>
        public List<int> GetRelatedDatasourceNew(int datasourceId)
        {
            if (datasourceId <= 0)
                return new List<int>();
            using (var db = new DashboardAppDataEntities())
            {
                var pairs = db.tbl_DatasourceInterRelation.Where(m => m.IsActive)
                    .Select(m => new { m.LeftDatasourceId, m.RightDatasourceId }).ToList();
                var found = new List<int> { datasourceId };
                for (var i = 0; i < found.Count; i++)
                {
                    var id = found[i];
                    foreach (var p in pairs)
                    {
                        var other = p.LeftDatasourceId == id ? p.RightDatasourceId : p.RightDatasourceId == id ? p.LeftDatasourceId : 0;
                        if (other > 0 && !found.Contains(other))
                            found.Add(other);
                    }
                }
                return found;
            }
        }
    }
}
