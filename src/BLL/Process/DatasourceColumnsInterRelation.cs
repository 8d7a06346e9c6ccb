using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The relations between sources (tbl_DatasourceInterRelation) as a graph: which sources a
    /// source reaches through active relations.
    /// </summary>
    public class DatasourceColumnsInterRelation
    {
        private static DatasourceColumnsInterRelation instance;
        private Dictionary<int, List<int>> links = new Dictionary<int, List<int>>();

        public static DatasourceColumnsInterRelation GetInstance(DashboardAppDataEntities db = null)
        {
            if (instance == null)
            {
                var i = new DatasourceColumnsInterRelation();
                i.CalculateRules();
                instance = i;
            }
            return instance;
        }

        /// <summary>
        /// Reads the active relations again (through the given context, else a new one).
        /// </summary>
        public void CalculateRules(DashboardAppDataEntities context = null)
        {
            using (var own = context == null ? new DashboardAppDataEntities() : null)
            {
                var db = context ?? own;
                var pairs = db.tbl_DatasourceInterRelation.Where(m => m.IsActive).Select(m => new { m.LeftDatasourceId, m.RightDatasourceId }).ToList();
                links = pairs.SelectMany(p => new[] { new { a = p.LeftDatasourceId, b = p.RightDatasourceId }, new { a = p.RightDatasourceId, b = p.LeftDatasourceId } })
                    .GroupBy(p => p.a).ToDictionary(g => g.Key, g => g.Select(p => p.b).Distinct().ToList());
            }
        }

        /// <summary>
        /// The source and every source reached from it through relations.
        /// </summary>
        public List<int> GetRelatedDatasourceNew(int id)
        {
            var seen = new HashSet<int> { id };
            var queue = new Queue<int>(new[] { id });
            while (queue.Count > 0)
                foreach (var next in links.TryGetValue(queue.Dequeue(), out var n) ? n : new List<int>())
                    if (seen.Add(next))
                        queue.Enqueue(next);
            return seen.ToList();
        }
    }
}
