using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLL.Dashboard;
using BLL.Forms;
using BLL.Log;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// A chart's levels read as a flat table of its data source's rows (the table named
    /// [id{data source id}] in the formulas): one row per row of the source, or, unless the
    /// chart's aggregation is "-1", each distinct row once.
    /// </summary>
    public class TableFromFlat
    {
        private readonly ChartInfo chartInfo;
        private readonly CancellationToken cancellationToken;

        /// <summary>
        /// The table of a chart (isChart) or of another reader of its rows: both read the same.
        /// </summary>
        public TableFromFlat(ChartInfo chartInfo, CancellationToken cancellationToken, bool isChart)
        {
            this.chartInfo = chartInfo;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// The rows (JSON: columns, the levels' names; nonPivotMatrix, the rows' values as text)
        /// for a user who may view the data source, filtered by the chart's Where, by the
        /// variables (Key a formula, Value the values it must have), by the drill-down steps
        /// (key a formula, value its value), by the page's filters on levels of the chart
        /// (otherFilters, userControlFilter) and by where (SQL).
        /// </summary>
        public Task<string> getData(string username, TableInfo tableInfo, List<Filter> otherFilters, Stack<KeyValue> drill, List<UsersProperty> variables,
            List<UserControlFilter> userControlFilter, LogManager.RouteInfo routeInfo, string where)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Permissions.HasPermissionForActionWithException((int)ObjectType.DataSource, (long)chartInfo.DataSourceId, (int)Permissions.PermissionType.View, username, routeInfo);
            using (var db = new DashboardAppDataEntities())
            {
                var ds = db.tbl_DataSources.Find((long)chartInfo.DataSourceId) ?? throw new UserErrorException("منبع داده یافت نشد");
                var levels = chartInfo.Hierarchies ?? new List<HierarchyInfo>();
                if (levels.Count == 0)
                    throw new UserErrorException("نمودار سطحی ندارد");
                var param = new List<SqlParameter>();
                var conditions = new List<string>();
                void In(string formula, IEnumerable<string> values)
                {
                    var names = (values ?? new List<string>()).Select(v =>
                    {
                        var p = "@f" + param.Count;
                        param.Add(new SqlParameter(p, v ?? ""));
                        return p;
                    }).ToList();
                    conditions.Add(names.Count == 0 ? "1 = 0" : formula + " IN (" + string.Join(", ", names) + ")");
                }
                foreach (var w in chartInfo.Where ?? new List<HierarchyInfo>())
                    In(w.formula, w.Members);
                foreach (var v in variables ?? new List<UsersProperty>())
                    In(v.Key, v.Value);
                foreach (var d in drill ?? new Stack<KeyValue>())
                    In(d.key, new[] { d.value });
                var all = levels.Concat(chartInfo.Where ?? new List<HierarchyInfo>()).ToList();
                foreach (var f in (otherFilters ?? new List<Filter>()).Select(m => new { m.dimensionName, m.values, m.datasourceId })
                    .Concat((userControlFilter ?? new List<UserControlFilter>()).Select(m => new { m.dimensionName, m.values, m.datasourceId })))
                {
                    var level = all.FirstOrDefault(h => h.Name == f.dimensionName);
                    if (level != null && (f.datasourceId == 0 || f.datasourceId == chartInfo.DataSourceId) && f.values?.Count > 0)
                        In(level.formula, f.values);
                }
                if (!string.IsNullOrWhiteSpace(where))
                    conditions.Add("(" + where + ")");
                var flat = JObject.Parse(string.IsNullOrEmpty(chartInfo.Detail) ? "{}" : chartInfo.Detail).SelectToken("chartProp.info.aggregation")?.ToString() == "-1";
                var sql = "SELECT " + (flat ? "" : "DISTINCT ") + string.Join(", ", levels.Select((h, i) => h.formula + " AS [c" + i + "]"))
                    + " FROM " + Tables.Q(ds.TableName) + " AS [id" + ds.Id + "]"
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "")
                    + " ORDER BY " + string.Join(", ", levels.Select((h, i) => "[c" + i + "]"));
                if (tableInfo?.pageSize > 0)
                    sql += " OFFSET " + (tableInfo.pageIndex * tableInfo.pageSize) + " ROWS FETCH NEXT " + tableInfo.pageSize + " ROWS ONLY";
                var rows = Tables.Read(db, sql, param).Select(r => r.Select(Tables.Text).ToList()).ToList();
                return Task.FromResult(JsonConvert.SerializeObject(new
                {
                    columns = levels.Select(h => h.Name ?? h.UniqueName ?? h.formula).ToList(),
                    nonPivotMatrix = rows
                }));
            }
        }
    }
}
