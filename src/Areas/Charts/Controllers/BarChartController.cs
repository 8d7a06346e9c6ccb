/*
 * Serves chart endpoints from one MVC controller. Excel export is a two-step sequence:
 * ExportToExcel fetches the chart rows, builds the file, stores its bytes in tbl_FileCache under a
 * new GUID and returns only that GUID. Download then serves the file to the same user and purges
 * stale cache rows. getTreeData builds SQL text from the chart's stored definition, its
 * data-source join path and its filters, then runs two queries on one connection: one for a tree
 * level and one for the descendants of that level. ComboKpis fetches several charts in parallel
 * and merges them into one result, and two helpers merge global variables and filter hierarchies.
 */
using BLL.Language;
using Messages = BLL.Language.Messages;
using Filter = BLL.Process.Filter;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Web.api;

namespace Web.Areas.Charts.Controllers
{
    /// <summary>
    /// Read-only session access lets ASP.NET run concurrent requests from the same session without
    /// serializing them on the session lock.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class BarChartController : Controller
    {
        // GET: Charts/BarChart
        public ActionResult Index()
        {
            return PartialView();
        }

        /// <summary>
        /// Checks export permission, then fetches rows through ChartDataController.getData, capped
        /// at the exportDataMaxRow setting. It names the file after the chart and its key-value
        /// filters, builds the Excel bytes, logs the elapsed time, caches the file and returns its
        /// GUID for a later Download call.
        /// </summary>
        public async Task<ActionResult> ExportToExcel(ChartInfo ChartInfo = null, int ChartId = -1, int ChartInPageId = -1,
            TableInfo TableInfo = null,
            List<UsersProperty> userVariable = null, List<Filter> otherFilters = null,
            List<UserControlFilter> userControlFilter = null, List<KeyValue> drillDown = null,
            Session.FilterHierarchy filterHierarchy = null)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // Throws rather than returning a result, so no data is fetched for a user without
            // export rights.
            Permissions.HasPermissionForActionWithException(Permissions.ContentsEnum.ReportsAndCharts, ChartId,
                Permissions.ActionEnum.Export, User.Identity.Name, route);
            // Falls back to an empty string when no translated chart name exists, so the later
            // file-name steps never see null.
            string chartName = Messages.GetTraslate(Messages.MessagesEnum.REPORTANDCHARTNAME, ChartId,
                User.Identity.Name) ?? "";

            var timer = System.Diagnostics.Stopwatch.StartNew();

            int rowCount = BLL.Process.GeneralSetting.GetInstance(false).exportDataMaxRow;

            ChartDataModel model = new ChartDataModel()
            {
                ChartInfo = ChartInfo,
                chartId = ChartId,
                ChartInPageId = ChartInPageId,
                TableInfo = TableInfo,
                drillDown = drillDown,
                userControlFilter = userControlFilter,
                userVariable = userVariable,
                otherFilters = otherFilters,
                filterHierarchy = filterHierarchy,
                rowCount=rowCount
            };

            // The returned dictionary is both the data source for the Excel file and the holder of
            // the applied filters under the FinalWhereList key.
            var getDataOutputDic = await new ChartDataController().getData(model);

            // The serialize-then-deserialize round trip turns whatever object the dictionary holds
            // into typed UsersProperty items. A missing key yields an empty list, which leaves the
            // bookmark text empty.
            List<UsersProperty> FinalWhere = !getDataOutputDic.ContainsKey("FinalWhereList")
                ? new List<UsersProperty>()
                : JsonConvert.DeserializeObject<List<UsersProperty>>(
                    JsonConvert.SerializeObject(getDataOutputDic["FinalWhereList"]));

            // Only KeyValueList filters contribute. For example, Caption "City" with values A and
            // B, plus Caption "Year" with value 2020, gives "City_A_B_Year_2020".
            string bookMarkText = string.Join("_",
                FinalWhere.Where(m => m.ValuesType == UsersProperty.ValuesTypeEnum.KeyValueList).Select(m => $"{m.Caption}_{string.Join("_", m.Value)}")
                    .ToList());

            string name = ExcelHelper.getName(chartName);

            // The extension is held aside so the bookmark text goes before it, and the
            // 50-character cap on the next lines applies only to the base name.
            string ext = System.IO.Path.GetExtension(name);
            name = System.IO.Path.GetFileNameWithoutExtension(name) + "_" + bookMarkText;
            name = name.Substring(0, Math.Min(50, name.Length - 1)) + ext;
            // getFile receives the whole getData output dictionary together with the final file
            // name.
            byte[] data = ExcelHelper.getFile(getDataOutputDic, name);

            // Logged after the file is built, so the recorded time covers both the data fetch and
            // the Excel generation.
            await
                LogManager.Instance.LogAsync(this, "Excel", "Export", "Ok", chartName,
                    JsonConvert.SerializeObject(new
                    {
                        time = timer.ElapsedMilliseconds
                    }));

            Guid id = Guid.Empty;
            using (var db = new DashboardAppDataEntities())
            {
                // The GUID is generated here rather than by the database, so it is known as soon
                // as SaveChanges succeeds. Username is stored so that Download can refuse the file
                // to anyone else.
                EDMs.tbl_FileCache fileCache = new EDMs.tbl_FileCache()
                {
                    Name = System.IO.Path.GetFileName(name),
                    Username = User.Identity.Name,
                    Data = data,
                    Date = DateTime.Now,
                    Type = (int)tbl_FileCache.TypeEnum.Excel,
                    GUID = Guid.NewGuid()
                };

                db.tbl_FileCache.Add(fileCache);
                db.SaveChanges();
                id = fileCache.GUID;
            }
            // Forces a garbage collection once the export buffers and the data dictionary are no
            // longer referenced.
            GC.Collect();
            // AllowGet is needed because MVC refuses to return JSON to a GET request without it.
            return Json(new
            {
                guid = id
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Takes the GUID returned by ExportToExcel as text; new Guid throws a FormatException when
        /// the text is not a GUID.
        /// </summary>
        [System.Web.Mvc.HttpGetAttribute]
        public ActionResult Download(string name)
        {
            using (var db = new DashboardAppDataEntities())
            {
                EDMs.tbl_FileCache fileCache = db.tbl_FileCache.FirstOrDefault(f => f.GUID == new Guid(name));

                if (fileCache == null)
                {
                    // The same exception is thrown for an unknown GUID and for another user's
                    // file, so the two cases look identical to the caller.
                    throw new Exception("درخواست شما نامعتبر است");
                }

                // The owner check compares case-insensitively; a null stored Username fails it,
                // because the null-conditional yields null, which is not true.
                if (fileCache.Username?.ToLower().Equals(User.Identity.Name.ToLower()) != true)
                {
                    throw new Exception("درخواست شما نامعتبر است");
                }

                // Each download also purges every cached file older than 30 minutes. The requested
                // file is still served if it is that old, because its bytes are already loaded
                // before it is removed.
                List<EDMs.tbl_FileCache> expiredFiles = db.tbl_FileCache.Where(f => f.Date < DbFunctions.AddMinutes(DateTime.Now, -30))
                    .ToList();

                db.tbl_FileCache.RemoveRange(expiredFiles);
                db.SaveChanges();
                return File(fileCache.Data, "application/octet-stream", fileCache.Name);
            }
        }

        [System.Web.Mvc.HttpPostAttribute]
        public JsonResult getData(ChartInfo ChartInfo = null, string selectedItem = null, bool isUp = false,
            int upLevel = 1, int chartId = -1, int ChartInPageId = -1,
            TableInfo TableInfo = null, List<FilterHierarchyInfo> Filter = null,
            BLL.Process.DataProvider.ResultRow[] resultRows = null,
            Session.FilterHierarchy filterHierarchy = null, bool notEditMode = true, string type = "default", string filterUsername = null, string variableUsername = null)
        {

            return null;


        }
        /// <summary>
        /// Collects the distinct global-variable names used by the chart's hierarchies, series
        /// levels and where-hierarchies, then appends those from the data source's query, keeping
        /// first-seen order. For example, lists [A,B] and [B] plus query variables [C,A] give
        /// [A,B,C]. ChartInfo and model must not be null.
        /// </summary>
        public static List<string> GetGlobalVariableInChart(ChartInfo ChartInfo, DataSourceAddMsOlap model)
        {
            List<HierarchyInfo> hierarchies = new List<HierarchyInfo>();
            if (ChartInfo.Hierarchies != null)
                hierarchies.AddRange(ChartInfo.Hierarchies);
            if (ChartInfo.SeriesLevel != null)
                hierarchies.AddRange(ChartInfo.SeriesLevel);
            if (ChartInfo.Where != null)
                hierarchies.AddRange(ChartInfo.Where);

            //فقط یکبار در کل چارت جستجو برای پیدا کردن متغیرهای گلوبال انجام شود  
            List<string> GlobalVariableInChart = new List<string>();
            // Hierarchies with a null variable list are skipped. Equals is an ordinal,
            // case-sensitive comparison, so "a" and "A" are both kept.
            hierarchies.Select(m => m.GlobalViariable).ToList().ForEach(m =>
            {
                if(m!=null)
                    m.ForEach(n =>
                    {
                        if (GlobalVariableInChart.FindIndex(k => k.Equals(n)) == -1)
                        {
                            GlobalVariableInChart.Add(n);
                        }
                    });
            });

            if (model.GlobalVariableInQuery != null)
            {
                foreach (var item in model.GlobalVariableInQuery)
                {
                    // Query variables are compared and stored as their ToString text.
                    if (GlobalVariableInChart.FindIndex(k => k.Equals(item.ToString())) == -1)
                    {
                        GlobalVariableInChart.Add(item.ToString());
                    }

                }
            }
            return GlobalVariableInChart;
        }

        /// <summary>
        /// Builds the effective filter list from the filters sent by the client. Formulas, sorting,
        /// aggregation and variables come from the matching Orginal hierarchy, and Session members
        /// serve as a fallback. When Current or Orginal is null, Session is returned unchanged,
        /// which may be null.
        /// </summary>
        public List<HierarchyInfo> UpdateGlobalVariableAndUserProperty(List<FilterHierarchyInfo> Current, List<HierarchyInfo> Orginal,List<HierarchyInfo> Session)
        {
            List<HierarchyInfo> list = new List<HierarchyInfo>();
            if(Current!=null && Orginal!=null)
            {
                foreach (var item in Current)
                {
                    HierarchyInfo newDim = new HierarchyInfo();
                    newDim.Name = item.Caption;
                    // Matches a client filter to a definition by comparing the definition's Name
                    // with the filter's Uniquename; the first match wins.
                    HierarchyInfo OrginalDim = Orginal.Where(m => m.Name.Equals(item.Uniquename)).FirstOrDefault();
                    var SessionDim = Session == null ? null : Session.Where(m => m.Name.Equals(item.Uniquename)).FirstOrDefault();
                    if (OrginalDim != null)
                    {
                        newDim.UniqueName = OrginalDim.UniqueName;
                        newDim.aggregation = OrginalDim.aggregation;
                        newDim.formula = OrginalDim.formula;
                        newDim.formula = OrginalDim.formula;
                        newDim.IsNumeric = OrginalDim.IsNumeric;
                        newDim.NumericFilter = OrginalDim.NumericFilter;
                        newDim.sortFormula = OrginalDim.sortFormula;
                        newDim.sortKey = OrginalDim.sortKey;
                        newDim.sortOrder = OrginalDim.sortOrder;
                        newDim.GlobalViariable = OrginalDim.GlobalViariable;
                        newDim.UserProperties = OrginalDim.UserProperties;
                        // When the definition restricts members, any client member outside that
                        // list throws an exception, so the client cannot widen the allowed set. A
                        // null or empty member list imposes no limit.
                        if(OrginalDim.Members != null && OrginalDim.Members.Count > 0 )
                        {
                            if ((item.Members == null ? 0 : item.Members.Select(m => m.Uniquename).Where(m => !OrginalDim.Members.Contains(m)).Count())>0)
                            {
                                throw new Exception("دسترسی غیر مجاز: شما اجازه فیلتر کردن برخی از مقادیر وارد شده را ندارید.");
                            }
                        }
                        // If the user did not filter, session members are used when a session
                        // entry exists, otherwise the original members. If the user filtered, the
                        // client's unique names are used, or the original members when none were
                        // sent. For example, original [a,b,c], filtered to [a], gives [a];
                        // unfiltered with session [b] gives [b].
                        newDim.Members = !item.FilteredMemberByUser ? (SessionDim != null) ?  SessionDim.Members:   OrginalDim.Members : ( item.Members == null ? OrginalDim.Members: item.Members.Select(m => m.Uniquename).ToList() );
                    }
                    else
                    {
                        // Filters with no definition keep only the caption and the client's
                        // members; all other properties stay at their defaults.
                        newDim.Members= item.Members == null ? null : item.Members.Select((m) => { return m.Uniquename; }).ToList();
                    }
                    list.Add(newDim);
                }
                return list;
            }
            return Session;
        }

        /// <summary>
        /// Returns one level of a parent/child tree: the root rows when parent is null, otherwise
        /// the children of parent. Each row comes with its child count and with pairs that map each
        /// returned id to its descendants, or to its direct children only. The response also
        /// carries refresh state, edit permission and the inlined query text.
        /// </summary>
        public async Task<JsonResult> getTreeData(ChartInfo ChartInfo = null, string parent = null, int chartId = -1,
            int ChartInPageId = -1,
            bool notEditMode = true,
            List<UsersProperty> userVariable = null, List<Filter> otherFilters = null,
            List<UserControlFilter> userControlFilter = null, List<KeyValue> drillDown = null)
        {
            #region check edit

            bool EditPermission = false;

            // A chartId of -1 skips the permission checks and leaves EditPermission false.
            if (chartId != -1)
            {
                if (!Permissions.HasPermissionForAction(Permissions.ContentsEnum.ReportsAndCharts, chartId,
                    Permissions.ActionEnum.Show,
                    User.Identity.Name))
                {
                    return Json(new
                    {
                        this_tag_error_chart_is_not_exist = "false",
                        this_label_error_chart_is_not_exist = "Access Denied!"
                    });
                }

                EditPermission = Permissions.HasPermissionForAction(Permissions.ContentsEnum.ReportsAndCharts,
                    chartId, Permissions.ActionEnum.Edit, User.Identity.Name);
            }

            #endregion

            #region getChartInfo

            // Without a usable ChartInfo from the client, the stored definition is loaded. Sending
            // a custom definition requires edit permission or the Design functional permission.
            if (ChartInfo == null || (string.IsNullOrEmpty(ChartInfo.CubeName)))
            {
                ChartInfo = ChartInfo.GetChartInfo(chartId);
            }
            else if (!EditPermission && !Permissions.HasFunctionalPermission(Permissions.BaseAccess.Design, User.Identity.Name))
            {
                return Json(new
                {
                    this_tag_error_chart_is_not_exist = "false",
                    this_label_error_chart_is_not_exist = "Access Denied!"
                });
            }

            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // A non-null result describes a disabled data source and is returned to the client as
            // is.
            object errorDatasource = DataSources.CheckDisableDatasource(ChartInfo, notEditMode, EditPermission, route);
            if (errorDatasource != null)
            {
                return Json(errorDatasource);
            }
            #endregion

            // Each dimension in Detail maps a role ("id", "parent", "name" or "type") to a
            // hierarchy name. The first dimension with a role is used, and a role that is missing
            // or has no matching hierarchy gives null.
            var treeDims = new JavaScriptSerializer().Deserialize<TreeDimentions>(ChartInfo.Detail);
            var id = ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("id"))?.name));
            var parentHierarchy = ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("parent"))?.name));
            var name = ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("name"))?.name));
            var type = ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("type"))?.name));

            // The id and parent roles are required. Name falls back to id, and type is optional:
            // it only adds a column and sets hasParent.
            if (id == null || parentHierarchy == null)
            {
                return Json(new
                    { Edit = EditPermission, this_tag_error_chart_is_not_exist = false, error = "id or parent is null" });
            }

            if (name == null)
            {
                name = id;
            }
            var db = new DashboardAppDataEntities();
            // The data-source row supplies the plain table name used by the child-count subquery
            // and by the descendant query.
            var datasource = db.tbl_DataSources.FirstOrDefault(m => m.Id == ChartInfo.DataSourceId);
            var table = datasource?.TableName;

            // With sortKey NONE the rows sort by the id formula itself, with CUSTOM_FORMULA by
            // sortFormula, and otherwise sortKey is used directly as the sort expression.
            var sortFormula = "0";
            if (id != null)
                sortFormula = id.sortKey.Equals("NONE") ? id.formula :
                    id.sortKey.Equals("CUSTOM_FORMULA") ? id.sortFormula :
                    id.sortKey;

            // Picks the top-level condition when no parent is given: "is null" unless rootId is
            // set to something other than the text "null". In that case it compares against @root,
            // which is bound later.
            string root = "is null";
            if (treeDims?.chartProp?.info?.rootId != null)
            {
                if (treeDims.chartProp.info.rootId.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                {
                    root = "is null";
                }
                else
                {
                    root = " = @root";
                }
            }

            // Filter builders append [name, value, optional type] entries here, and each entry is
            // later bound as a SqlParameter.
            var expParam = new List<string[]>();

            #region add backend filters

            BLL.Process.DataProvider.FilterException filterException =
                new JavaScriptSerializer().Deserialize<BLL.Process.DataProvider.FilterException>(ChartInfo.Detail);
            List<UsersProperty> FinalWhere = ChartDataController.getGlobalFilters(otherFilters, userControlFilter, false,
                ChartInfo, ChartInPageId, User.Identity.Name, filterException);

            List<HierarchyInfo> hierarchies = new List<HierarchyInfo>();
            if (ChartInfo.Hierarchies != null)
                hierarchies.AddRange(ChartInfo.Hierarchies);
            if (ChartInfo.SeriesLevel != null)
                hierarchies.AddRange(ChartInfo.SeriesLevel);
            // Gathers the data-source ids referenced by the hierarchy formulas. When none are
            // found, it uses the chart's own data source so the FROM clause always has a table.
            List<int> allDs = new List<int>();
            hierarchies.ForEach(m => allDs.AddRange(TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2));
            allDs = allDs.Distinct().ToList();
            if (allDs.Count == 0) allDs.Add((int)datasource.Id);

            var conditions = GetTableResult.GetWhereConditionsList(ChartInfo, User.Identity.Name,
                new Stack<KeyValue>(), FinalWhere, userVariable, allDs);

            // Splits the conditions by the sources they reference. For example, with allDs [3], a
            // condition on [3] goes straight into WHERE, while one on [3,7] joins a group keyed
            // "3, 7" and is handled through a filter join.
            var conditionSources = conditions.Select(m => new { where = m, datasources = TableFromPivot.GetDatasourceInFormulaInt(m.Key) }).ToList();

            var otherSourceConditions = conditionSources.Where(m => m.datasources.Item2.Except(allDs).Count() > 0);

            var ownSourceConditions = conditionSources.Where(m => m.datasources.Item2.Except(allDs).Count() == 0);
            var ownConditions = ownSourceConditions.Select(m => m.where).ToList();

            var otherSourceGroups = otherSourceConditions.GroupBy(m => string.Join(", ", m.datasources.Item2)).Select(m => m.Select(n => new WhereList { WhereExpression = n.where, innerDatasources = n.datasources.Item2 }).ToList()).ToList(); 

            // Builds the join chain over the relation path. Only the first step writes the left
            // table; each step then adds "JOINTYPE [table] as [idN] On conditions". The [idN]
            // aliases match the [idN]. prefixes used inside the formulas.
            var joinClauses = DatasourceColumnsInterRelation.GetInstance().GetPath(allDs).Select((m, mIndex) => string.Format("{0} {4} [{1}] as [id{2}] On {3}",
                mIndex != 0 ? "" : "[" + db.tbl_DataSources.Find(m.Left).TableName + "] as [id" + m.Left + "]",
                db.tbl_DataSources.Find(m.Right).TableName, m.Right,
                string.Join(" AND ", m.Conditions.Select(n => $"{n.LeftFormula} {n.operand} {n.RightFormula}")),
                m.JoinType)).ToList();

            // Element 1 of each filter join is placed before the main SELECT (ahead of the ";"),
            // element 3 becomes an extra AND condition, and null results are dropped.
            var filterJoins = otherSourceGroups.Select((m, i) => GetTableResult.GetFilterInnerJoin( m, allDs, db, "filter_" + i,expParam)).Where(m => m != null).ToList();

            var innerJoinPivot = string.Join("", filterJoins.Select(m => m[1]).ToList());

            var fromClause = "";
            // A single source becomes one aliased table; several sources use the join chain built
            // above.
            if (allDs.Count == 1)
            {
                fromClause = "[" + db.tbl_DataSources.Find(allDs.First()).TableName + "] AS [id" + allDs.First() + "]";
            }
            else
            {
                fromClause = string.Join(" ", joinClauses);
            }

            var extraFilter =
                filterJoins.Count > 0
                    ? " and " + string.Join(" and ",
                          filterJoins.Select(m => m[3]).ToList())
                      : "";

            // Each remaining condition is rendered as its parts joined by its own operator, and
            // blank results are dropped. Conditions "x=1" and "y=2" end up in the query as " and
            // (x=1 ) AND ( y=2)".
            var exceptfilterslist = ownConditions.Select(m => { var tt = GetTableResult.GetUserPropertyCondition(m, expParam, m.Key, "");  return string.Join(" "+tt.op+" ",tt.list); }).Where(m => !string.IsNullOrEmpty(m?.Trim())).ToList();
            var queryFilters = string.Join(" ) AND ( ", exceptfilterslist);
 
            // Selects id, parent, the optional name and type, and a child count. The count's
            // subquery reads the unaliased table, so the [idN]. prefix is stripped from the parent
            // formula, turning "[id5].[ParentId]" into "[ParentId]".
            var SqlQuery = string.Format(
                "{9};SELECT {0}, {1} {2} {3} ,(SELECT COUNT(*) FROM {10} WHERE {7} = {0}) \r\n" +
                "                FROM {4}  WHERE {1} {5} {11} {8}",
                id.formula, parentHierarchy.formula, name == null ? "" : ", " + name.formula,
                type == null ? "" : ", " + type.formula,
                fromClause,
                (parent == null ? root : " = @parent") + extraFilter, ChartInfo.DataSourceId,
                Regex.Replace(parentHierarchy.formula, "\\[id\\d+\\]\\.", ""),
                string.IsNullOrEmpty(sortFormula) ? "" : " ORDER BY " + sortFormula + " " + id.sortOrder, innerJoinPivot, table,
                string.IsNullOrEmpty(queryFilters) ? "" : " and (" + queryFilters + ")"
            );

            #endregion

            bool isFresh = true;
            RefreshManager manager = RefreshManager.GetInstance();

            RefreshManager.Request refreshResponse = await manager.Refresh(new RefreshManager.Request()
            {
                DatasourceId = (long)ChartInfo.DataSourceId,
                Datasource = datasource,
                SessionUsername = User.Identity.Name
            }, false, LogManager.GetRouteInfo(this));

            // isFresh is false whenever the refresh call returns no Times.
            if (refreshResponse?.Times == null)
            {
                isFresh = false;
            }
            // Both queries run on this one raw ADO.NET connection, which uses the Entity Framework
            // context's connection string.
            var conn = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);
            conn.Open();
            var cmd = new SqlCommand(SqlQuery, conn);

            foreach (var item in expParam)
            {
                // An entry whose third element is "float" is bound as Float; all other entries are
                // bound as NVarChar.
                var param = new SqlParameter(item[0], item.Length == 3 && item[2].Equals("float") ? System.Data.SqlDbType.Float : System.Data.SqlDbType.NVarChar);
                param.Value = item[1];
                cmd.Parameters.Add(param);
            }

            if (parent != null)
            {
                // The parent value is typed as Float or NVarChar according to whether the parent
                // hierarchy is numeric.
                var param = new SqlParameter("@parent", parentHierarchy.IsNumeric ? System.Data.SqlDbType.Float : System.Data.SqlDbType.NVarChar);
                param.Value = parent;
                cmd.Parameters.Add(param);
            }
            else if (root == " = @root")
                cmd.Parameters.AddWithValue("@root", treeDims.chartProp.info.rootId);
            // The command was built from the parameterized text before this loop; the copy with
            // inlined values only fills the q field of the response.
            foreach (var item in expParam)
            {
                SqlQuery = SqlQuery.Replace(item[0], "N'" + item[1] + "'");
            }

            // Every column is read as a string, so DBNull becomes an empty string. Columns come in
            // the order id, parent, optional name, optional type, then child count.
            var cmdExecute = cmd.ExecuteReader();
            List<List<string>> values = new List<List<string>>();
            List<string> value = new List<string>();


            while (cmdExecute.Read())
            {
                value = new List<string>();
                for (int i = 0; i < cmdExecute.FieldCount; i++)
                {
                    value.Add(cmdExecute[i].ToString());
                }
                values.Add(value);
            }
            cmdExecute.Close();

            // A recursive CTE starts from the ids just read and tags each row with its starting id
            // as root, then walks down by matching parent to id. With id 1, child 2 and grandchild
            // 3, it yields (1,1), (1,2) and (1,3). Ids are deduplicated and their quotes doubled,
            // and an empty first read gives IN('').
            var SqlQueryJustId = string.Format("WITH cte AS \r\n" +
                                                "(\r\n" +
                                                "SELECT {0} as id , {0} as root \r\n" +
                                                "FROM {2} AS [id{3}] \r\n" +
                                                "WHERE {0} in({4})\r\n" +
                                                "UNION all\r\n" +
                                                "SELECT {0}, c.root\r\n" +
                                                "FROM {2} AS [id{3}] JOIN cte c ON {1} = c.id\r\n" +
                                                ")\r\n" +
                                                "SELECT root, id\r\n" +
                                                "FROM cte",
                id.formula, parentHierarchy.formula, table, ChartInfo.DataSourceId,
                values?.Count == 0 ? "''" : string.Join(", ", values.Where(m => !string.IsNullOrEmpty(m[0])).Select(m => "N'" + m[0].Replace("'", "''") + "'").Distinct().ToList())
            );
            // In this mode only one level is returned: (parent, child) pairs for rows whose parent
            // is one of the ids, without the ids themselves.
            if (treeDims?.chartProp?.info?.justFilterDirectChild == true)
            {
                SqlQueryJustId = string.Format("\r\n" +
                                                "SELECT  {1} root, {0} id \r\n" +
                                                "FROM {2} AS [id{3}] where {1} IN({4})\r\n",
                id.formula, parentHierarchy.formula, table, ChartInfo.DataSourceId,
                values?.Count == 0 ? "''" : string.Join(", ", values.Where(m => !string.IsNullOrEmpty(m[0])).Select(m => "N'" + m[0].Replace("'", "''") + "'").Distinct().ToList())
            );
            }
            cmd = new SqlCommand(SqlQueryJustId, conn);
            if (parent != null)
            {
                var param = new SqlParameter("@parent", parentHierarchy.IsNumeric ? System.Data.SqlDbType.Float : System.Data.SqlDbType.NVarChar);
                param.Value = parent;
                cmd.Parameters.Add(param);
            }

            cmdExecute = cmd.ExecuteReader();
            List<List<string>> values2 = new List<List<string>>();
            value = new List<string>();


            while (cmdExecute.Read())
            {
                value = new List<string>();
                for (int i = 0; i < cmdExecute.FieldCount; i++)
                {
                    value.Add(cmdExecute[i].ToString());
                }
                values2.Add(value);
            }
            cmdExecute.Close();


            conn.Close();

            var pc = new PersianCalendar();
            // dif is the number of seconds since the last refresh, or -1 if there has been none.
            // The date parts use the Persian calendar.
            var dif = datasource.LastRefresh == null ? -1 : (DateTime.Now - (DateTime)datasource.LastRefresh).TotalSeconds;
            var last = new
            {
                year = pc.GetYear(datasource.LastRefresh ?? DateTime.Now),
                month = pc.GetMonth(datasource.LastRefresh ?? DateTime.Now),
                day = pc.GetDayOfMonth(datasource.LastRefresh ?? DateTime.Now),
                hour = pc.GetHour(datasource.LastRefresh ?? DateTime.Now),
                minutes = pc.GetMinute(datasource.LastRefresh ?? DateTime.Now),
                second = pc.GetSecond(datasource.LastRefresh ?? DateTime.Now),
                difBaseSecond = dif
            };


            // The success flag is true here, while the early error responses set it to false or
            // "false". ds2 holds the root/id pairs from the second query.
            return Json(new
            {
                this_tag_error_chart_is_not_exist = true,
                ds = values,
                hasParent = type != null,
                q = SqlQuery,
                Edit = EditPermission,
                title = ChartInfo.Title,
                description = ChartInfo.Description,
                isFresh = isFresh,
                last = datasource.LastRefresh != null ? last : null,
                treeBy = id.Name,
                this_tag_source_name = datasource.Id,
                this_tag_chart_Id = ChartInfo.Id,
                dates = refreshResponse?.Times,
                this_tag_chart_lastPreperationDateException = refreshResponse?.ExceptionMessage,
                ds2 = values2,
                disableFilter = filterException?.filterException?.disableFilter ?? false,
                relatedD = DatasourceColumnsInterRelation.GetInstance().GetRelatedDatasourceNew((int)datasource.Id)
            }
            , JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Fetches every selected chart on its own thread and waits for all of them. The result
        /// with the longest series data is used as the template, and its title, matrix and series
        /// are replaced with the combined output of ComboKpi. Returns null when Detail has no
        /// selected charts.
        /// </summary>
        public JsonResult ComboKpis(ChartInfo chartInfo, string filterUsername = null, string variableUsername = null)
        {
            // Serves only as the shape template that DeserializeAnonymousType fills from Detail.
            var comboFormat = new
            {
                combo = new Combo(),
                size = ""
            };
            var deserialized = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(chartInfo.Detail, comboFormat);
            var list = deserialized?.combo?.selectedChart;
            if (list != null)
            {
                // Each thread writes only its own index, so the results keep the order of
                // selectedChart without locking.
                var AllResult = new JsonResult[list.Count];
                var threads = list.Select((m, idx) =>
                {
                    Thread Thread = new Thread(() =>
                    {
                        JsonResult newres = getData(chartId: m.Id, filterUsername: filterUsername, variableUsername: variableUsername);
                        AllResult[idx] = newres;
                    });
                    Thread.Start();
                    return Thread;
                }).ToList();

                // All threads are joined before any result is read.
                threads.ForEach(m => m.Join());

                // Every result must contain "series", or the whole call throws. With data lengths
                // 3, 5 and 5, max is 5 and the first result of length 5 becomes the template.
                var max = AllResult.Max((JsonResult m) =>
                {
                    var o = (Dictionary<string, object>)m.Data;
                    if (!o.ContainsKey("series"))
                    {
                        throw new SolmerioException("نوع نمودار نامرتبط است", "تنها نمودارهای تجمیعی در این حالت پشتیبانی می\u200Cشوند");
                    }
                    return ((object[])((Dictionary<string, object>)(o["series"]))["data"]).Length;
                });

                var resultTable = AllResult.First(m => ((object[])((Dictionary<string, object>)(m.Data as Dictionary<string, object>)["series"])["data"]).Length == max);

                var resultDic = resultTable.Data as Dictionary<string, object>;

                // Keys are removed before being added because Dictionary.Add throws on an existing
                // key. The title is the chart's own title, or else the combo's title.
                if (resultDic.ContainsKey("title"))
                    resultDic.Remove("title");
                resultDic.Add("title", chartInfo.Title ?? deserialized?.combo?.title);

                var comboResult = new ComboKpi().combineResultBaseOnString(AllResult.ToList(), deserialized?.combo);

                if (resultDic.ContainsKey("series"))
                    resultDic.Remove("series");

                if (resultDic.ContainsKey("matrix"))
                    resultDic.Remove("matrix");
                resultDic.Add("matrix", comboResult["matrix"]);

                // Series is rebuilt from just the combined data and labels.
                var combinedataDic = new Dictionary<string, object>();
                combinedataDic.Add("data", comboResult["data"]);
                combinedataDic.Add("labels", comboResult["labels"]);
                resultDic.Add("series", combinedataDic);
                resultTable.Data = resultDic;

                return resultTable;

            }
            return null;
        }

        /// <summary>
        /// Gives the shape of the Detail JSON that getTreeData reads; the lowercase property names
        /// match the JSON keys. rootId is either the text "null" or a root value, and
        /// justFilterDirectChild switches the descendant query to direct children only.
        /// </summary>
        public class TreeDimentions
        {
            public ChartProp chartProp { get; set; }

            public class ChartProp
            {
                public List<Dimensions> dimensions { get; set; }
                public Info info { get; set; }

                public class Dimensions
                {
                    public string name { get; set; }
                    public string type { get; set; }
                }

                public class Info
                {
                    public string rootId { get; set; }
                    public bool justFilterDirectChild { get; set; }
                }
            }
        }
    }
}
