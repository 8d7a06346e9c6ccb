/*
 * Keeps the active relations between sources as an undirected graph, and answers two questions:
 * which sources a source can reach, and which joins connect a set of sources. GetInstance builds
 * one shared graph on first use. CalculateRules rebuilds it and must be called after relations
 * change, because GetRelatedDatasourceNew reads only this cache. GetPath ignores the cache and
 * reads the relations anew on each call.
 */
using System;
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
        /// <summary>
        /// The shared graph, built by the first GetInstance call and reused afterwards.
        /// </summary>
        private static DatasourceColumnsInterRelation instance;
        /// <summary>
        /// Adjacency lists: each source id maps to the distinct ids on the other side of its active
        /// relations, in both directions.
        /// </summary>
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
            // A context is created, and disposed by the using block, only when none is passed; a
            // passed context stays open for the caller.
            using (var own = context == null ? new DashboardAppDataEntities() : null)
            {
                var db = context ?? own;
                var pairs = db.tbl_DatasourceInterRelation.Where(m => m.IsActive).Select(m => new { m.LeftDatasourceId, m.RightDatasourceId }).ToList();
                // Each relation is added as two directed pairs, so a relation 1–2 gives 1→[2] and
                // 2→[1]. The dictionary is replaced whole, not merged.
                links = pairs.SelectMany(p => new[] { new { a = p.LeftDatasourceId, b = p.RightDatasourceId }, new { a = p.RightDatasourceId, b = p.LeftDatasourceId } })
                    .GroupBy(p => p.a).ToDictionary(g => g.Key, g => g.Select(p => p.b).Distinct().ToList());
            }
        }

        /// <summary>
        /// The source and every source reached from it through relations.
        /// </summary>
        public List<int> GetRelatedDatasourceNew(int id)
        {
            // Breadth-first search; an id with no relations returns just itself.
            var seen = new HashSet<int> { id };
            var queue = new Queue<int>(new[] { id });
            while (queue.Count > 0)
                foreach (var next in links.TryGetValue(queue.Dequeue(), out var n) ? n : new List<int>())
                    if (seen.Add(next))
                        queue.Enqueue(next);
            return seen.ToList();
        }

        /// <summary>
        /// A join of one source to the sources before it: its conditions on their columns.
        /// </summary>
        public class PathStep
        {
            /// <summary>
            /// Left is the source already reached and Right is the one this step adds.
            /// </summary>
            public int Left { get; set; }
            public int Right { get; set; }
            public string JoinType { get; set; }
            public List<JoinCondition> Conditions { get; set; } = new List<JoinCondition>();
        }

        /// <summary>
        /// Formulas are written as [idN].[column].
        /// </summary>
        public class JoinCondition
        {
            public string LeftFormula { get; set; }
            public string operand { get; set; }
            public string RightFormula { get; set; }
        }

        /// <summary>
        /// The joins that reach every one of the sources from the first along active relations
        /// (not through the excluded ones); empty when they are fewer than two or one is not reached.
        /// </summary>
        public List<PathStep> GetPath(List<int> ids, List<int> exclude = null, DashboardAppDataEntities db = null)
        {
            var steps = new List<PathStep>();
            // Duplicates are removed first, and the first id becomes the root that every join
            // grows from.
            ids = ids?.Distinct().ToList() ?? new List<int>();
            if (ids.Count < 2)
                return steps;
            var own = db == null;
            db = db ?? new DashboardAppDataEntities();
            try
            {
                var relations = db.tbl_DatasourceInterRelation.Where(m => m.IsActive).ToList();
                // Maps each reached source to the source it was reached from; the root points to
                // itself.
                var parent = new Dictionary<int, int> { { ids[0], ids[0] } };
                var queue = new Queue<int>(new[] { ids[0] });
                while (queue.Count > 0)
                {
                    var at = queue.Dequeue();
                    foreach (var r in relations.Where(m => m.LeftDatasourceId == at || m.RightDatasourceId == at))
                    {
                        var next = r.LeftDatasourceId == at ? r.RightDatasourceId : r.LeftDatasourceId;
                        // Excluded sources are never entered, so paths route around them; an
                        // excluded id that is also requested makes the result empty.
                        if (parent.ContainsKey(next) || (exclude?.Contains(next) ?? false))
                            continue;
                        parent[next] = at;
                        queue.Enqueue(next);
                    }
                }
                // If any requested source was not reached, no partial path is returned.
                if (ids.Any(m => !parent.ContainsKey(m)))
                    return steps;
                var edges = new List<Tuple<int, int>>();
                foreach (var target in ids.Skip(1))
                {
                    var chain = new List<Tuple<int, int>>();
                    // Walks from each target back to the root, inserting every edge at the front
                    // so the chain runs root first. For ids [1, 3] with relations 1–2 and 2–3,
                    // parent is {1:1, 2:1, 3:2}, which gives (1,2) then (2,3).
                    for (var n = target; n != ids[0]; n = parent[n])
                        chain.Insert(0, Tuple.Create(parent[n], n));
                    // Edges shared by several targets are added once, since Tuple compares by
                    // value.
                    edges.AddRange(chain.Where(e => !edges.Contains(e)));
                }
                foreach (var e in edges)
                {
                    // Every active relation between the pair, in either direction, becomes one
                    // condition of the same join.
                    var rows = relations.Where(m => (m.LeftDatasourceId == e.Item1 && m.RightDatasourceId == e.Item2) || (m.LeftDatasourceId == e.Item2 && m.RightDatasourceId == e.Item1)).ToList();
                    // The join type is the first relation's, or INNER JOIN when empty; each
                    // condition's operand defaults to =.
                    steps.Add(new PathStep
                    {
                        Left = e.Item1,
                        Right = e.Item2,
                        JoinType = string.IsNullOrEmpty(rows.First().JoinType) ? "INNER JOIN" : rows.First().JoinType,
                        Conditions = rows.Select(m => new JoinCondition
                        {
                            LeftFormula = "[id" + m.LeftDatasourceId + "].[" + m.LeftColumnName + "]",
                            operand = string.IsNullOrEmpty(m.Operand) ? "=" : m.Operand,
                            RightFormula = "[id" + m.RightDatasourceId + "].[" + m.RightColumnName + "]"
                        }).ToList()
                    });
                }
                return steps;
            }
            finally
            {
                // The context is disposed only when this method created it.
                if (own)
                    db.Dispose();
            }
        }
    }
}
