/*
 * Serves chart endpoints: Excel export of chart data through a per-user file cache, download of
 * those cached files, collection of the global variable names a chart uses, and tree chart data
 * built as raw SQL. ExportToExcel gets the data from ChartDataController.getData, builds a
 * workbook, stores it in tbl_FileCache and returns its GUID; the client must then call Download
 * with that GUID as the same user. Download also deletes cache rows older than 30 minutes.
 * getTreeData reads the tree's dimension mapping from the chart's Detail JSON, joins the data
 * sources its formulas use and turns global and user filters into SQL fragments whose parameters
 * go into one shared list. It then runs two queries: one for the nodes under the requested parent,
 * and one that maps each returned node to its descendants.
 */
using BLL.Log;
using BLL.Process.HierarchyManagement;
using Microsoft.AnalysisServices.AdomdClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Web.Http;
using Microsoft.AnalysisServices.Tabular;
using Newtonsoft.Json;
using BLL.Attributes;
using BLL.Log;
using BLL.Process;
using BLL.Process.DataProvider;
using BLL.Process.DataSource;
using BLL.Process.CubeExtensions;
using WebGrease.Css.Extensions;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DevExpress;
using BLL.Process.DiscrepancyAdjustment;
using BLL.Process.GoalTable;
using BLL.Process.HierarchyKeyResult;
using BLL.Process.Nrb;
using BLL.Process.ProcessFormulaInfo;
using BLL.Process.RealtimeTable;
using BLL.Process.Session;
using BLL.Process.Tasks;
using System.Globalization;
using Web.api.Product;
using static Web.api.LogsController;
using System.Diagnostics;

using WebGrease.Css.Extensions;
using PersianCalendar = System.Globalization.PersianCalendar;
using static BLL.Process.DataProvider.TableForm.TableFromPivot;
using EDMs;
using System.Collections;
using System.Web.Security;
using System.Web.Script.Serialization;
using Web.api.Samples;
using Exceptions = BLL.Process.DataProvider.Exceptions;
using System.Threading.Tasks;
using System.IO.Compression;
using System.IO;
using System.Web;
using BLL.Process.DataSource;
using BLL.Language;
using Messages = BLL.Language.Messages;
using System.Net.Mail;

namespace Web.api
{
    /// <summary>
    /// Web API controller for chart export and tree data. Every action reads the caller from
    /// User.Identity.Name, both for permission checks and to tie cached files to their owner.
    /// </summary>
    public class BarChartController : ApiController
    {
        /// <summary>
        /// برای اکسل گرفتن از جدول
        /// </summary>
        public class ExportModel
        {
            /// <summary>
            /// Chart definition passed on unchanged to ChartDataController.getData; the export
            /// never reads it itself.
            /// </summary>
            public ChartInfo ChartInfo { get; set; }
            /// <summary>
            /// Defaults to -1 when the client sends no id; this value still goes into the
            /// permission check and the chart name lookup.
            /// </summary>
            public int ChartId { get; set; } = -1;
            public int ChartInPageId { get; set; }
            public TableInfo TableInfo { get; set; }
            public List<BLL.Security.UsersProperty> userVariable { get; set; }
            public List<Filter> otherFilters { get; set; }
            public List<UserControlFilter> userControlFilter { get; set; }
            public List<KeyValue> drillDown { get; set; }
            public FilterHierarchy filterHierarchy { get; set; }
        }

