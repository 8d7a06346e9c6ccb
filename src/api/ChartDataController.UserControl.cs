/*
 * Serves the data for a user-control chart in one POST. It resolves the chart definition, checks
 * view and dashboard permissions, and collects the filters that apply: posted filters, a search
 * formula and page variables. It then asks an OLAP or table data provider for the result. The
 * chart's detail JSON steers the flow: it decides whether server data is needed at all, whether
 * the date range is read from the data, and whether members of the extra hierarchies are appended.
 * The provider's JSON is reshaped into a key/value matrix cut to the requested top count, and
 * every reply carries the same chart metadata. Failures in the optional detail lookups are
 * swallowed, so missing settings fall back to their defaults.
 */
using BLL;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.OlapForm;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Script.Serialization;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {
        [HttpPost]
        public async Task<object> getData30130([FromBody] UserControlModel data, CancellationToken cancellationToken, string username, LogManager.RouteInfo routeInfo)
        {
            // With chartId -1 the posted ChartInfo is used as sent and the permission checks below
            // are skipped, so permission stays false.
            if (data.chartId != -1)
            {
                data.ChartInfo = ChartInfo.GetChartInfo(data.chartId);
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
            var permission = false;
            if (data.chartId != -1)
            {
                // View permission is needed to get any data at all. The dashboard permission only
                // feeds hasPermission in the reply and the disabled-data-source check.
                if (!Permissions.HasPermissionForAction((int)enums.ModuleName.chart, data.chartId, (int)enums.EnumAction.view, username, null))
                    return new { result = "false", message = "Access Denied!" };
                permission = Permissions.HasPermissionForAction((int)enums.ModuleName.chart, data.chartId, (int)enums.EnumAction.dashboard, username, null);
            }

            // A non-null value is a complete reply for a disabled data source and is returned
            // unchanged.
            var disabledDatasource = DataSources.CheckDisableDatasource(data.ChartInfo, data.notEditMode, permission, routeInfo);
            if (disabledDatasource != null)
                return disabledDatasource;

            var varMembers = new List<string>();
            bool success = true;
            int varId = -1;

            DataSourceAddMsOlap dataSource = new DataSourceAddMsOlap(data.ChartInfo.DataSourceId, routeInfo);
            var globalVariable = BarChartController.GetGlobalVariableInChart(data.ChartInfo, dataSource);
            var hieName = data.ChartInfo.Hierarchies[0].Name;
            // Only an OLAP source without a custom query counts as OLAP. An OLAP source with a
            // query goes through the table provider, like any other source type.
            var isOlap = dataSource.Type == (int)enums.DataSource.olap && dataSource.Query == null ? true : false;
            var detection = false;

            var gf = new List<BLL.Security.UsersProperty>();

            var filterException = serializer.Deserialize<FilterException>(data.ChartInfo.Detail);
            // All filters are skipped when the detail's filterException sets disableFilter.
            // Otherwise each built filter whose Key is listed among the exception fields is kept
            // but flagged isExceptFilter.
            if (!(filterException?.filterException?.disableFilter ?? false))
            {
                var fi = filterException?.filterException?.fields?.Select(m => m.UniqueName)?.ToList();
                gf = getFilters(data.otherFilters, data.userControlFilter, isOlap, data.ChartInfo.CubeName);

                fi?.ForEach(m => { gf.Where(b => b.Key == m).ToList().ForEach(a => { a.isExceptFilter = true; }); });
            }

            #region میزکار
            var chartInfo = "";
            if (data.chartId != -1)
            {
                // A saved chart's detail is read again from the chart table rather than taken from
                // the request, so a posted Detail is used only when chartId is -1.
                chartInfo = new DashboardAppDataEntities().tbl_Charts.Find(data.chartId).Detail;
            }
            else
            {
                chartInfo = data.ChartInfo.Detail;
            }
            dynamic chartDetail = serializer.DeserializeObject(chartInfo ?? "{}");

            bool disableNormalize = false;
            // A missing key anywhere along chartProp.info.disableNormalize throws and is
            // swallowed, leaving disableNormalize false.
            try
            {
                if (chartDetail["chartProp"]["info"]["disableNormalize"].ToString().ToLower() == "true")
                {
                    disableNormalize = true;
                }
            }
            catch (Exception)
            {
            }
            if (!string.IsNullOrEmpty(data.query))
            {
                // The search text becomes one formula filter on the first hierarchy. For
                // hierarchies A and B with formulas fA and fB and query "x", Value is ["x", the
                // options JSON, "AB", "fA", "fB"]. allLevel is true unless normalisation is
                // disabled.
                List<string> vals = new List<string>() { data.query, JsonConvert.SerializeObject(new { type = "or", isMeasureField = true, allLevel = !disableNormalize }), string.Join("", data.ChartInfo.Hierarchies.Select(m => m.Name).ToList()) };
                data.ChartInfo.Hierarchies.ForEach(m =>
                {
                    vals.Add(m.formula);
                });
                gf.Add(new BLL.Security.UsersProperty() { ValuesType = (int)enums.ValueType.formula, Key = data.ChartInfo.Hierarchies.FirstOrDefault().UniqueName, Value = vals, });
            }
            //چارت در تب ها یا توی اسلایدرها
            var filtersPageVariable = getPageVariables(data.chartInPageId, username);
            gf.AddRange(filtersPageVariable);

            // Empty strings go out as dateLimit unless a min/max lookup below succeeds; the
            // anonymous type fixes both parts as strings.
            var dateLimit = new { min = "", max = "" };
            #endregion میزکار

            try
            {
                // One outer try wraps all these settings. A failure here, such as a detail without
                // chartProp, skips everything after it, so varId stays -1, success stays true and
                // detection stays false.
                UserControlProperties chartProp = serializer.Deserialize<UserControlProperties>(serializer.Serialize(chartDetail["chartProp"]["info"]));
                bool useDataMinMax = chartProp.dateLimit?.enable == true && chartProp.dateLimit?.useDataMinMax == true;
                // The data range is read only for non-OLAP sources, when the control is a slider
                // or its dateLimit asks for the data's min/max. The Pivot model uses the DAX query
                // and other models the table query, both with the filters gf. A failure keeps the
                // empty limits.
                if ((chartProp.type == "slider" || useDataMinMax) && !isOlap)
                {
                    try
                    {
                        if (dataSource.ModelType == (int)enums.DataSourceModelType.Pivot)
                        {
                            var minMax = await TableFromPivotDax.getMinMax(new UsersProperty() { Key = data.ChartInfo.Hierarchies.FirstOrDefault().formula }, gf);
                            dateLimit = new { min = minMax[0], max = minMax[1] };
                        }
                        else
                        {
                            var minMax = await BLL.Process.DataProvider.TableForm.TableFromPivot.getMinMax(new UsersProperty() { Key = data.ChartInfo.Hierarchies.FirstOrDefault().formula }, gf);
                            dateLimit = new { min = minMax[0], max = minMax[1] };
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                varId = chartProp?.variableId ?? -1;

                try
                {
                    // success mirrors needServerData. When it ends false the method returns
                    // metadata only and runs no query, but a text control always needs data.
                    success = (bool)chartDetail["needServerData"];
                }
                catch (Exception)
                {
                }

                try
                {
                    var type = chartDetail["chartProp"]["info"]["type"];
                    if (type.ToString() == "text")
                    {
                        success = true;
                    }
                    // showAllDimentionData turns on the member lookup for the second and later
                    // hierarchies further down.
                    if (chartDetail["chartProp"]["info"]["showAllDimentionData"].ToString().ToLower() == "true")
                    {
                        detection = true;
                    }
                }
                catch (Exception)
                {
                }

                var globalFilter = BLL.Security.Users.UsersDetail.GetUserGlobalVariables(username);
                if (globalFilter != null && globalFilter.Count > 0)
                {
                    // The user's global variable whose key equals varId as text supplies
                    // variableMembers; with varId -1 the key "-1" is searched.
                    foreach (var item in globalFilter)
                    {
                        if (item.Key.Equals(varId + ""))
                        {
                            varMembers = item.Value;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            #region Hiarchies IsNullable and Merge members

            // Each hierarchy keeps its id, or -1 when it has none. The distinct real ids become
            // relatedDatasource, so ids 5, null, 5, 7 give [5, 7].
            var IsNulableList = data.ChartInfo.Hierarchies.Select(m => new { name = m.Name, id = m.id ?? -1 }).ToList();

            var relatedDatasource = new List<int>();
            IsNulableList.ForEach(m =>
            {
                if (m.id != -1)
                    relatedDatasource.Add(m.id);
            });
            relatedDatasource = relatedDatasource.Distinct().ToList();
            #endregion Hiarchies IsNullable and Merge members

            var dsId = data.ChartInfo.DataSourceId;

            // No query runs on this path, so the reply has no matrix and uses the untranslated
            // title.
            if (!success)
            {
                return new
                {
                    result = true,
                    title = data.ChartInfo.Title,
                    hasPermission = permission,
                    variableMembers = varMembers,
                    globalVariable = globalVariable,
                    dataSourceId = dsId,
                    relatedDatasource = relatedDatasource.ToList(),
                    hierarchyName = hieName,
                    calculated = data.chartId,
                    relationFields = data.ChartInfo.Hierarchies.Select(m => m.Name).ToList(),
                    detectColumnType = data.ChartInfo.Hierarchies.Select(m => JsonConvert.DeserializeObject<HierarchyInfo.Detail>(m?.detail ?? "{}")?.keepFilterUniversal).ToList(),
                    unfoundColumns = IsNulableList,
                    dateLimit = dateLimit
                };
            }

            IData provider;
            if (isOlap)
                provider = new GetOlapResult(username, null);
            else
            {
                provider = new GetTableResult(username, null, null, data.notEditMode);
                // A table query needs at least one series. Without one, a SUM of count(first
                // hierarchy's UniqueName) is added under the name fake.
                if (data.ChartInfo.SeriesLevel == null || data.ChartInfo.SeriesLevel.Count == 0)
                {
                    var firstHie = data.ChartInfo.Hierarchies.FirstOrDefault();
                    data.ChartInfo.SeriesLevel = new List<HierarchyInfo>()
                    {
                        new HierarchyInfo()
                        {
                            Name = "fake",
                            formula = string.Format("count({0})", firstHie.UniqueName),
                            aggregation = "SUM"
                        }
                    };
                }

                try
                {
                    // useSql in the detail forces the table provider onto the SQL model; a missing
                    // key is ignored.
                    if (chartDetail["chartProp"]["info"]["useSql"].ToString().ToLower() == "true")
                    {
                        (provider as GetTableResult).setForcedModel((int)enums.DataSourceModelType.Sql);
                    }
                }
                catch (Exception)
                {
                }
            }

            // A top of 0 means 100. The same count caps the table query and later the matrix.
            int rows = data.top == 0 ? 100 : data.top;
            var top = rows;

            provider.SetChartInfo(data.ChartInfo, cancellationToken);
            if (provider is GetTableResult)
                (provider as GetTableResult).setTop(top);

            provider.SetGlobalFilters(gf);
            // The provider starts with an empty drill stack and the caller's user variable. Its
            // JSON goes into resultJsons, which the matrix loop walks, though only this one result
            // is ever added.
            string resultJson = await provider.getResult(new Stack<KeyValue>(), data.userVariable, routeInfo);
            var resultJsons = new List<string>();
            resultJsons.Add(resultJson);

            var columnMemberLists = new List<List<KeyValueUpper>>();

            #region Get Series
            if (data.ChartInfo.Hierarchies.Count > 1 && detection)
            {
                // Each hierarchy after the first is queried on its own through a nested request
                // with chartId -1. Its data source is the first one named in its formula. The
                // reply is round-tripped through JSON to read its fields list.
                for (int r = 1; r < data.ChartInfo.Hierarchies.Count; r++)
                {
                    int? DatasourceId = TableFromPivot.GetDatasourceInFormulaInt(data.ChartInfo.Hierarchies[r].formula)?.Item2?.First();
                    var columnMembers = await GetColumnMembers_impl(new UserControlModel()
                    {
                        chartId = -1,
                        ChartInfo = new ChartInfo()
                        {
                            Hierarchies = new List<HierarchyInfo> { data.ChartInfo.Hierarchies[r] },
                            DataSourceId = DatasourceId,
                            Detail = "{}"
                        },
                        userVariable = data.userVariable,
                        top = data.top,
                        notEditMode = data.notEditMode
                    }, cancellationToken, username, routeInfo);

                    var columnMembersJson = JsonConvert.SerializeObject(columnMembers);
                    var membersShape = new { fields = new List<KeyValueUpper>() };
                    var decodedMembers = JsonConvert.DeserializeAnonymousType(columnMembersJson, membersShape);
                    columnMemberLists.Add(decodedMembers.fields);
                }
            }
            var resultDic = (Dictionary<string, object>)serializer.DeserializeObject(resultJson);
            int isPivot;
            // A result without isPivot counts as the other chart kind. A value that is not
            // deserialized as an int, such as a string, gives -1 and so leads to the Use Pivot
            // Mode reply.
            if (!resultDic.ContainsKey("isPivot"))
            {
                isPivot = (int)enums.Chart.other;
            }
            else
            {
                isPivot = resultDic["isPivot"] as int? ?? -1;
            }

            // A provider reply with result false is passed back as is, without the chart metadata.
            if (resultDic.ContainsKey("result") && !(bool)resultDic["result"])
            {
                return resultDic;
            }

            if (isPivot > -1)
            {
                var Captions = new List<List<KeyValue>>();
                for (var i = 0; i < resultJsons.Count; i++)
                {
                    try
                    {
                        string json = resultJsons[i];
                        // Each matrix entry contributes only its first caption and first value. A
                        // result that fails to parse adds nothing instead of failing the call.
                        var Row = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(json, new { matrix = new List<DimensionInfo>() });

                        var temp = Row.matrix.Select(m => new KeyValue()
                        {
                            key = m.captions.First(),
                            value = m.values.First()
                        }).ToList();

                        Captions.Add(temp);
                    }
                    catch (Exception)
                    {
                    }
                }
                var mat = Captions.SelectMany(m => m).Select(m => new
                {
                    key = m.key,
                    value = m.value,
                }).ToList();
                if (!string.IsNullOrEmpty(data.query))
                {
                    // With a search query, only entries keyed by the first hierarchy's column
                    // alias, or that alias with the _3 suffix, are kept.
                    mat = mat.Where(m => data.ChartInfo.Hierarchies[0].columnAlias + "_3" == m.key || data.ChartInfo.Hierarchies[0].columnAlias == m.key).ToList();

                }
                // top is applied before the members of the other hierarchies are appended. So 250
                // matrix rows with top 100 and 30 extra members give 130 entries.
                mat = mat?.Take(top).Select(m => new
                {
                    key = m.key,
                    value = m.value,
                }).ToList();

                columnMemberLists.ForEach(f =>
                {
                    mat.AddRange(f.Select(m => new
                    {
                        key = m.Key,
                        value = m.Value,
                    }).ToList());
                });
                // The title is translated into the user's language and falls back to
                // ChartInfo.Title when no translation comes back.
                var user = BLL.Security.Users.UsersDetail.Decode(Users.getUserByUsername(username).Detail);

                return new
                {
                    command = resultDic["command"],
                    result = true,
                    matrix = mat,
                    title = BLL.Language.Messages.GetTraslate(user.GetLanguage(), (int)enums.Translate.chart, data.chartId) ?? data.ChartInfo.Title,
                    hasPermission = permission,
                    variableMembers = varMembers,
                    globalVariable = globalVariable,
                    dataSourceId = dsId,
                    relatedDatasource = relatedDatasource.ToList(),
                    hierarchyName = hieName,
                    calculated = data.chartId,
                    relationFields = data.ChartInfo.Hierarchies.Select(m => m.Name).ToList(),
                    detectColumnType = data.ChartInfo.Hierarchies.Select(m => JsonConvert.DeserializeObject<HierarchyInfo.Detail>(m?.detail ?? "{}")?.keepFilterUniversal).ToList(),
                    unfoundColumns = IsNulableList,
                    dateLimit = dateLimit

                };
            }
            else
            {
                return new
                {
                    result = false,
                    message = "Error! Use Pivot Mode"
                };
            }
            #endregion Get Series
        }
    }
}
