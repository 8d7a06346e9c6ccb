using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using solmerio.BLL.Process;

namespace Web.api
{
    /// <summary>
    /// A chart's data read straight from what tbl_Charts holds, for the alerts and indicators:
    /// the dimensions (Hierarchies) grouped, the measures (SeriesLevel) aggregated and the
    /// filters (Where members, and column filters given) applied, on the table its data source
    /// is kept in (tbl_DataSources.TableName). The chart data service's own getData takes its
    /// place once the chart engine is in the build.
    /// </summary>
    public partial class ChartDataController : ApiController
    {
        private static readonly string[] Aggregates = { "sum", "count", "avg", "min", "max" };

        /// <summary>
        /// The chart's rows as the chart data service answers: CurrentDimName, matrix (a row's
        /// members), series (labels, and a value per label for each row), seriesLablesCaptions
        /// and FinalWhereList. variableUsername, when given, must be allowed to view the chart.
        /// </summary>
        [NonAction]
        public Task<Dictionary<string, object>> getData(ChartDataModel dataModel, CancellationToken cancellationToken = default(CancellationToken))
        {
            var info = ChartInfo.GetChartInfo(dataModel.chartId);
            if (!string.IsNullOrEmpty(dataModel.variableUsername))
                Permissions.HasPermissionForActionWithException(Permissions.securityObjectType.Chart, info.Id, Permissions.ActionType.View, dataModel.variableUsername, null);

            using (var db = new DashboardAppDataEntities())
            {
                string Table(long id) => TableStore.Full(db.tbl_DataSources.Find(id)?.TableName ?? throw new UserErrorException("منبع داده نمودار پیدا نشد"));
                string Sql(string formula) => Regex.Replace(formula ?? "", @"\[id(\d+)\]", m => Table(long.Parse(m.Groups[1].Value)));

                var dims = info.Hierarchies.Where(h => !string.IsNullOrEmpty(h.formula)).ToList();
                var series = info.SeriesLevel.Where(h => !string.IsNullOrEmpty(h.formula)).ToList();
                if (series.Count == 0 && dims.Count > 0)
                    series.Add(new HierarchyInfo { Name = "count", formula = "count(" + dims[0].formula + ")" });
                var measures = series.Select(s => s.formula.Contains("(") ? Sql(s.formula)
                    : (Aggregates.Contains((s.aggregation ?? "").ToLower()) ? s.aggregation.ToLower() : "sum") + "(" + Sql(s.formula) + ")").ToList();

                var parameters = new List<SqlParameter>();
                var conditions = new List<string>();
                var finalWhere = new List<UsersProperty>();
                void Filter(string formula, string name, List<string> values)
                {
                    var names = values.Select(v =>
                    {
                        var p = new SqlParameter("@w" + parameters.Count, (object)v ?? DBNull.Value);
                        parameters.Add(p);
                        return p.ParameterName;
                    }).ToList();
                    conditions.Add(Sql(formula) + " IN (" + string.Join(", ", names) + ")");
                    finalWhere.Add(new UsersProperty { Key = name, Caption = name, Value = values });
                }
                foreach (var w in (info.Where ?? new List<HierarchyInfo>()).Where(w => !string.IsNullOrEmpty(w.formula) && (w.Members?.Count ?? 0) > 0))
                    Filter(w.formula, w.Name ?? w.formula, w.Members);
                foreach (var f in (dataModel.globalFilters ?? new List<UsersProperty>()).Where(f => Regex.IsMatch(f.Key ?? "", @"^\[id\d+\]\.\[[^\]]+\]$") && (f.Value?.Count ?? 0) > 0))
                    Filter(f.Key, f.Caption ?? f.Key, f.Value);

                var select = dims.Select((d, i) => Sql(d.formula) + " AS [d" + i + "]").Concat(measures.Select((m, i) => m + " AS [s" + i + "]"));
                var sql = "SELECT " + string.Join(", ", select) + " FROM " + Table(info.DataSourceId ?? 0)
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "")
                    + (dims.Count > 0 ? " GROUP BY " + string.Join(", ", dims.Select(d => Sql(d.formula))) + " ORDER BY " + string.Join(", ", dims.Select(d => Sql(d.formula))) : "");
                var rows = EfCoreHelper.RawSqlQueryDic(sql, db, parameters.ToArray());
                if (dataModel.rowCount > 0)
                    rows = rows.Take(dataModel.rowCount).ToList();

                string Text(object v) => v == null ? null : v is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                var labels = series.Select(s => s.Name ?? s.formula).ToList();
                var matrix = rows.Select(r =>
                {
                    var members = dims.Select((d, i) => Text(r["d" + i])).ToList();
                    return new DimensionInfo { captions = members, values = members.ToList() };
                }).ToList();
                var data = rows.Select(r => series.Select((s, i) => Text(r["s" + i])).ToList()).ToList();

                return Task.FromResult(new Dictionary<string, object>
                {
                    { "result", true },
                    { "errorMessage", "" },
                    { "title", info.Title },
                    { "isPivot", 1 },
                    { "CurrentDimName", dims.Select(d => d.Name ?? d.formula).ToList() },
                    { "matrix", matrix },
                    { "series", new Dictionary<string, object> { { "labels", labels }, { "data", data } } },
                    { "seriesLablesCaptions", labels },
                    { "FinalWhereList", finalWhere }
                });
            }
        }
    }
}
