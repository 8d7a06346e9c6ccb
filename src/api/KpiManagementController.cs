/*
 * Exposes Web API endpoints that manage KPI projects, areas and KPI trees in the dashboard
 * database, and push chart results into the kpi_Values table. Each action opens its own
 * DashboardAppDataEntities context and disposes it before returning, so no state is shared between
 * calls. Write actions first run the KPI_Management functional permission check. Areas builds a
 * parent/child KPI tree and fills leaf values. processChartDataImpl runs a chart, maps its columns
 * to dimension columns, and replaces one kpi_Values row per chart row.
 */
using BLL.KPI;
using BLL.KPI.KpiModels;
using BLL.Log;
using BLL.Process;
using BLL.Process.Alert;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Http;

namespace Web.api
{
    public class KpiManagementController : ApiController
    {
        /// <summary>
        /// Returns every project as an id/name pair wrapped in a result object.
        /// </summary>
        [HttpGet]
        public object projects()
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
                return new { result = db.kpi_Projects.Select(m => new { id = m.Id, name = m.Name }).ToList() };
        }

        [HttpPost]
        public object AddProject(AreaModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // An id of 0 means create: a new entity is added, and SaveChanges fills its
                // generated Id, which is copied back into the returned model. Any other id updates
                // the matching row's name.
                var item = db.kpi_Projects
                    .FirstOrDefault(m => m.Id == model.id);
                if (model.id == 0)
                {
                    item = new kpi_Projects();
                    db.kpi_Projects.Add(item);
                }
                item.Name = model.name;
                db.SaveChanges();
                model.id = item.Id;
                return model;
            }
        }

        [HttpPost]
        public void deleteproject(AreaModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var area = db.kpi_Projects
                .FirstOrDefault(m => m.Id == model.id);
                db.kpi_Projects.Remove(area);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Unlike deleteproject, an unknown id is silently ignored here, because Remove and
        /// SaveChanges run only when a row is found.
        /// </summary>
        [HttpPost]
        public void deleteProject(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var area = db.kpi_Projects
                .FirstOrDefault(m => m.Id == id);
                if (area != null)
                {
                    db.kpi_Projects.Remove(area);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// The id is a project id. Returns that project's KPIs as a tree ordered by the order field
        /// at every level, with database values filled in on leaf KPIs only.
        /// </summary>
        [HttpGet]
        public object Areas(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // ToList runs the query before the KpiModel constructor is called, so the
                // constructor runs in memory rather than being translated to SQL.
                var data = db.kpi_Kpis.Where(m => m.Project == id).ToList().Select(m => new KpiModel(m)).ToList();
                List<KpiModel> ret = new List<KpiModel>();
                Dictionary<int, KpiModel> dic = new Dictionary<int, KpiModel>();
                // The loop guard allows three passes per KPI. Each pass that places an item
                // removes it from data, so only an unplaceable item, such as one in a parent
                // cycle, makes the loop reach the limit and throw.
                var max = data.Count * 3;
                var current = 0;
                while (data.Count > 0)
                {
                    // Prefers an item whose parent is already placed or is 0; otherwise takes an
                    // item whose parent is absent from the project; otherwise takes the first
                    // item. Example: A(1, parent 0), B(2, parent 1) and C(3, parent 9) give A as a
                    // root, then B under A, then C as a root because no KPI has id 9.
                    var item = data.FirstOrDefault(m => m.parent == 0 || dic.ContainsKey(m.parent)) ?? data.FirstOrDefault(m => !data.Any(p => p.id == m.parent)) ?? data.First();
                    if (current++ > max)
                    {
                        throw new UserErrorException("max loop reached!");
                    }
                    // Because && binds tighter than ||, an item becomes a root when its parent is
                    // 0, or when its parent is neither placed nor still pending.
                    if (item.parent == 0 || !dic.ContainsKey(item.parent) && !data.Any(p => p.id == item.parent))
                    {
                        dic.Add(item.id, item);
                        ret.Add(item);
                        data.Remove(item);
                    }

                    // A child is attached to its already-placed parent and also recorded in dic,
                    // so its own children can find it on later passes.
                    if (item.parent != 0 && dic.ContainsKey(item.parent))
                    {
                        if (dic[item.parent].kpis == null)
                            dic[item.parent].kpis = new List<KpiModel>();
                        dic[item.parent].kpis.Add(item);
                        dic.Add(item.id, item);
                        data.Remove(item);
                    }
                }

                // The lambda is declared as null first so it can call itself. Children are sorted
                // before their parent's list, and a KPI without children gets its value from
                // KpiHelper.GetKpiDbValue.
                Func<List<KpiModel>, List<KpiModel>> sort = null;
                sort = (List<KpiModel> input) =>
                {
                    if (input == null)
                        return null;
                    input.ForEach(item =>
                    {
                        item.kpis = sort(item.kpis);
                        if ((item.kpis?.Count ?? 0) == 0)
                            item.value = KpiHelper.GetKpiDbValue(db, item);
                    });
                    return input.OrderBy(m => m.order).ToList();
                };

                ret = sort(ret);

                return new { result = ret };
            }
        }

        [HttpPost]
        public void deleteArea(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var area = db.kpi_Areas
                .FirstOrDefault(m => m.Id == id);
                if (area != null)
                {
                    db.kpi_Areas.Remove(area);
                    db.SaveChanges();
                }
            }
        }

        [HttpPost]
        public object addArea(AreaModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var area = db.kpi_Areas
                    .FirstOrDefault(m => m.Id == model.id);
                if (model.id == 0)
                {
                    area = new kpi_Areas();
                    db.kpi_Areas.Add(area);
                }
                area.Name = model.name;
                area.Desc = model.desc;
                db.SaveChanges();
                model.id = area.Id;
                return model;
            }
        }

        [HttpPost]
        public async Task<object> processChartData(int id)
        {
            checkPermission();
            return await processChartDataImpl(id, User.Identity.Name);
        }

        /// <summary>
        /// Runs the chart linked to a KPI for the given user. For each result row it deletes the
        /// kpi_Values row with the same key columns and inserts a fresh one, so running it again
        /// replaces rows instead of duplicating them. Returns null when the KPI does not exist.
        /// </summary>
        public static async Task<object> processChartDataImpl(int id, string username)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var kpi = db.kpi_Kpis.FirstOrDefault(m => m.Id == id);
                if (kpi == null)
                    return null;

                // The Detail column holds JSON naming the chart and mapping chart columns to
                // dimensions and to the value column.
                var detail = JsonConvert.DeserializeObject<KpiDetail>(kpi.Detail);

                var chartController = new ChartDataController();
                var chartResult = await chartController.getData(new ChartDataModel()
                {
                    chartId = detail.chartId,
                    filterUsername = username,
                    variableUsername = username,
                    userControlFilter = new List<UserControlFilter>(),
                    globalFilters = new List<UsersProperty>(),
                    rowCount = 10000000
                });

                // A JSON round trip turns the untyped result of getData into a ChartResult.
                var json = JsonConvert.SerializeObject(chartResult);
                var ret = JsonConvert.DeserializeObject<ChartResult>(json);

                var dimIds = detail.columnMap.dims.Select(m => m.dim).ToList();
                var dbDims = db.kpi_Dimentions.Where(m => dimIds.Contains(m.Id)).Select(m => new { Name = m.Name, Id = m.Id }).ToList();

                // The index is the position among dims that have a name, and it serves both as the
                // row cell index and as the @p parameter number. A positive dim takes its column
                // name from kpi_Dimentions; a negative one takes a fixed name. Example: Region(dim
                // 5) and Day(dim -1) give Region at @p0 and PersianDate at @p1, then value at @p2
                // and kpiId at @p3.
                var columns = detail.columnMap.dims.Where(m => !String.IsNullOrEmpty(m.name)).Select((m, i) => new { SourceColumn = m.name, DestinationColumn = m.dim > 0 ? dbDims.FirstOrDefault(d => d.Id == m.dim).Name : getDimColumnName(m.dim), type = getDimColumnType(m.dim), index = i, dimId = m.dim }).ToList();
                columns.Add(new { SourceColumn = detail.columnMap.valueColumn, DestinationColumn = "value", type = "value", index = columns.Count, dimId = 0 });
                columns.Add(new { SourceColumn = detail.columnMap.valueColumn, DestinationColumn = "kpiId", type = "id", index = columns.Count, dimId = 0 });
                // A PersianDate column holding today's Persian date is added only when no dim is
                // mapped to -1 or -2.
                if (!columns.Any(m => m.dimId == -1 || m.dimId == -2))
                    columns.Add(new { SourceColumn = detail.columnMap.valueColumn, DestinationColumn = "PersianDate", type = "pdate", index = columns.Count, dimId = 0 });

                // A pivot result uses matrix, otherwise nonPivotMatrix is used. If both are null,
                // rowCount is null, the comparison index < null is false, and no rows are written.
                var rowCount = (ret.matrix != null ? ret.matrix?.Count : ret.nonPivotMatrix?.Count);
                for (int index = 0; index < rowCount; index++)
                {
                    bool nonPivot = (ret.matrix == null);
                    var row = nonPivot ? ret.nonPivotMatrix[index] : ret.matrix[index].values;
                    var header = nonPivot ? ret.headers : ret.seriesLablesCaptions;
                    // The KPI value is located by finding the value column's caption in the row
                    // headers for a non-pivot result, or in the series captions for a pivot
                    // result.
                    var kpiIndex = header.FindIndex(m => m == detail.columnMap.valueColumn);
                    var data = nonPivot ? ret.nonPivotMatrix : ret.series.data;

                    var values = columns.Where(m => m.type == "column").Select(m => new SqlParameter($"@p{m.index}", row[m.index])).ToList();
                    values.AddRange(columns.Where(m => m.type == "value").Select(m => new SqlParameter($"@p{m.index}", KpiHelper.getKpiValue(data[index][kpiIndex]))).ToList());
                    values.AddRange(columns.Where(m => m.type == "id").Select(m => new SqlParameter($"@p{m.index}", id)).ToList());
                    values.AddRange(columns.Where(m => m.type == "pdate-chart").Select(m => new SqlParameter($"@p{m.index}", KpiHelper.getDateValue(kpi, row[m.index]))).ToList());
                    values.AddRange(columns.Where(m => m.type == "date").Select(m => new SqlParameter($"@p{m.index}", DateTime.Now.Date)).ToList());
                    values.AddRange(columns.Where(m => m.type == "pdate").Select(m => new SqlParameter($"@p{m.index}", KpiHelper.getDateValue(kpi, CommonUtils.PersianDateString(DateTime.Now)))).ToList());

                    // The delete keys on every column except value, and the insert writes all
                    // columns. Column names have ] doubled inside brackets, and all data goes
                    // through parameters.
                    var cmdStr = $@"delete from dbo.kpi_Values 
                                 where {string.Join(" and ", columns.Where(m => m.type != "value").Select(x => $"[{x.DestinationColumn.Replace("]", "]]")}] = @p{x.index}").ToList())};
                         
                                 insert into dbo.kpi_Values ([{string.Join("], [", columns.Select(m => m.DestinationColumn.Replace("]", "]]")))}]) 
                                 values ({string.Join(",", columns.Select(m => $"@p{m.index}"))});
                                 ";

                    db.Database.ExecuteSqlCommand(cmdStr, values.ToArray());

                    // Builds a readable copy of the command for the debug log by replacing each
                    // @pN with the quoted value found at position N of the values list.
                    var outputStr = Regex.Replace(cmdStr, @"@p(\d+)", (Match m) => { return "'" + values[int.Parse(m.Groups[1].Value)]?.Value.ToString() + "'"; });
                    Debugger.LogString($"[KPI processChartDataImpl] {outputStr}");
                }

                return ret;
            }
        }

        /// <summary>
        /// Maps the negative dim codes -1, -2 and -3 to fixed kpi_Values column names. Any other
        /// code yields an empty string.
        /// </summary>
        private static string getDimColumnName(int dim)
        {
            switch (dim)
            {
                case -1: //date
                    return "PersianDate";
                case -2: //date (gregorian)
                    return "Date";
                case -3: //time
                    return "Time";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only a Persian date dim (-1) has its chart cell converted through
        /// KpiHelper.getDateValue. Every other dim, including -2, is written as the raw cell value.
        /// </summary>
        private static string getDimColumnType(int dim)
        {
            if (dim == -1) //date
                return "pdate-chart";
            return "column";
        }


        /// <summary>
        /// Performs the same KPI_Management check that the other write actions run inline.
        /// </summary>
        private void checkPermission()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.KPI_Management, User.Identity.Name, routeInfo);
        }
    }
}
