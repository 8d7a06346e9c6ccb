/*
 * Builds the column-member data for a chart editor. It resolves the chart, either from storage by
 * id or from the posted body when the id is -1, and checks view and edit rights. It reads chart
 * settings from the JSON Detail and gathers global variables and related datasources. If the chart
 * does not need server data, it returns only metadata. Otherwise it configures a data provider,
 * runs the query and returns up to 200 caption/value pairs from a pivot result.
 */
using BLL.Process;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BLL.Security;
using BLL.Log;
using BLL.Process.DataProvider;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace Web.Areas.Charts.Controllers
{
    /// <summary>
    /// Holds a single POST action that keeps no state between requests.
    /// </summary>
    public class UserControlController : Controller
    {
        /// <summary>
        /// A chartId of -1 marks an unsaved chart described only by the posted ChartInfo; any other
        /// id is loaded from storage.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> GetColumnMembers(ChartInfo ChartInfo, int chartId, CancellationToken cancellationToken, bool notEditMode = true)
        {
            // For a saved chart the posted ChartInfo is replaced entirely, so client-sent fields
            // are not used past this point.
            if (chartId != -1)
            {
                ChartInfo = ChartInfo.GetChartInfo(chartId);
            }

            // Stays false for unsaved charts, because permissions are only queried when an id
            // exists.
            bool canEdit = false;

            if (chartId != -1)
            {
                if (!Permissions.HasPermissionForAction(Permissions.ResouceType.Chart, chartId, (int)Permissions.PermissionType.View, User.Identity.Name))
                {
                    return Json(new { success = "false", Message = "Access Denied!" });
                }
                canEdit = Permissions.HasPermissionForAction(Permissions.ResouceType.Chart, chartId, (int)Permissions.PermissionType.Edit, User.Identity.Name);
            }

            var routeInfo = LogManager.GetRouteInfo(this);
            // A non-null result ends the request here and is sent back as is, before any chart
            // detail or data is read.
            var reloadData = BLL.Process.DataSources.CheckDisableDatasource(ChartInfo, notEditMode, canEdit, routeInfo);
            if (reloadData != null)
            {
                return Json(reloadData);
            }

            List<string> global_variables = new List<string>();
            bool needServerData = true;
            int type = -1;
            try
            {
                var chartDetail = "";
                if (chartId != -1)
                {
                    // Find returns null for an unknown id, so the Detail access throws; the outer
                    // catch then leaves needServerData true and global_variables empty.
                    chartDetail = new EDMs.DashboardAppDataEntities().tbl_Charts.Find(chartId).Detail;
                }
                else
                {
                    chartDetail = ChartInfo.Detail;
                }

                // A JSON object becomes a Dictionary<string, object>, so a missing needServerData
                // key or a non-bool value throws, is swallowed, and keeps the default of true.
                dynamic detail = new JavaScriptSerializer().DeserializeObject(chartDetail);
                try
                {
                    needServerData = (bool)detail["needServerData"];
                }
                catch (Exception)
                {
                }
                
                var userGlobalVariables = BLL.Security.Users.UsersDetail.GetUserGlobalVariables(User.Identity.Name);
                if (userGlobalVariables != null && userGlobalVariables.Count > 0)
                {
                    foreach (var ugv in userGlobalVariables)
                    {
                        // Only the first entry whose key equals type is used, because the loop
                        // breaks on the first match.
                        if (ugv.Key.Equals(type))
                        {
                            global_variables = ugv.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            //######### globa Variables #########
            var source = new BLL.Process.DataSource.DataSourceAddMsOlap(ChartInfo.DataSourceId, routeInfo);
            // Computed before the needServerData branch, so both successful responses include it.
            var global_variables_chart = BarChartController.GetGlobalVariableInChart(ChartInfo, source);


            //######### Available Next Datasources #########
            var dimensionName = ChartInfo.Hierarchies[0].Name;
            // A null DataSourceId is passed as -1.
            List<int> relatedDatasources = BLL.Process.DatasourceColumnsInterRelation.GetInstance().GetRelatedDatasourceNew(ChartInfo.DataSourceId ?? -1);

            //######### Columns in Filters #########
            BLL.Security.UsersProperty global_filter = null;
            // Axis, series and filter hierarchies are merged in that order, and null lists are
            // skipped.
            List<HierarchyInfo> hierarchies = new List<HierarchyInfo>();
            if (ChartInfo.Hierarchies != null) { hierarchies.AddRange(ChartInfo.Hierarchies); }
            if (ChartInfo.SeriesLevel != null) { hierarchies.AddRange(ChartInfo.SeriesLevel); }
            if (ChartInfo.Where != null) { hierarchies.AddRange(ChartInfo.Where); }

            // Hierarchies[0] must exist for dimensionName; because the first list is searched
            // first, First finds a match when names are set.
            HierarchyInfo x = hierarchies.First(m => m.Name.Equals(dimensionName));

            if (type != -1)
            {
                relatedDatasources.Clear();
            }

            if (global_filter != null && global_filter.ValuesType == UsersProperty.ValuesTypeEnum.Formula)
            {
                // A formula filter is replaced by a new formula property whose Value is the second
                // element of each parameter pair.
                var condition = GlobalVariable.GetValueFromFunction(global_filter, "", "");
                UsersProperty parameterFilter = new UsersProperty() { ValuesType = UsersProperty.ValuesTypeEnum.Formula };
                parameterFilter.Value = (condition.Parameters.Select((string[] m) => { return m[1]; })).ToList();
                global_filter = parameterFilter;
            }

            //################### Canculate now ######################
            var dataSourceId = ChartInfo.DataSourceId;
            // Returns metadata and column names without creating a provider or touching the
            // datasource.
            if (!needServerData)
            {
                return Json(new
                {
                    success = true,
                    name = ChartInfo.Title,
                    editMode = canEdit,
                    global_variables = global_variables,
                    global_variables_chart = global_variables_chart,
                    dataSourceId = dataSourceId,
                    relatedList = relatedDatasources.ToList(),
                    dim = dimensionName,
                    gvar = global_filter,
                    chartId = chartId,
                    columns = ChartInfo.Hierarchies.Select((BLL.Process.HierarchyInfo m) => { return m.Name; }).ToList()
                });
            }

            IData provider = null;
            // OLAP sources without a query use the OLAP result provider; every other source goes
            // through the table provider, which receives notEditMode.
            if (source.Type == (int)BLL.Process.DataSource.DataSourceType.Olap && source.Query == null)
            {
                provider = new BLL.Process.DataProvider.OlapForm.GetOlapResult(User.Identity.Name, null);
            }
            else
            {
                provider = new BLL.Process.GetTableResult(User.Identity.Name, null, null, notEditMode, false);
            }

            if (ChartInfo.SeriesLevel == null || ChartInfo.SeriesLevel.Count == 0)
            {
                // An empty series level gets a placeholder measure named "fake" with formula "0"
                // and SUM aggregation, so the provider always receives at least one series.
                ChartInfo.SeriesLevel = new List<BLL.Process.HierarchyInfo>() { new BLL.Process.HierarchyInfo() { Name = "fake", formula = "0", aggregation = "SUM" } };
            }

            // The provider is configured with the final ChartInfo, including any placeholder
            // series, and with the request's cancellation token before getResult is awaited.
            provider.SetChartInfo(ChartInfo, cancellationToken);

            // Deserialized from ChartInfo.Detail, which for a saved chart is the stored detail
            // loaded above.
            var exceptions = new JavaScriptSerializer().Deserialize<BLL.Process.DataProvider.FilterException>(ChartInfo.Detail);
            if (!(exceptions?.filterException?.disableFilter ?? false))
            {
                var dims = exceptions?.filterException?.fields?.Select((HierarchyInfo m) => { return m.UniqueName; }).ToList();
            }

            // Runs with an empty drill stack and no further context, so the query reflects the
            // chart as configured.
            var resultJson = await provider.getResult(new Stack<BLL.Process.KeyValue>(), null, routeInfo, null);

            var dic = new JavaScriptSerializer().DeserializeObject(resultJson) as System.Collections.Generic.Dictionary<string, object>;

            // isPivot is read as int?; a value of 0 or more selects the pivot branch, while a
            // non-integer value falls back to -1 and produces the error response.
            if (((dic["isPivot"] as int?) ?? -1) > -1)
            {
                // Each matrix row becomes its first caption and first value, and at most 200 rows
                // are kept; for example, captions ["A","x"] and values ["5"] give Key "A", Value
                // "5".
                var matrixx = (dic["matrix"] as object[]).Select((object m) =>
                {
                    return new { Key = ((m as Dictionary<string, object>)["captions"] as object[])[0] as string, Value = ((m as Dictionary<string, object>)["values"] as object[])[0] as string };
                }).Take(200).ToList();

                return Json(new { data = dic["command"], success = true, matrixx = matrixx, name = ChartInfo.Title, editMode = canEdit, global_variables = global_variables, global_variables_chart = global_variables_chart, dataSourceId = dataSourceId, relatedList = relatedDatasources.ToList(), dim = dimensionName, gvar = global_filter, chartId = chartId, columns = ChartInfo.Hierarchies.Select((BLL.Process.HierarchyInfo m) => { return m.Name; }).ToList() });
            }
            else
            {
                // Any non-pivot result is reported as an error instead of returning data.
                return Json(new { success = false, Message = "Error! Use Pivot Mode" });
            }

        }
    }
}
