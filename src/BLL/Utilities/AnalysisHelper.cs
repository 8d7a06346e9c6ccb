using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using EDMs;

namespace BLL.Utilities
{
    /// <summary>
    /// The members of a level of a chart's source: the distinct values of its formula over the
    /// rows the filters leave, with how many rows hold each.
    /// </summary>
    public class AnalysisHelper
    {
        private readonly long dataSourceId;
        private readonly string username;
        private readonly LogManager.RouteInfo routeInfo;

        public AnalysisHelper(long dataSourceId, string username, LogManager.RouteInfo routeInfo)
        {
            this.dataSourceId = dataSourceId;
            this.username = username;
            this.routeInfo = routeInfo;
        }

        public static class DataObjects
        {
            /// <summary>
            /// A member of a level: its value (UNIQUE_NAME), caption, rows holding it (Count);
            /// nodes holds LEVEL_IS_OFFICIAL and the other properties of the member.
            /// </summary>
            public class Member
            {
                public string UNIQUE_NAME { get; set; }
                public string CAPTION { get; set; }
                public string OLD_FORMULA { get; set; }
                public int TreeLevel { get; set; }
                public int LevelNum { get; set; }
                public int Count { get; set; }
                public string nodeAlign { get; set; }
                public dynamic nodes { get; set; }
            }
        }

        /// <summary>
        /// At most count members of the expression, those containing query (when given), sorted
        /// by sortBy in order, on the rows the conditions (additionalWhere, with their parameters
        /// in expParam) leave.
        /// </summary>
        public List<DataObjects.Member> GetMember(string cubeName, string expression, int count, string query, string sortBy, string order,
            List<string> additionalWhere, List<string[]> expParam)
        {
            var sources = TableFromPivot.GetDatasourceInFormulaInt(expression).Item2;
            if (sources.Count == 0)
                sources.Add((int)dataSourceId);
            var where = (additionalWhere ?? new List<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            var parameters = (expParam ?? new List<string[]>()).ToList();
            if (!string.IsNullOrEmpty(query))
            {
                parameters.Add(new[] { "@memberQuery", "%" + query + "%" });
                where.Add(expression + " LIKE @memberQuery");
            }
            var desc = string.Equals(order, "desc", System.StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC";
            using (var db = new DashboardAppDataEntities())
            {
                var sql = "SELECT TOP (" + count + ") " + expression + " AS [member], COUNT(*) AS [rows] FROM " + TableFromPivot.FromClause(sources, db)
                    + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                    + " GROUP BY " + expression + (sortBy == expression ? "" : ", " + sortBy)
                    + " ORDER BY " + sortBy + desc;
                return TableFromPivot.Run(sql, parameters).Item2.Select(r =>
                {
                    dynamic nodes = new ExpandoObject();
                    nodes.LEVEL_IS_OFFICIAL = true;
                    return new DataObjects.Member
                    {
                        UNIQUE_NAME = r[0],
                        CAPTION = r[0],
                        OLD_FORMULA = expression,
                        LevelNum = 0,
                        TreeLevel = 0,
                        Count = int.Parse(r[1]),
                        nodeAlign = "right",
                        nodes = nodes
                    };
                }).ToList();
            }
        }
    }
}
