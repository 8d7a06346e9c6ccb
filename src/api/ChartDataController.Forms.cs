using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace Web.api
{
    /// <summary>
    /// The two parts of the chart data the form builder reads (a chart's rows behind a page's
    /// filters, a level's members), over the data source's rows as a flat table (TableFromFlat).
    /// </summary>
    public partial class ChartDataController : ApiController
    {
        /// <summary>
        /// The members of the chart's first level (distinct values, filtered by its Where), as
        /// fields of Key and Value.
        /// </summary>
        public static async Task<object> GetColumnMembers_impl(UserControlModel data, CancellationToken cancellationToken,
            string username, LogManager.RouteInfo routeInfo)
        {
            var info = new ChartInfo
            {
                DataSourceId = data.ChartInfo.DataSourceId,
                Hierarchies = data.ChartInfo.Hierarchies?.Take(1).ToList(),
                Where = data.ChartInfo.Where,
                Detail = "{}"
            };
            var json = await new TableFromFlat(info, cancellationToken, true).getData(username, new TableInfo(), null, null, null, null, routeInfo, null);
            var rows = JsonConvert.DeserializeAnonymousType(json, new { nonPivotMatrix = new List<List<string>>() }).nonPivotMatrix;
            return new { fields = rows.Select(r => new { Key = r[0], Value = r[0] }).ToList() };
        }

        /// <summary>
        /// The ids ([_id], as formIds) of the rows of a chart's data source (a form's rows) that
        /// the page's filters leave, for the user who may view that source.
        /// </summary>
        [NonAction]
        public async Task<Dictionary<string, object>> getData(ChartDataModel dataModel)
        {
            ChartInfo info;
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.Find(dataModel.chartId) ?? throw new UserErrorException("نمودار مورد نظر وجود ندارد");
                var dsId = chart.DatasourceId ?? (int?)chart.tbl_DataSources.Select(m => m.Id).FirstOrDefault() ?? 0;
                info = new ChartInfo
                {
                    DataSourceId = dsId,
                    Hierarchies = new List<HierarchyInfo> { new HierarchyInfo { Name = "_id", formula = "[id" + dsId + "].[_id]" } },
                    Where = JsonConvert.DeserializeObject<List<HierarchyInfo>>(chart.Hierarchies ?? "[]")?.Select(h => new HierarchyInfo { Name = h.Name, formula = h.formula }).ToList(),
                    Detail = "{\"chartProp\":{\"info\":{\"aggregation\":\"-1\"}}}"
                };
            }
            // The chart's own levels only name the filters' dimensions: they filter nothing themselves.
            var levels = info.Where;
            info.Where = null;
            info.Hierarchies.AddRange(levels.Where(h => !string.IsNullOrEmpty(h.Name) && h.Name != "_id"));
            var json = await new TableFromFlat(info, CancellationToken.None, false).getData(dataModel.filterUsername,
                new TableInfo { pageSize = dataModel.rowCount > 0 && dataModel.rowCount < int.MaxValue ? dataModel.rowCount : 0 },
                dataModel.otherFilters, null, null, dataModel.userControlFilter, null, null);
            var rows = JsonConvert.DeserializeAnonymousType(json, new { nonPivotMatrix = new List<List<string>>() }).nonPivotMatrix;
            return new Dictionary<string, object>
            {
                ["formIds"] = rows.Select(r => (object)int.Parse(r[0])).Distinct().ToArray()
            };
        }
    }
}
