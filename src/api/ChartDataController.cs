/*
 * Serves chart data over HTTP for dashboards, turning request models into Charts, GetTableResult
 * or OlapForm.GetOlapResult runs and shaping their output for the client. Numeric filters,
 * drilldown selections, user-control filters and role-based page variables are each validated
 * against the chart's own hierarchy formulas, or matched to them, before they become where clauses
 * or UsersProperty filters. getIds and ComboKpis reuse the same run path as getData and
 * post-process its result. getData and GetColumnMembers_impl both rebuild the shared result object
 * under resultLock after SetChartInfo and before the chart runs, so concurrent requests see either
 * the old or the new instance.
 */
using BLL;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Script.Serialization;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {
        /// <summary>
        /// Returns the ObjectId of every row the chart's filters match. It replaces the chart's
        /// hierarchies with one ObjectId level and its series with a count, so each matrix row
        /// carries one id. For DataSourceId 7 the level formula is "[id7].[ObjectId]" and the
        /// series is "count([id7].[ObjectId])".
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> getIds([FromBody] ChartDataModel dataModel, CancellationToken cancellationToken)
        {
            dataModel.ChartInfo.Hierarchies = new List<HierarchyInfo>()
            {
                new HierarchyInfo()
                {
                    formula = string.Format("[id{0}].[ObjectId]", dataModel.ChartInfo.DataSourceId),
                     sortFormula = string.Format("[id{0}].[ObjectId]", dataModel.ChartInfo.DataSourceId),
                    sortKey = string.Format("[id{0}].[ObjectId]", dataModel.ChartInfo.DataSourceId)
                }
            };
            dataModel.ChartInfo.SeriesLevel = new List<HierarchyInfo>()
            {
                new HierarchyInfo()
                {
                    aggregation = "count",
                    formula = string.Format("count([id{0}].[ObjectId])", dataModel.ChartInfo.DataSourceId)
                }
            };
            // An empty detail object keeps any stored detail settings out of this id-only run.
            dataModel.ChartInfo.Detail = "{}";
            var res = await getData(dataModel, cancellationToken);
            // The dictionary is serialized and read back as the Alert ChartResult so that matrix
            // and FinalWhereList can be read as typed members.
            var chartResult = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Process.Alert.ChartResult>(JsonConvert.SerializeObject(res));
            // Each matrix row yields its first value, the ObjectId, or null if the row has no
            // values.
            List<string> list = chartResult.matrix.Select(m => m.values.FirstOrDefault()).ToList();
            return this.Ok(new { list = list, filteres = chartResult.FinalWhereList });
        }
        /// <summary>
        /// Runs a chart for the table view, first turning the request's numeric range filters into
        /// DecimalFilter where clauses for the chart's data source.
        /// </summary>
        [HttpPost]
        public async Task<Dictionary<string, object>> getData([FromBody] ChartDataModel dataModel, CancellationToken cancellationToken)
        {
            List<DecimalFilter> decimalFilters = new List<DecimalFilter>();
            if (dataModel.DecimalFilters != null)
            {
                // When the request carries neither hierarchies nor series, the allowed formulas
                // come from the stored chart with the same Id. Otherwise they come from the
                // request's ChartInfo itself.
                var formulas = (dataModel.ChartInfo.Hierarchies == null && dataModel.ChartInfo.SeriesLevel == null ? ChartInfo.GetChartInfo(dataModel.ChartInfo.Id) : dataModel.ChartInfo).GetAllHierarchyInfo().Select(m => m.formula).ToList();
                dataModel.DecimalFilters.ForEach(n =>
                {
                    // A filter on a column that is not one of the chart's formulas aborts the
                    // whole request with a user error, so no raw column name from the client
                    // reaches a where clause.
                    if (!formulas.Contains(n.columnName))
                        throw new UserErrorException("دسترسی غیر مجاز: شما اجازه فیلتر کردن برخی از مقادیر وارد شده را ندارید.");
                    string fromValString = n.fromValue;
                    string toValString = n.toValue;
                    // A bound without a "." keeps decimal's default text. Otherwise it is rounded
                    // to at most two places, so with "." as the decimal separator "3.456" becomes
                    // "3.46" and "0.5" becomes ".5".
                    if (!string.IsNullOrEmpty(fromValString))
                        fromValString = !fromValString.Contains(".") ? Convert.ToDecimal(fromValString).ToString() : Convert.ToDecimal(fromValString).ToString(".##");
                    if (!string.IsNullOrEmpty(toValString))
                        toValString = !toValString.Contains(".") ? Convert.ToDecimal(toValString).ToString() : Convert.ToDecimal(toValString).ToString(".##");
                    string where = "";
                    // The lower bound is added only when no entry in results for this column has a
                    // value at or above it. The upper bound below is likewise added only when no
                    // such entry has a value at or below it.
                    if (!string.IsNullOrEmpty(fromValString) && results.Where(gt => gt.columnName.Equals(n.columnName)).Where(m => Convert.ToDouble(fromValString) <= Convert.ToDouble(m.value)).Count() == 0)
                    {
                        where += string.Format(" {0} {1} {2}", n.columnName, n.type == "1" ? ">=" : ">", fromValString);
                    }
                    // With type "1" both bounds are inclusive. For column "[id3].[Price]" with
                    // bounds 10 and 20 the clause is " [id3].[Price] >= 10 and [id3].[Price] <=
                    // 20". With only an upper bound, the empty "and" leaves "  [id3].[Price] <=
                    // 20".
                    if (!string.IsNullOrEmpty(toValString) && results.Where(gt => gt.columnName.Equals(n.columnName)).Where(m => Convert.ToDouble(toValString) >= Convert.ToDouble(m.value)).Count() == 0)
                    {
                        where += string.Format(" {0} {1} {2} {3}", (!string.IsNullOrEmpty(where) ? "and" : ""), n.columnName, n.type == "1" ? "<=" : "<", toValString);
                    }
                    // A filter whose bounds were all empty or all skipped adds no DecimalFilter.
                    if (!string.IsNullOrEmpty(where))
                        decimalFilters.Add(new DecimalFilter()
                        {
                            datasourceId = dataModel.ChartInfo.DataSourceId.ToString(),
                            where = where
                        });
                });
            }
            Charts chart = new Charts(dataModel.username, decimalFilters);
            chart.isChart = false;
            // selectedOption 1 marks the request as OLAP. It decides below which result type
            // replaces the shared one.
            bool isOlap = dataModel.ChartInfo.selectedOption == 1;

            chart.SetChartInfo(dataModel.ChartInfo, cancellationToken);
            // result and results are shared beyond this call, so they are swapped under
            // resultLock. A previous OLAP result asked for in non-OLAP mode becomes a fresh
            // OlapForm.GetOlapResult, and every other case becomes a fresh GetTableResult. Both
            // carry the existing results and this request's chartInPageId.
            lock (resultLock)
            {
                if (result.Chart != null)
                {
                    if (result.Chart.isOlap && !isOlap)
                    {
                        result = new OlapForm.GetOlapResult(dataModel.username, results?.ToArray())
                        {
                            chartInPageId = dataModel.chartInPageId
                        };
                    }
                    else
                    {
                        result = new GetTableResult(dataModel.username, null, results?.ToArray(), false, false)
                        {
                            chartInPageId = dataModel.chartInPageId
                        };
                    }

                }
            }

            // Only a request whose id is 2 keeps the chart's aggregations for this run.
            if (dataModel.id != 2)
                chart.Aggregations = null;

            return await chart.RunChart(dataModel.chartInPageId, dataModel.dataSource, dataModel.cubeType);
        }
        /// <summary>
        /// Builds the full filter list for a chart run. Page variables from the user's roles always
        /// come first. Dashboard and user-control filters follow unless the filter exception
        /// disables filtering.
        /// </summary>
        public static List<UsersProperty> getGlobalFilters(List<Filter> otherFilters, List<UserControlFilter> userControlFilter,
            bool isOlap, ChartInfo chartInfo, int ChartInPageId, string username, BLL.Process.DataProvider.FilterException fex, List<EtcFilter> etcFilters)
        {
            List<UsersProperty> globalFilters = new List<UsersProperty>();
            List<UsersProperty> pageVariables = getPageVariables(ChartInPageId, username);
            globalFilters.AddRange(pageVariables);

            if (fex?.filterException?.disableFilter != true)
            {
                List<UsersProperty> filters = getFilters(otherFilters, userControlFilter, isOlap, chartInfo.CubeName, etcFilters);
                // A filter is dropped when a server filter names its Key as member with
                // FilterMode.Disable. A null fex or null serverFilters drops nothing.
                filters = filters.Where(m =>
                     (fex?.serverFilters?.Where(n => n.member.Equals(m.Key) && n.filterMode == (int)BLL.Process.DataProvider.FilterMode.Disable)?.Count() ?? 0) == 0
                ).ToList();
                globalFilters.AddRange(filters);
            }
            return globalFilters;
        }

        /// <summary>
        /// Maps role-defined dashboard variables to filters for the dashboard holding the given
        /// chart placement, using the user's own property values.
        /// </summary>
        private static List<UsersProperty> getPageVariables(int chartInPageId, string username)
        {
            List<UsersProperty> PageVariable = new List<UsersProperty>();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // A non-positive placement id yields no variables and skips the user and chart
                // lookups.
                if (chartInPageId <= 0)
                {
                    return PageVariable;
                }
                EDMs.security_Users user = BLL.Security.Users.getUserByUsername(username);
                tbl_Menu_Chart chartInPage = db.tbl_Menu_Chart.Find(chartInPageId);
                // Role Detail is JSON. Only roles with non-empty Detail and dashboardVariables
                // count, and only variables whose dashboards list contains the menu id of this
                // chart placement.
                List<RoleDetail.UserVariable> userVariables = user.security_Roles.ToList().Where(m => !string.IsNullOrEmpty(m.Detail)).Select(m => JsonConvert.DeserializeObject<BLL.Security.RoleDetail>(m.Detail)).Where(m => m.dashboardVariables != null).
                    SelectMany(m => m.dashboardVariables).Where(m => m.dashboards?.Contains(chartInPage.tbl_Menus.Id) ?? false).SelectMany(m => m.userVariables).ToList();
                if (userVariables.Count == 0)
                {
                    return PageVariable;
                }
                List<BLL.Security.UsersProperty> props = BLL.Security.Users.GetUserProperties(user, true);
                // Each variable becomes a filter keyed by its formula and holding the value of the
                // user property with the same name. Variables with no such property are skipped.
                userVariables.ForEach(variable =>
                {
                    UsersProperty userProperty = props.FirstOrDefault(m => m.Key.Equals(variable.name));
                    if (userProperty != null)
                    {
                        UsersProperty usersProperty = new UsersProperty()
                        {
                            Key = variable.formula,
                            ValuesType = BLL.Security.PropertyType.Filter,
                            Value = userProperty.Value,
                            Caption = variable.name
                        };
                        PageVariable.Add(usersProperty);
                    }
                });
            }
            return PageVariable;
        }

        /// <summary>
        /// Collects filters coming from other charts' drilldowns, from user controls and from extra
        /// filters. Each source is resolved against the chart it came from, and the result has one
        /// UsersProperty per matched drilldown key.
        /// </summary>
        public static List<UsersProperty> getFilters(List<Filter> otherFilters, List<UserControlFilter> userControlFilter,
            bool isOlap, string cubeName = "", List<EtcFilter> etcFilters = null)
        {
            List<UsersProperty> gf = new List<UsersProperty>();
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            List<int> ids = otherFilters?.Select(n => n.chartInPageId).ToList() ?? new List<int>();
            ids.AddRange(userControlFilter?.Select(m => m.chartInPageId).ToList() ?? new List<int>());
            // The charts behind all referenced placements are loaded in one query, and each filter
            // later picks its chart from this list by placement id.
            var charts = db.tbl_Charts.Where(m => m.tbl_Menu_Chart.Any(mc => ids.Contains(mc.Id))).ToList();
            otherFilters?.ForEach(m =>
            {
                if (m.hierarchyInfos != null)
                {
                    // Other charts' hierarchy selections are turned into HierarchyInfo, keeping
                    // the unique names of the chosen members. Filters without hierarchy infos add
                    // nothing.
                    List<HierarchyInfo> Hierarchies = m.hierarchyInfos.Select(n =>
                    new HierarchyInfo()
                    {
                        UniqueName = n.Uniquename,
                        Name = n.Caption,
                        Members = n.Members.Select(h => h.Uniquename).ToList(),
                    }
                    ).ToList();
                    addToGlobalFilter(m, gf, Hierarchies, charts.FirstOrDefault(mm => mm.tbl_Menu_Chart.Any(n => n.Id == m.chartInPageId)), isOlap, cubeName);
                }
            });
            userControlFilter?.ForEach(m =>
            {
                // A user control's detail JSON supplies the hierarchies its drilldowns are matched
                // against.
                UserControlDetail d = serializer.Deserialize<UserControlDetail>(m.detail);
                addToGlobalFilter(m, gf, d.data, charts.FirstOrDefault(mm => mm.tbl_Menu_Chart.Any(
                    n => n.Id == m.chartInPageId)), isOlap, cubeName);
            });

            etcFilters?.ForEach(filter =>
            {
                // Extra filters name their chart by PublicId and are wrapped in a Filter holding
                // only their detail.
                var chart = db.tbl_Charts.Where(m => m.PublicId.Equals(filter.chart)).FirstOrDefault();
                addToGlobalFilter(new Filter()
                {
                    detail = filter.detail
                }, gf,
                    JsonConvert.DeserializeObject<UserControlDetail>(
                    filter.detail).data, chart, isOlap, cubeName);
            });
            return gf;
        }
        /// <summary>
        /// Adds one filter per drilldown key that names a hierarchy. The key and value JSON arrays
        /// are paired by index, so keys ["Region","Product"] with values ["North","A"] add two
        /// filters, each holding one value.
        /// </summary>
        static void addToGlobalFilter(Filter m, List<UsersProperty> gf, List<HierarchyInfo> hierarchies, tbl_Charts chart, bool isOlap, string cubeName)
        {
            // No hierarchies means no drilldown key can match, so nothing is added.
            if ((hierarchies?.Count ?? 0) == 0)
            {
                return;
            }

            m.drillDown?.ForEach(drilldown =>
            {
                List<string> keys = JsonConvert.DeserializeObject<List<string>>(drilldown.key);
                List<string> values = JsonConvert.DeserializeObject<List<string>>(drilldown.value);
                for (int i = 0; i < keys.Count; i++)
                {
                    HierarchyInfo h = hierarchies.FirstOrDefault(item => item.Name.Equals(keys[i]));

                    string propKey = null;
                    if (isOlap)
                    {
                        // For OLAP, a chart on another cube ends processing of this whole
                        // drilldown. The return leaves only the lambda, so later drilldowns are
                        // still processed.
                        if (!chart.CubeName.Equals(cubeName))
                        {
                            return;
                        }
                        // The OLAP key is JSON of the chart's first data source id, or 0 if it has
                        // none, with the hierarchy unique name and the cube name, as in
                        // {"item1":5,"item2":"[Geo].[Region]","item3":"Sales"}.
                        propKey = h == null ? null :
                        JsonConvert.SerializeObject(
                        new
                        {
                            item1 = (int)(chart.tbl_DataSources.FirstOrDefault()?.Id ?? 0),
                            item2 = h.UniqueName, item3 = chart.CubeName });
                    }
                    else
                    {
                        // Outside OLAP the key is the hierarchy's formula, so a hierarchy without
                        // a formula adds nothing.
                        propKey = h?.formula;
                    }
                    if (propKey != null)
                    {
                        UsersProperty up = new UsersProperty()
                        {
                            Caption = h.Name,
                            ValuesType = PropertyType.Filter,
                            Key = propKey,
                        };
                        up.Value.Add(values[i]);
                        gf.Add(up);
                    }
                }
            });
        }
        /// <summary>
        /// Merges the client's current hierarchy selections with the stored definition and the
        /// session copy, returning one HierarchyInfo per current item. If Current or Orginal is
        /// null, Session is returned unchanged.
        /// </summary>
        public List<HierarchyInfo> UpdateGlobalVariableAndUserProperty(List<FilterHierarchyInfo> Current, List<HierarchyInfo> Orginal, List<HierarchyInfo> Session)
        {
            List<HierarchyInfo> NewHierarchyInfo = new List<HierarchyInfo>();
            if (Current != null && Orginal != null)
            {
                foreach (var item in Current)
                {
                    HierarchyInfo NewDim = new HierarchyInfo();
                    NewDim.Name = item.Caption;
                    // Stored and session entries are matched by comparing their Name to the
                    // current item's Uniquename, with nulls treated as "".
                    var OrginalDim = Orginal.Where(m => (m.Name ?? "").Equals((item.Uniquename ?? ""))).FirstOrDefault();
                    var SessionDim = Session == null ? null : Session.Where(m => (m.Name ?? "").Equals((item.Uniquename ?? ""))).FirstOrDefault();
                    // A matched stored hierarchy supplies every setting except Name and Members,
                    // so the client can change only the caption and the member selection.
                    if (OrginalDim != null)
                    {
                        NewDim.UniqueName = OrginalDim.UniqueName;
                        NewDim.aggregation = OrginalDim.aggregation;
                        NewDim.formula = OrginalDim.formula;
                        NewDim.formula = OrginalDim.formula;
                        NewDim.IsNumeric = OrginalDim.IsNumeric;
                        NewDim.NumericFilter = OrginalDim.NumericFilter;
                        NewDim.sortFormula = OrginalDim.sortFormula;
                        NewDim.sortKey = OrginalDim.sortKey;
                        NewDim.sortOrder = OrginalDim.sortOrder;
                        NewDim.applyLevel = OrginalDim.applyLevel;
                        NewDim.Top = OrginalDim.Top;
                        NewDim.GlobalViariable = OrginalDim.GlobalViariable;
                        NewDim.UserProperties = OrginalDim.UserProperties;
                        // When the stored hierarchy restricts members, asking for any member
                        // outside that list throws. An empty stored list allows any selection.
                        if (OrginalDim.Members != null && OrginalDim.Members.Count > 0)
                        {
                            if ((item.Members == null ? 0 : item.Members.Select(m => m.Uniquename).Where(m => !OrginalDim.Members.Contains(m)).Count()) > 0)
                            {
                                throw new Exception("دسترسی غیر مجاز: شما اجازه فیلتر کردن برخی از مقادیر وارد شده را ندارید.");
                            }
                        }


                        // A user-made selection wins, or the stored members when it sent none.
                        // Otherwise the session's members are kept, falling back to the stored
                        // ones.
                        NewDim.Members = item.FilteredMemberByUser == true ? (item.Members == null ? OrginalDim.Members :
                            item.Members.Select(m => m.Uniquename).ToList()) : (SessionDim != null ? SessionDim.Members : OrginalDim.Members);



                    }
                    else
                    {
                        // Hierarchies unknown to the stored definition take the client's members
                        // as sent.
                        NewDim.Members = item.Members == null ? null : item.Members.Select(m => m.Uniquename).ToList();
                    }

                    NewHierarchyInfo.Add(NewDim);
                }
                return NewHierarchyInfo;
            }

            else
            {
                return Session;
            }
        }

        /// <summary>
        /// Runs a combo KPI chart twice: once to read its first data cell, then again with that
        /// value stored as chartInfo.Aggregation.
        /// </summary>
        public async Task<Dictionary<string, object>> ComboKpis(ChartInfo chartInfo, CancellationToken cancellationToken, string filterUsername = null,
            string variableUsername = null, ChartDataModel dataModel = null)
        {
            chartInfo.Callback = null;
            // Each aggregation becomes a where clause on its data source. Its field must be one of
            // the chart's formulas or a user error is thrown. inquality "1" gives ">=" and any
            // other value "<=". Field "[id4].[Sales]", "1" and "100" give " [id4].[Sales] >= 100".
            Charts charts = new Charts(dataModel.username, value: dataModel.Aggregations?.Select(m =>
            new DecimalFilter()
            {
                datasourceId = m.dataSourceId,
                where = string.Format(" {0} {1} {2}",
                chartInfo.GetAllHierarchyInfo().Any(h => h.formula == m.aggregationField) ? m.aggregationField : throw new UserErrorException("دسترسی غیر مجاز: شما اجازه فیلتر کردن برخی از مقادیر وارد شده را ندارید."), m.inquality == "1" ? ">=" : "<=", Convert.ToDecimal(m.aggregationValue))
            }).ToList())
            {
                isChart = false
            };

            charts.SetChartInfo(chartInfo, cancellationToken, isCombo: true);
            var output = await charts.RunChart(dataModel.chartInPageId, dataModel.dataSource, dataModel.cubeType);
            // Filters are blanked before serializing so that only the data part is read back
            // below.
            output["filters"] = "[]";
            var json = new JavaScriptSerializer().Serialize(output);
            var r = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Process.Alert.ChartResult>(json);
            // When the first data row is a string rather than a row of cells, the first run's
            // output is returned as is.
            if (r.data[0].GetType().Name == typeof(string).Name)
                return output;

            string v = r.data[0][0];
            double d = 0;
            // A first cell that does not parse as a number leaves d at 0, so the second run uses
            // "0" as the aggregation.
            Double.TryParse(v, out d);
            chartInfo.Aggregation = d.ToString();
            output = await charts.RunChart(dataModel.chartInPageId, dataModel.dataSource, dataModel.cubeType);

            return output;
        }
        /// <summary>
        /// Lists the distinct global variable names a chart uses across its hierarchies, series and
        /// where levels, then adds the data source query's own variables, keeping the order in
        /// which each name first appears.
        /// </summary>
        public static List<string> GetGlobalVariableInChart(ChartInfo ChartInfo, DataSourceAddMsOlap model)
        {
            List<HierarchyInfo> Hierarchys = new List<HierarchyInfo>();
            if (ChartInfo.Hierarchies != null)
            {
                Hierarchys.AddRange(ChartInfo.Hierarchies);
            }
            if (ChartInfo.SeriesLevel != null)
            {
                Hierarchys.AddRange(ChartInfo.SeriesLevel);
            }
            if (ChartInfo.Where != null)
            {
                Hierarchys.AddRange(ChartInfo.Where);
            }
            List<string> GlobalVariableInChart = new List<string>();
            Hierarchys.Select(m => m.GlobalViariable).ToList().ForEach(m =>
            {
                if (m != null)
                {
                    m.ForEach(n =>
                    {
                        if (GlobalVariableInChart.FindIndex(k => k.Equals(n)) == -1)
                        {
                            GlobalVariableInChart.Add(n);
                        }
                    });
                }
            });

            if (model.GlobalVariableInQuery != null)
            {
                foreach (var item in model.GlobalVariableInQuery)
                {
                    if (GlobalVariableInChart.FindIndex(k => k.Equals(item.ToString())) == -1)
                    {
                        GlobalVariableInChart.Add(item.ToString());
                    }
                }
            }
            return GlobalVariableInChart;
        }
        /// <summary>
        /// Reads the route info and the caller's name here so that the static implementation does
        /// not depend on the controller.
        /// </summary>
        [HttpPost]
        public async Task<System.Web.Http.IHttpActionResult> GetColumnMembers(UserControlModel data, CancellationToken cancellationToken)
        {
            LogManager.RouteInfo routeInfo = BLL.Log.LogManager.GetRouteInfo(this);

            var result = await GetColumnMembers_impl(data, cancellationToken, User.Identity.Name, routeInfo);

            return Json(result);
        }
        /// <summary>
        /// Returns the member list of a user-control column, or "" when the query gives a single
        /// cell.
        /// </summary>
        public static async Task<object> GetColumnMembers_impl(UserControlModel data, CancellationToken cancellationToken,
            string username, LogManager.RouteInfo routeInfo)
        {
            Charts charts = new Charts(username, null, data.queryParams);
            charts.isChart = true;
            charts.SetChartInfo(data.ChartInfo, cancellationToken);
            // The shared result is rebuilt under resultLock, keeping its current kind. A table
            // result stays a table result and anything else becomes an OLAP result, carrying the
            // existing results and this request's placement id.
            lock (resultLock)
            {
                if (result.Chart != null)
                {
                    if (result is GetTableResult)
                    {
                        result = new GetTableResult(username, null, result.results, false, false)
                        {
                            chartInPageId = data.chartInPageId
                        };
                    }
                    else
                    {
                        result = new OlapForm.GetOlapResult(username, result.results)
                        {
                            chartInPageId = data.chartInPageId
                        };
                    }

                }
            }

            BLL.Process.DataProvider.ChartResult chartResult = await charts.getChartResult();
            // A single row with a single cell returns "" at once. If the request is later
            // cancelled, the registered callback saves a tbl_CancelQuery record with the current
            // chart's data source, connection string, query and process id.
            if (chartResult.data.Count == 1 && chartResult.data[0].Count == 1)
            {
                cancellationToken.Register(async () =>
                {
                    using (tbl_CancelQuery cq = new tbl_CancelQuery()
                    {
                        dataSourceId = result.Chart.DataSourceId,
                        MSOLAP = result.Chart.sqlConnectionString,
                        Query = result.Chart.QueryUnique,
                        ProcessId = Convert.ToInt32(result.Chart.ProcessID)
                    })
                    {
                        await cq.Save();
                    }

                });
               
                return "";
            }
            data.chartResult = chartResult;
            // The stored chart definition for data.id replaces the request's ChartInfo before
            // getColumnMembers builds the member list from chartResult.
            data.ChartInfo = ChartInfo.GetChartInfo(data.id);
            return getColumnMembers(data);
        }
        /// <summary>
        /// Hands the client's query text to DaxUtils.runDax and returns whatever it produces.
        /// </summary>
        [HttpPost]
        public IHttpActionResult run([FromBody] UserControlModel data)
        {
            // The Users_ChangeData permission check comes before the query is handed to runDax.
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, LogManager.GetRouteInfo(this));
            var query = data.query;
            var result = BLL.Process.DataProvider.DaxUtils.runDax(query);
            return Json(new
            {
                result = result
            });
        }
        /// <summary>
        /// Renders a stored chart. An OLAP data source with no query goes through
        /// OlapForm.GetOlapResult, and any other data source goes through GetTableResult.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetChart(int Id, int ChartInPageId, CancellationToken cancellationToken)
        {
            LogManager.RouteInfo RouteInfo = BLL.Log.LogManager.GetRouteInfo(this);
            ChartInfo chartInfo = ChartInfo.GetChartInfo(Id);
            BLL.Process.Chart.GetChart(Id);
            // The data source is the first one linked to the chart with this Id.
            DataSourceAddMsOlap DS = new DataSourceAddMsOlap(DataSourceId: (int?)new DashboardAppDataEntities()
            .tbl_Charts.Find(Id).tbl_DataSources.First().Id,
                    routeInfo: RouteInfo);
            string json;
            if (DS.Type == (int)DataSourceType.Olap && DS.Query == null)
            {
                OlapForm.GetOlapResult result = new OlapForm.GetOlapResult(User.Identity.Name, null);
                result.SetChartInfo(chartInfo, cancellationToken);
                json = await result.GetChart(Id, User.Identity.Name, RouteInfo);
            }
            else
            {
                GetTableResult result = new GetTableResult(User.Identity.Name, null, null, isChart: true, isPrepare: false);
                result.SetChartInfo(chartInfo, cancellationToken);
                json = await result.GetChart(Id, User.Identity.Name, RouteInfo);
            }
            // The chart JSON is parsed back into a dictionary for Ok. MaxJsonLength is raised to
            // int.MaxValue because JavaScriptSerializer's default limit would reject large chart
            // payloads.
            Dictionary<string, object> output = (Dictionary<string, object>)new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
            return Ok(output);
        }
    }
}