        /// <summary>
        /// Two-step export: this action stores the workbook and returns only a GUID, and the
        /// browser then fetches the bytes through Download.
        /// </summary>
        [System.Web.Http.HttpPost]
        [Web.WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> ExportToExcel(ExportModel model)
        {
            var RouteInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // Throws when the user lacks the permission, so nothing below runs for an unauthorised
            // caller.
            BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.ContentsEnum.ReportsAndCharts, model.ChartId, (int)BLL.Security.enProgs.chartContent, User.Identity.Name, RouteInfo);
            // The translated chart name, or an empty string when none exists, is the base of the
            // file name and the label in the log entry.
            var chartName = Messages.GetTraslate(
              BLL.Process.Session.TranslateEntityName.tbl_Charts,
              model.ChartId, User.Identity.Name) ?? "";

            Stopwatch timer = Stopwatch.StartNew();

            // The row cap from general settings is passed to getData as rowCount, so an export
            // never asks for more rows than this setting.
            int maxRowCount = BLL.Process.GeneralSetting.GetInstance().exportDataMaxRow;
            ChartDataModel ChartDataModel = new ChartDataModel()
            {
                ChartInfo = model.ChartInfo,
                chartId = model.ChartId,
                ChartInPageId = model.ChartInPageId,
                TableInfo = model.TableInfo,
                drillDown = model.drillDown,
                userControlFilter = model.userControlFilter,
                userVariable = model.userVariable,
                otherFilters = model.otherFilters,
                filterHierarchy = model.filterHierarchy,
                rowCount = maxRowCount,
            };
            // The result is a keyed collection. Besides the data rows it may hold
            // "FinalWhereList", the user property filters that were actually applied.
            var result = await new ChartDataController().getData(ChartDataModel);



            // The entry comes back as a loosely typed object. Serializing it and deserializing it
            // again turns it into a typed list, and a missing key gives an empty list.
            List<BLL.Security.UsersProperty> FinalWhereList = result.ContainsKey("FinalWhereList") ? JsonConvert.DeserializeObject<List<BLL.Security.UsersProperty>>(JsonConvert.SerializeObject(result["FinalWhereList"]))
                : new List<BLL.Security.UsersProperty>();
            // Only many-to-many properties go into the file name. For example, Caption "Region"
            // with values A and B gives "Region_A_B", and several properties are joined with "_".
            var where = string.Join("_", FinalWhereList.Where(m => m.ValuesType == (int)BLL.Security.propType.m2m).Select(m => string.Format("{0}_{1}", m.Caption, string.Join("_", m.Value))).ToList());


            var name = BLL.Process.ExcelHelper.getName(chartName);


            // The extension is taken off and put back after the filter suffix, so the suffix lands
            // before it and the length limit only applies to the base name.
            String fileExtension = Path.GetExtension(name);

            name = Path.GetFileNameWithoutExtension(name);
            name = name + "_" + where;
            name = name.Substring(0, Math.Min(50, name.Length - 1)) + fileExtension;

            // Builds the file bytes from the whole getData result; name is passed in as the
            // workbook's file name.
            var data = BLL.Process.ExcelHelper.getFile(result, name);
            // Logs the elapsed export time in milliseconds under the key a1.
            await BLL.Log.LogManager.Instance.Log(this, "Excel", "Export", "Ok", chartName, JsonConvert.SerializeObject(
                new
                {
                    a1 = timer.ElapsedMilliseconds,
                }), null);
            // Stays Guid.Empty only if the insert below throws, in which case the action fails and
            // returns nothing.
            var cacheGuid = Guid.Empty;
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // The stored row keeps the owner's username, which Download compares before it
                // serves the file. Its Date is what the 30-minute cleanup uses.
                var fileCache = new tbl_FileCache()
                {
                    Name = Path.GetFileName(name),
                    Username = User.Identity.Name,
                    Data = data,
                    Date = DateTime.Now,
                    Type = (int)BLL.Process.Export.enFileCacheType.excel,
                    GUID = Guid.NewGuid(),
                };
                db.tbl_FileCache.Add(fileCache);
                db.SaveChanges();

                // add cache info to result in order to retrieve for future download requests
                cacheGuid = fileCache.GUID;
            }
            GC.Collect();
            // Only the GUID reaches the client. The file bytes are sent later by Download.
            return Ok(new
            {
                response = cacheGuid,
            });

        }
        /// <summary>
        /// name must be the GUID from ExportToExcel. new Guid throws a FormatException for text
        /// that is not a GUID.
        /// </summary>
        [System.Web.Http.HttpGet]
        public HttpResponseMessage Download(string name)
        {

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Looks the file up by GUID alone; ownership is checked on the next lines.
                var fileCache = db.tbl_FileCache.FirstOrDefault(f => f.GUID == new Guid(name));

                if (fileCache == null) { throw new Exception("درخواست شما نامعتبر است"); }
                // The owner is compared without regard to case. A row with a null Username makes
                // the comparison null rather than true, so it is rejected.
                if (fileCache.Username?.ToLower().Equals(User.Identity.Name.ToLower()) != true)
                {
                    throw new Exception("درخواست شما نامعتبر است");
                }

                // clear all old cache
                var removeList = db.tbl_FileCache.Where(f => f.Date < System.Data.Entity.DbFunctions.AddMinutes(DateTime.Now, -30)).ToList();
                // Removes every cache row older than 30 minutes, from any user. If the requested
                // row is among them it is deleted too, but its bytes were already loaded above and
                // are still returned.
                db.tbl_FileCache.RemoveRange(removeList);
                db.SaveChanges();

                // return cached file
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(fileCache.Data)
                };
                // Sending it as an attachment with the stored name makes the browser save the file
                // rather than show it.
                result.Content.Headers.ContentDisposition =
                    new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = fileCache.Name
                    };
                result.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");

                return result;
            }

        }

        /// <summary>
        /// Collects the distinct global variable names that a chart's hierarchies and its data
        /// source query refer to, in order of first appearance.
        /// </summary>
        public static List<string> GetGlobalVariableInChart(BLL.Process.ChartInfo ChartInfo, BLL.Process.DataSource.DataSourceAddMsOlap model)
        {
            // Combines the chart's dimension, series and where hierarchies into one list; any
            // group that is null is skipped.
            List<BLL.Process.HierarchyInfo> hierarchies = new List<BLL.Process.HierarchyInfo>();
            if (ChartInfo.Hierarchies != null)
                hierarchies.AddRange(ChartInfo.Hierarchies);
            if (ChartInfo.SeriesLevel != null)
                hierarchies.AddRange(ChartInfo.SeriesLevel);
            if (ChartInfo.Where != null)
                hierarchies.AddRange(ChartInfo.Where);
            List<string> GlobalVariableInChart = new List<string>();
            // Hierarchies with a null GlobalViariable list are skipped. Names are added only when
            // not already present, so a name used in several hierarchies appears once.
            hierarchies.Select(m => m.GlobalViariable).ToList().ForEach(m =>
            {
                if (m != null)
                    m.ForEach(n =>
                    {
                        if (GlobalVariableInChart.FindIndex(k => k.Equals(n)) == -1)
                            GlobalVariableInChart.Add(n);
                    });
            });
            // Names from the data source query are compared and stored as strings, after the
            // chart's own names.
            if (model.GlobalVariableInQuery != null)
            {
                foreach (var item in model.GlobalVariableInQuery)
                {
                    if (GlobalVariableInChart.FindIndex(k => k.Equals(item.ToString())) == -1)
                        GlobalVariableInChart.Add(item.ToString());
                }
            }
            return GlobalVariableInChart;

        }

        #region getTreeData
        //در این متد با کمک موجودیت شارت و درخت ها محل قرارگیری گره های درختی در نمودار موردنظر تشخیص داده می شود
        //این درخت بر اساس محل قرارگیری شان در قالب لیست تسویتد بندی می گردند
        //سپس با در نظر گرفتن شماره دیتاسورس از اینتر رلیشن ها استفاده گردیده و جدول مورد نظر بین دیتاسورس ها تشکیل می شود

        public class TreeModel
        {
            /// <summary>
            /// -1 means no saved chart: the permission checks are skipped, and ChartInfo must be
            /// supplied or it is loaded with id -1.
            /// </summary>
            public int chartId { get; set; } = -1;
            public ChartInfo ChartInfo { get; set; }
            /// <summary>
            /// Parent node key whose children are requested. When null, the query returns top-level
            /// nodes: parent null, or parent equal to the configured rootId.
            /// </summary>
            public string parent { get; set; }
            public int ChartInPageId { get; set; } = -1;
            public List<BLL.Security.UsersProperty> userVariable { get; set; }
            public List<BLL.Process.Filter> otherFilters { get; set; }
            public List<BLL.Process.UserControlFilter> userControlFilter { get; set; }
            public List<KeyValue> drillDown { get; set; }
            /// <summary>
            /// Passed to CheckDisableDatasource together with the edit permission.
            /// </summary>
            public bool notEditMode { get; set; } = true;
        }

        /// <summary>
        /// Shape of the JSON in ChartInfo.Detail that maps the tree roles id, parent, name and type
        /// to hierarchy names.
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
                    /// <summary>
                    /// When true, the second query returns only direct children of the returned
                    /// nodes instead of all their descendants.
                    /// </summary>
                    public bool justFilterDirectChild { get; set; }
                }

            }
        }

        /// <summary>
        /// Returns one level of a tree chart together with child counts and descendant mappings.
        /// Denied requests get an object with hasAccess "false" rather than an HTTP error.
        /// </summary>
        [System.Web.Http.HttpPost]
        public async Task<IHttpActionResult> getTreeData(TreeModel model)
        {
            bool EditPermission = false;
            // Saved charts need Show permission; Edit permission is only recorded here and used
            // below.
            if (model.chartId != -1)
            {
                if (!BLL.Security.Permissions.HasPermissionForAction(BLL.Security.Permissions.ContentsEnum.ReportsAndCharts, model.chartId, BLL.Security.Permissions.ActionEnum.Show, User.Identity.Name, null))
                    return Ok(new
                    {
                        hasAccess = "false",
                        message = "Access Denied!"
                    });
                EditPermission = BLL.Security.Permissions.HasPermissionForAction(BLL.Security.Permissions.ContentsEnum.ReportsAndCharts, model.chartId, BLL.Security.Permissions.ActionEnum.Edit, User.Identity.Name, null);
            }

            // A stored chart is loaded when the client sent no usable definition. A
            // client-supplied definition requires Edit permission on the chart or the Design
            // permission.
            if (model.ChartInfo == null || String.IsNullOrEmpty(model.ChartInfo.CubeName))
                model.ChartInfo = BLL.Process.ChartInfo.GetChartInfo(model.chartId);
            else if (!EditPermission && !BLL.Security.Permissions.HasFunctionalPermission(BLL.Security.Permissions.BaseAccess.Design, User.Identity.Name))
                return Ok(new
                {
                    hasAccess = "false",
                    message = "Access Denied!"
                });

            BLL.Log.LogManager.RouteInfo RouteInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // A non-null return is a ready response, for example when the data source is disabled,
            // and it is sent back unchanged.
            dynamic returnCheckDatasource = BLL.Process.DataSources.CheckDisableDatasource(model.ChartInfo, model.notEditMode, EditPermission, RouteInfo);
            if (returnCheckDatasource != null)
            {
                return Ok(returnCheckDatasource);
            }


            TreeDimentions treeDims = new JavaScriptSerializer().Deserialize<TreeDimentions>(model.ChartInfo.Detail);

            // Each tree role is found by looking up the dimension with that type, then the
            // hierarchy with that dimension's name; a missing role gives null.
            HierarchyInfo id = model.ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("id"))?.name));

            HierarchyInfo parent = model.ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("parent"))?.name));

            HierarchyInfo name = model.ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("name"))?.name));

            HierarchyInfo type = model.ChartInfo.Hierarchies.FirstOrDefault(m => m.Name.Equals(treeDims.chartProp.dimensions.FirstOrDefault(n => n.type.Equals("type"))?.name));
            // id and parent are required to build the query. name falls back to id, and type is
            // optional, so its absence only sets hasRoot to false.
            if (id == null || parent == null)
            {
                return Ok(new
                {
                    hasAccess = EditPermission,
                    hasData = false,
                    message = "id or parent is null"
                });
            }
            if (name == null)
                name = id;
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var datasource = db.tbl_DataSources.FirstOrDefault(m => m.Id == model.ChartInfo.DataSourceId);
            var table = datasource?.TableName;
            // Fallback sort is column 0, used only when id is null. Otherwise sortKey "NONE" sorts
            // by the id formula, "CUSTOM_FORMULA" by sortFormula, and any other value is used as
            // the sort expression itself.
            string sortBy = "0";
            if (id != null)
            {
                sortBy = id.sortKey.Equals("NONE") ? id.formula : id.sortKey.Equals("CUSTOM_FORMULA") ? id.sortFormula : id.sortKey;
            }

            string parentSql = "is null";
            if (treeDims?.chartProp?.info?.rootId != null)
            {
                if (treeDims.chartProp.info.rootId.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                {
                    parentSql = "is null";

                }
                else
                    parentSql = " = @root";
            }

            // Shared parameter list filled by the filter builders below. Each entry is name, value
            // and, optionally, "float" to mark a numeric parameter.
            List<string[]> expParam = new List<string[]>();

            // The same Detail JSON is read a second time, here for the chart's filter exception
            // settings, which are passed to getGlobalFilters and reported as disableFilter.
            var filterException = new JavaScriptSerializer().Deserialize<BLL.Process.DataProvider.FilterException>(model.ChartInfo.Detail);
            var where = ChartDataController.getGlobalFilters(model.otherFilters, model.userControlFilter, false, model.ChartInfo, model.ChartInPageId, User.Identity.Name, filterException, null);



            List<HierarchyInfo> hierarchies = new List<HierarchyInfo>();
            if (model.ChartInfo.Hierarchies != null)
                hierarchies.AddRange(model.ChartInfo.Hierarchies);
            if (model.ChartInfo.SeriesLevel != null)
                hierarchies.AddRange(model.ChartInfo.SeriesLevel);

            // Gathers the data source ids referenced in the dimension and series formulas; Item2
            // holds the ids as integers.
            List<int> allDs = new List<int>();
            hierarchies.ForEach(m =>
            {
                allDs.AddRange(TableFromPivot.GetDatasourceInFormulaInt(m.formula).Item2);
            });
            allDs = allDs.Distinct().ToList();
            // Formulas with no data source reference fall back to the chart's own data source, so
            // the FROM clause always has at least one table.
            if (allDs.Count == 0)
                allDs.Add((int)datasource.Id);

            // Each where condition is paired with the data source ids found in its key, so it can
            // be placed on the main join or in a separate filter join.
            var conditions = BLL.Process.GetTableResult.GetWhereConditionsList(model.ChartInfo, User.Identity.Name, new Stack<KeyValue>(), where, model.userVariable, allDs).Select(
                m => new { where = m, datasources = TableFromPivot.GetDatasourceInFormulaInt(m.Key) }
              ).ToList();

            // Conditions whose sources all belong to the main join go straight into the WHERE
            // clause. The rest are grouped by the same set of sources, for example "3, 7", so each
            // group gets one filter join.
            var ownConditions = conditions.ToList().Where(m => m.datasources.Item2.Except(allDs).Count() == 0).Select(m => m.where).ToList();
            var otherSourceGroups = conditions.ToList().Where(m => m.datasources.Item2.Except(allDs).Count() > 0).GroupBy(
                          m => string.Join(", ", m.datasources.Item2)
                      ).Select(m => m.Select(n => new WhereList()
                      {
                          WhereExpression = n.where,
                          innerDatasources = n.datasources.Item2
                      }).ToList()).ToList();

            // Builds the join chain between the data sources along the stored relation path. Only
            // the first segment writes its left table, and each table is aliased [idN] after its
            // data source id, as the formulas expect.
            var innerJoin = BLL.Process.DatasourceColumnsInterRelation.GetInstance().GetPath(allDs, null, db).Select((m, mIndex) =>
             string.Format("{0} {4} [{1}] as [id{2}] On {3}", mIndex == 0 ? string.Format("[{0}] as [id{1}]", db.tbl_DataSources.Find(m.Left).TableName, m.Left) : "", db.tbl_DataSources.Find(m.Right).TableName, m.Right
             , string.Join(" AND ", m.Conditions.Select(n => string.Format("{0} {1} {2}", n.LeftFormula, n.operand, n.RightFormula))), m.JoinType)
             ).ToList();

            // Each group of foreign-source filters becomes a filter built with the alias prefix
            // filter_0, filter_1 and so on. Null results are dropped.
            var filters = otherSourceGroups.Select((m, i) => GetTableResult.GetFilterInnerJoin(m, allDs, db, "filter_" + i, expParam)).Where(m => m != null).ToList();

            // Element 1 of each filter is text placed before the main SELECT; element 3 is a
            // condition added to its WHERE clause.
            var innerJoinFiltersQuery = string.Join(
                   "",
                   filters.Select(m => m[1]).ToList());
            string innerJoinQuery = "";
            // A single source needs no join, only its table with the alias the formulas use.
            if (allDs.Count == 1)
                innerJoinQuery = "[" + db.tbl_DataSources.Find(allDs.First()).TableName + "] AS [id" + allDs.First() + "]";
            else
                innerJoinQuery = string.Join(" ", innerJoin);
            string dimWhereStr = "";
            if (filters.Count > 0)
                dimWhereStr = " and " + string.Join(" and ", filters.Select(m => m[3]).ToList());

            // Each own condition is turned into a group of clauses joined by its operator; the
            // results are awaited one by one and empty groups are dropped. The groups are then
            // wrapped as "( a ) AND ( b )" inside the outer parentheses added below.
            string ownConditionsSql = string.Join(" ) AND ( ", ownConditions.Select(async m =>
            {
                var res = await GetTableResult.GetUserPropertyCondition(m, expParam, key: (m.Key));
                return string.Join(" " + res.op + " ", res.list);
            }).Select(
                        m => m.Result
                      ).Where(
                          m => !string.IsNullOrEmpty(m?.Trim())
                      ).ToList()
                  );


            // The last column counts rows whose parent equals this node's id, giving each node's
            // child count. The regex strips alias prefixes such as "[id5]." from the parent
            // formula, because the subquery reads the unaliased table.
            string SqlQuery = string.Format(@"{9};SELECT distinct {0}, {1} {2} {3} ,(SELECT COUNT(*) FROM {10} WHERE {7} = {0}) 
                FROM {4}  WHERE {1} {5} {11} {8}",
              id.formula, parent.formula, name == null ? "" : ", " + name.formula, type == null ? "" : ", " + type.formula, innerJoinQuery,
              (model.parent == null ? parentSql : " = @parent") + dimWhereStr,
              model.ChartInfo.DataSourceId, Regex.Replace(parent.formula, @"\[id\d+\]\.", ""), String.IsNullOrEmpty(sortBy) ? "" : " ORDER BY " + sortBy + " " + id.sortOrder,
              innerJoinFiltersQuery,
              table,
              String.IsNullOrEmpty(ownConditionsSql) ? "" : " and (" + ownConditionsSql + ")"
          );
            // isFresh becomes false when the refresh manager returns no timing data.
            bool isFresh = true;

            var refreshResponse = await RefreshManager.GetInstance().Refresh(new RefreshManager.Request() { DatasourceId = (long)model.ChartInfo.DataSourceId, Datasource = datasource, SessionUsername = User.Identity.Name }, RouteInfo: BLL.Log.LogManager.GetRouteInfo(this));

            if (refreshResponse?.Times == null)
            {
                isFresh = false;
            }

            #region Data

            // Runs on the connection string of the application's Entity Framework context, so the
            // data source tables are in that same database.
            using (SqlConnection connection = new SqlConnection((new DashboardAppDataEntities()).Database.Connection.ConnectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(SqlQuery, connection);
                foreach (var item in expParam)
                {
                    // Filter parameters are typed as float only when they are marked "float"; all
                    // others are NVarChar.
                    SqlDbType paramType = (item.Length == 3 && item[2].Equals("float")) ? System.Data.SqlDbType.Float : System.Data.SqlDbType.NVarChar;
                    var param = new SqlParameter(item[0], paramType);
                    param.Value = item[1];
                    command.Parameters.Add(param);
                }
                // The @parent type follows the parent hierarchy's IsNumeric flag. @root is added
                // only for a top-level request with a configured rootId, matching the text built
                // into parentSql.
                if (model.parent != null)
                {
                    SqlDbType paramType = parent.IsNumeric ? System.Data.SqlDbType.Float : System.Data.SqlDbType.NVarChar;
                    var param = new SqlParameter("@parent", paramType);
                    param.Value = model.parent;
                    command.Parameters.Add(param);
                }
                else if (parentSql == " = @root")
                    command.Parameters.AddWithValue("@root", treeDims.chartProp.info.rootId);
                // The command already holds the original text, so this only changes the copy
                // returned as sql: parameter names are replaced by their values for display.
                foreach (var item in expParam)
                {


                    SqlQuery = SqlQuery.Replace(item[0], "N'" + item[1] + "'");
                }
                SqlDataReader reader = command.ExecuteReader();
                List<List<string>> result = new List<List<string>>();
                List<string> row = new List<string>();
                while (reader.Read())
                {
                    row = new List<string>();
                    // Every column is read as a string, so database nulls come back as empty
                    // strings. Row layout: id, parent, name, optional type, child count.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row.Add(reader[i].ToString());
                    }
                    result.Add(row);
                }
                reader.Close();


                // Recursive query starting from every returned id. It gives one (root, id) pair
                // for the node itself and for each descendant. Ids are quoted with single quotes
                // doubled; when there are no rows the list is '' so the IN clause stays valid.
                var query2 = String.Format(@"WITH cte AS 
                                                (
                                                SELECT {0} as id , {0} as root 
                                                FROM {2} AS [id{3}] 
                                                WHERE {0} in({4})
                                                UNION all
                                                SELECT {0}, c.root
                                                FROM {2} AS [id{3}] JOIN cte c ON {1} = c.id
                                                )
                                                SELECT distinct root, id
                                                FROM cte", id.formula, parent.formula, table, model.ChartInfo.DataSourceId, result?.Count == 0 ? "''" : String.Join(", ", result.Where(m => !String.IsNullOrEmpty(m[0])).Select(m => "N'" + m[0].Replace("'", "''") + "'").Distinct().ToList()));
                // This version gives (parent, child) pairs one level deep only, and, unlike the
                // recursive query, it does not include the node itself.
                if (treeDims?.chartProp?.info?.justFilterDirectChild == true)
                    query2 = String.Format(@"
                                                SELECT distinct {1} root, {0} id 
                                                FROM {2} AS [id{3}] where {1} IN({4})
                                                ", id.formula, parent.formula, table, model.ChartInfo.DataSourceId, result?.Count == 0 ? "''" : String.Join(", ", result.Where(m => !String.IsNullOrEmpty(m[0])).Select(m => "N'" + m[0].Replace("'", "''") + "'").Distinct().ToList()));

                // A fresh command is needed because the first one was bound to the first query's
                // text.
                command = new SqlCommand(query2, connection);
                if (model.parent != null)
                {
                    SqlDbType paramType = parent.IsNumeric ? System.Data.SqlDbType.Float : System.Data.SqlDbType.NVarChar;
                    var param = new SqlParameter("@parent", paramType);
                    param.Value = model.parent;
                    command.Parameters.Add(param);
                }
                reader = command.ExecuteReader();
                List<List<string>> result2 = new List<List<string>>();
                row = new List<string>();
                while (reader.Read())
                {
                    row = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row.Add(reader[i].ToString());
                    }
                    result2.Add(row);
                }
                reader.Close();
                connection.Close();

                #endregion

                #region tazegi
                // Used to return the last refresh time as Persian calendar parts.
                PersianCalendar pc = new PersianCalendar();



                #endregion

                // treeData is the requested level and treeData2 the (root, id) pairs. time is null
                // when the data source was never refreshed; otherwise Total is the number of
                // seconds since that refresh.
                return Ok(new
                {
                    hasData = true,
                    treeData = result,
                    hasRoot = type != null,
                    sql = SqlQuery,
                    editable = EditPermission,
                    title = model.ChartInfo.Title,
                    description = model.ChartInfo.Description,
                    isFresh,
                    time = datasource.LastRefresh == null ? null : new
                    {
                        year = pc.GetYear(datasource.LastRefresh ?? DateTime.Now),
                        month = pc.GetMonth(datasource.LastRefresh ?? DateTime.Now),
                        day = pc.GetDayOfMonth(datasource.LastRefresh ?? DateTime.Now),
                        hour = pc.GetHour(datasource.LastRefresh ?? DateTime.Now),
                        min = pc.GetMinute(datasource.LastRefresh ?? DateTime.Now),
                        second = pc.GetSecond(datasource.LastRefresh ?? DateTime.Now),
                        Total = datasource.LastRefresh == null ? -1 : (DateTime.Now - (datasource.LastRefresh ?? DateTime.Now)).TotalSeconds,
                    },
                    name = id.Name,
                    datasourceId = datasource.Id,
                    chartId = model.ChartInfo.Id,
                    times = refreshResponse?.Times?.ToArray(),
                    refreshmessage = refreshResponse?.ExceptionMessage,
                    treeData2 = result2,
                    disableFilter = filterException?.filterException?.disableFilter == true,
                    relatedChartsId = DatasourceColumnsInterRelation.GetInstance().GetRelatedDatasourceNew((int)datasource.Id)
                });
            }
        }
        #endregion
    }
}
