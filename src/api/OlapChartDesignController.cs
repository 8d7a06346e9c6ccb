/*
 * Serves the chart designer's Web API: it lists cubes and members of a data source, describes cube
 * structure, finds the data type of calculated fields, and saves charts. Nearly every action first
 * gets route info and demands View permission on the data source, which throws when denied, and
 * then builds a fresh AnalysisHelper for the current user through GetAnalysisHelper. Cube
 * structure is read from the CubeCacher singleton over an AdomdConnection opened for each call,
 * and ResetCube clears the cached entry before reading it again. SaveChart hands its model to the
 * static saveChartImpl. That method stores the chart and then rebuilds, in a fixed order, role
 * permissions, menu links, notification registrations, alert schedules and form-to-datasource
 * links, logging the elapsed seconds after each stage.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AnalysisServices.AdomdClient;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BLL.Process;
using BLL.Process.DataProvider.OlapForm;
using EDMs;
using WebGrease.Css.Extensions;
using WebApiConfig = Web.WebApiConfig;
using System.IO;

namespace Web.api
{
    public class OlapChartDesignController : ApiController
    {

        /// <summary>
        /// Request body for GetMember. query, orderBy and orderType are passed unchanged to
        /// AnalysisHelper.GetMember, and any aggregation other than empty or "NONE" makes the field
        /// count as numeric.
        /// </summary>
        public class MemberClass
        {
            public string CubeName { get; set; }
            public int DataSourceId { get; set; }
            public string Uniquename { get; set; }
            public string orderBy { get; set; }
            public string orderType { get; set; }
            public string aggregation { get; set; }
            public string query { get; set; }
        }

        /// <summary>
        /// Values for xChartType. TYPE_OLAP_CHART is the default both in SaveModel and in
        /// saveChartImpl.
        /// </summary>
        public const int TYPE_OLAP_CHART = 1;
        public const int TYPE_DATATABLE_CHART = 2;
        /// <summary>
        /// Returns the cube list of a data source. A null id is checked for permission as 0 but
        /// passed to AnalysisHelper as null. Only a connection failure becomes result=false; any
        /// other exception propagates to the caller.
        /// </summary>
        [HttpGet]
        public IHttpActionResult CubeList(int? DataSourceId = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // Throws when permission is denied, so no data source access happens for such users.
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId ?? 0, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);
            try
            { var Helper = GetAnalysisHelper(DataSourceId);
                return Ok(new { result = true, data = Helper.CubeList() });

            }
            catch (AdomdConnectionException)
            {
                // Connection failures are reported inside a normal 200 response with result=false
                // and a fixed user-facing message, so the client must check the result flag.
                return Ok(new { result = false, msg = "اتصال به منبع داده با مشکل مواجه شد. مشخصات اتصال خود را بررسی کنید" });

            }


        }

        /// <summary>
        /// Reports whether a field is numeric and, only when it is not, returns its members. A
        /// numeric field always gets an empty data list.
        /// </summary>
        [HttpPost]
        public IHttpActionResult GetMember(MemberClass model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, model.DataSourceId, BLL.Security.Permissions.ActionList.View,
                User.Identity.Name, routeInfo);
            var Helper = GetAnalysisHelper(model.DataSourceId);



            // A field counts as numeric if the cube reports it so, or if any aggregation other
            // than "NONE" is requested. For example, aggregation "SUM" on a text level yields
            // IsNumeric=true and no members.
            var isNumeric = Helper.IsNumeric(model.CubeName, model.Uniquename)
                || (!string.IsNullOrEmpty(model.aggregation) && model.aggregation != "NONE");
            var data = new List<BLL.Process.AnalysisHelper.DataObjects.Member>();
            if (!isNumeric)
            {
                // At most 500 members are fetched, filtered by query and sorted by
                // orderBy/orderType.
                data = Helper.GetMember(model.CubeName, model.Uniquename, 500, model.query, model.orderBy, model.orderType);
            }

            return Ok(new { result = true, IsNumeric = isNumeric, data = data });


        }




        /// <summary>
        /// Adds a data type code to each calculated field of a non-OLAP or query-based source. Each
        /// input array carries the formula at index 2, and each output array repeats the first
        /// three items and appends the code as a fourth. For a plain OLAP source without a query
        /// the fields come back unchanged. Any exception becomes result=false with the exception
        /// message.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetSchema(string CubeName, int DataSourceId, string Uniquename, [FromUri] List<string[]> CalculatedFields = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            // After the data source View check, the functional chart permission is also required,
            // the same one that saveChartImpl asks of new charts.
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);
            // calculated fields are SQL formulas written by the chart designer: designers only, as SaveChart
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.ObjType.Chart, User.Identity.Name, routeInfo);

            try
            {


                var source = new BLL.Process.DataSource.DataSourceAddMsOlap(DataSourceId, BLL.Log.LogManager.GetRouteInfo(this));
                // Type codes are computed for any source that is not OLAP, and also for an OLAP
                // source that has a Query.
                if (source.Type != (int)BLL.Process.DataSource.DataSourceType.Olap || source.Query != null)
                {
                    var db = new DashboardAppDataEntities();
                    var datasource = db.tbl_DataSources.Find(DataSourceId);
                    var ds = new System.Data.DataSet();
                    // The data source row stores its column schema as DataSet XML. Its
                    // "SchemaTable" is what replaceIndexByName uses to turn index references in
                    // the formula into column names.
                    ds.ReadXml(new StringReader(datasource.Schema));
                    var Schema = ds.Tables["SchemaTable"];

                    CalculatedFields = (CalculatedFields ?? new List<string[]>()).Select(m =>
                    {
                        // The formula becomes the select list of a query on the table named by
                        // CubeName, with "]" doubled so the name stays inside its brackets.
                        var query = string.Format("SELECT {0} FROM [{1}]"
                          , BLL.Process.GetTableResult.replaceIndexByName(m[2], Schema), CubeName?.Replace("]", "]]"));
                         var sqlConnection = new System.Data.SqlClient.SqlConnection
                        (new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString);
                        sqlConnection.Open();
                        var cmd = new System.Data.SqlClient.SqlCommand(query, sqlConnection);
                        // SchemaOnly makes the reader return column metadata without reading any
                        // rows. Only the first column's DataTypeName is used.
                        var rs = cmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
                        var schemaTable = rs.GetSchemaTable();
                        rs.Close();
                        sqlConnection.Close();
                        // InNumber maps the SQL type name to a number, which is sent back as a
                        // string in the fourth slot, so the returned arrays always have four
                        // items.
                        return new[] { m[0], m[1], m[2], BLL.Process.DataSource.Helper.InNumber(schemaTable.Rows[0]["DataTypeName"].ToString()).ToString() };
                    })

                         .ToList();

                }
                return Ok(new { result = true, CalculatedFields = CalculatedFields });
            }
            catch (Exception ex)
            {
                return Ok(new { result = false, msg = ex.Message });
            }


        }




        /// <summary>
        /// Returns the cube's structure through CubeCacher, keyed by data source id (0 when null)
        /// and cube name. When the source is not an OLAP cube the action returns null instead of an
        /// Ok body.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetCubeInnerData(string CubeName, int? DataSourceId = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId ?? 0, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);

            var Helper = GetAnalysisHelper(DataSourceId);
            if (!Helper.IsOlapCube())
            {
                return null;
            }
            // The using block disposes the connection even if getCube throws.
            using (AdomdConnection Connection = new AdomdConnection(Helper.olapCs))
            {
                Connection.Open();
                var cube = await CubeCacher.Instance.getCube(Connection, DataSourceId ?? 0, CubeName, User.Identity.Name, BLL.Log.LogManager.GetRouteInfo(this));
                return Ok(new { result = true, data = cube });
            }
        }

        /// <summary>
        /// Does the same as GetCubeInnerData, but first clears the cached cube so that getCube
        /// reads it again. It also requires an antiforgery token.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async System.Threading.Tasks.Task<IHttpActionResult> ResetCube(string CubeName, int? DataSourceId = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId ?? 0, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);


            // The cache is cleared before the OLAP check, so the entry is dropped even when the
            // action then returns null.
            CubeCacher.Instance.ClearCache(DataSourceId ?? 0, CubeName);

            AnalysisHelper Helper = GetAnalysisHelper(DataSourceId);
            if (!Helper.IsOlapCube())
            {
                return null;
            }
            using (AdomdConnection Connection = new AdomdConnection(Helper.olapCs))
            {
                Connection.Open();
                var cube = await CubeCacher.Instance.getCube(Connection, DataSourceId ?? 0, CubeName, User.Identity.Name, BLL.Log.LogManager.GetRouteInfo(this));
                return Ok(new { result = true, data = cube });
            }
        }

        /// <summary>
        /// Gathers the designer's metadata: global variable ids and names, user property keys, the
        /// OLAP flag, a list of cubes, and full info for the requested cube.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> CubeInformation(int? DataSourceId = null, string CubeName = "")
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId ?? 0, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);
            var Helper = GetAnalysisHelper(DataSourceId);
            var db = new EDMs.DashboardAppDataEntities();
            var globalVariables = db.tbl_GlobalVariables.Select(m => new { m.Id, m.Name }).ToList();
            var CubesInfo = new List<AnalysisHelper.DataObjects.CubeInfo>();
            if (Helper.IsOlapCube())
            {

                var allCubes = Helper.CubeList();

                for (int i = 0; i < allCubes.Count; i++)
                {
                    var cube = allCubes[i];
                    // Only the first cube gets a full CubeInfo. The others get just name (index 0)
                    // and caption (index 1); with three cubes, that is one full entry and two
                    // stubs.
                    var cubeInfo = i == 0 ? await Helper.CubeInfo(cube[0], false) : new AnalysisHelper.DataObjects.CubeInfo()
                    {
                        Caption = cube[1],
                        Name = cube[0],

                    };
                    CubesInfo.Add(cubeInfo);
                }


            }

            // The requested cube's info is loaded separately whether or not the source is OLAP. It
            // is also loaded again when it is the first cube.
            var cubeInfoNew = await Helper.CubeInfo(CubeName, false);

            return Ok(new
            {
                cubeInfoNew,
                AllUserPropertiesKey = BLL.Security.Users.GetAllUserPropertiesKey(),
                globalVariables,
                isOlapCube = Helper.IsOlapCube(),
                CubesInfo
            });
        }




        /// <summary>
        /// Lists the data sources related to this one through column relations, without the source
        /// itself.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetRelatedDatasource(int DataSourceId)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);
            var db = new EDMs.DashboardAppDataEntities();
            var data = BLL.Process.DatasourceColumnsInterRelation.GetInstance().GetRelatedDatasourceNew(DataSourceId);
            // The requested id is removed so that a source never lists itself as related.
            data.Remove(DataSourceId);
            // Each id is looked up one by one. Ids with no row and management-only sources are
            // dropped, and only Id, Name and Type are returned.
            var list = data.Select(m => db.tbl_DataSources.Find(m))
                .Where(m => m != null)
                .Where(ds => ds.SystemType != (int)BLL.Process.DataSource.SystemDataSourceType.ManagementOnly)
                .Select(ds => new { ds.Id, ds.Name, ds.Type })
                .ToList();
            return Ok(list);
        }


        /// <summary>
        /// Builds a new helper on every call, bound to the current user and route info, so nothing
        /// is shared between requests.
        /// </summary>
        [HttpGet]
        private AnalysisHelper GetAnalysisHelper(int? DataSourceId)
        {
            return new AnalysisHelper(DataSourceId, User.Identity.Name, BLL.Log.LogManager.GetRouteInfo(this));
        }

        /// <summary>
        /// Returns the members of one hierarchy. The connection is opened here and passed in, so
        /// the helper works on it rather than opening its own.
        /// </summary>
        [HttpGet]
        public IHttpActionResult MemberList(string CubeName, string DimensionName, string HierarchyName, int? DataSourceId = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId ?? 0, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);

            var Helper = GetAnalysisHelper(DataSourceId);
            // The using block disposes the connection if HierarchyMemberList throws before the
            // explicit Close.
            using (AdomdConnection Connection = new AdomdConnection(Helper.olapCs))
            {
                Connection.Open();
                var data = Helper.HierarchyMemberList(CubeName, DimensionName, HierarchyName, Connection);
                Connection.Close();
                return Ok(data);
            }
        }


        /// <summary>
        /// Returns the members of a user hierarchy level over a connection that this action opens
        /// and disposes, as MemberList does.
        /// </summary>
        [HttpGet]
        public IHttpActionResult UserHierarchyMemberList(string CubeName, string LevelUniqueName, int? DataSourceId = null)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.DataSource, DataSourceId ?? 0, BLL.Security.Permissions.ActionList.View, User.Identity.Name, routeInfo);
            AnalysisHelper Helper = GetAnalysisHelper(DataSourceId);
            using (AdomdConnection Connection = new AdomdConnection(Helper.olapCs))
            {
                Connection.Open();
                var data = Helper.UserHierarchyMemberList(CubeName, LevelUniqueName, Connection, 3000);
                Connection.Close();
                return Ok(data);
            }
        }


        /// <summary>
        /// Request body of SaveChart, whose fields map one-to-one onto the saveChartImpl
        /// parameters. By default id is -1, editMode is false and the type is OLAP. detail is the
        /// chart detail as a JSON string.
        /// </summary>
        public class SaveModel
        {
            public int? DataSourceId { get; set; }
            public bool editMode { get; set; } = false;
            public int id { get; set; } = -1;
            public int xChartType { get; set; } = TYPE_OLAP_CHART;

            public bool isCustom { get; set; } = false;
            public string xTitleFarsi { get; set; }
            public string chartUniquename { get; set; }
            public string cubeName { get; set; }
            public List<HierarchyInfo> hierarchy { get; set; } = null;
            public List<string> measures { get; set; } = null;
            public List<string> kpis { get; set; } = null;
            public List<HierarchyInfo> where { get; set; } = null;
            public List<HierarchyInfo> seriesLevel { get; set; } = null;
            public List<string> ChartActions { get; set; } = null;
            public List<BLL.Security.Roles.ExtraPermission> chartExtraActions { get; set; } = null;
            public List<string> Menus { get; set; } = null;
            public string detail { get; set; }
            public string Desc { get; set; }
            public int? PackageId { get; set; } = null;

            public string type { get; set; }

            public BLL.Process.ManagementOnly managementOnly { get; set; } = null;
        }

        /// <summary>
        /// Saves a chart on behalf of the current user and returns its id. Besides the model, it
        /// passes the alert check link and the server path of curl, which AlertManager.SaveSchedule
        /// uses.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> SaveChart(SaveModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            ActionContext.Request.RequestUri.AbsoluteUri.ToLower().Replace("savechart", "check").Replace("olapchartdesign", "alert");

            // The link is built from this request's URI by getPreLink, which receives this route
            // fragment and the alert check fragment.
            var link = DatasourcesController.getPreLink(ActionContext.Request.RequestUri, "olapchartdesign/savechart", "alert/check");
            var curlPath = System.Web.HttpContext.Current.Server.MapPath("~/curl/curl.exe");

            // The returned id is the new id for an insert and the given id for an update.
            model.id = await saveChartImpl(model.DataSourceId, model.editMode, model.id, model.xChartType, model.isCustom, model.xTitleFarsi, model.chartUniquename, model.cubeName
                , model.hierarchy, model.measures, model.kpis, model.where, model.seriesLevel, model.ChartActions, model.chartExtraActions, model.Menus, model.detail, model.Desc, model.PackageId, model.type, model.managementOnly, routeInfo, User.Identity.Name, link, curlPath);


            return Ok(new { result = true, id = model.id });
        }

        /// <summary>
        /// Static so that it runs without a controller; the caller supplies the username, route
        /// info, link and curl path. Permission checks, chart storage, permission rebuild, menu
        /// sync, notifications, alert schedule and form links run in this order. Any failure is
        /// logged and rethrown wrapped in UserErrorException.
        /// </summary>
        public static async Task<int> saveChartImpl(int? DataSourceId, bool editMode = false, int id = -1, int xChartType = TYPE_OLAP_CHART,
            bool isCustom = false, string xTitleFarsi = "", string chartUniquename = "", string cubeName = "", List<HierarchyInfo> hierarchy = null
            , List<string> measures = null, List<string> kpis = null, List<HierarchyInfo> where = null, List<HierarchyInfo> seriesLevel = null
            , List<string> ChartActions = null, List<BLL.Security.Roles.ExtraPermission> chartExtraActions = null, List<string> Menus = null,
            string detail = "", string Desc = "", int? PackageId = null, string type = "", BLL.Process.ManagementOnly managementOnly = null, BLL.Log.LogManager.RouteInfo routeInfo = null, string username = null, string link = null, string curlPath = null)
        {
            var log = new List<string>();
            var watch = Stopwatch.StartNew();
            try
            {
                // Null action lists become empty so the Select calls below never see null. Menus
                // is handled separately further down.
                ChartActions = ChartActions ?? new List<string>(); chartExtraActions = chartExtraActions ?? new List<BLL.Security.Roles.ExtraPermission>();
                // A positive id counts as an existing chart: it needs Edit permission, and its
                // cached results are cleared. Any other id needs the functional permission to
                // create charts.
                if (id > 0)
                {
                    BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.ObjType.Chart, id, BLL.Security.Permissions.ActionList.Edit, username, routeInfo);
                    CacheHelper.ClearCacheByChartId(id);
                }
                else
                {
                    BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.ObjType.Chart, username, routeInfo);
                }
                // Each log stage records whole seconds through integer division. For example, 1999
                // ms is logged as "1=0".
                log.Add($"1={watch.ElapsedMilliseconds / 1000}");

                var db = new DashboardAppDataEntities();
                // The user is matched by username without regard to case.
                var user = db.security_Users.FirstOrDefault(m => m.Username.ToLower().Equals(username.ToLower()));
                var chart = id == 0 ? null : BLL.Process.Chart.GetChart(id);
                // A malformed detail throws here and ends in the outer catch. The old detail, by
                // contrast, is parsed leniently below.
                var chartDetail = JsonConvert.DeserializeObject<ChartDetail>(detail);
                var oldChartDetail = new ChartDetail();
                try
                {
                    // A stored detail that fails to parse is ignored, leaving an empty
                    // ChartDetail, so the comparisons below treat the old values as unset.
                    oldChartDetail = JsonConvert.DeserializeObject<ChartDetail>(chart?.Detail ?? "{}");
                }
                catch (Exception e) { }


                // Any missing link in the chain gives false.
                var isExportApi = chartDetail?.chartProp?.info?.exportApi ?? false;


                // A non-custom countlist chart writes its variable's default value back to the
                // global variable row.
                if (xChartType == (int)BLL.Process.Enums.ChartType.countlist && !isCustom)
                {
                    // chartProp.info is taken out through dynamic parsing and parsed again as
                    // UserControlProperties.
                    var info = JsonConvert.DeserializeObject<BLL.Process.UserControlProperties>(
                        ((object)((dynamic)JsonConvert.DeserializeObject(detail))["chartProp"]["info"]).ToString());

                    // A variableId of -1 means no variable is bound, and then nothing is written.
                    if (info.variableId != -1)
                    {
                        // A missing default type is derived: the function "NONE" gives "NONE", and
                        // any other function gives "function".
                        if (string.IsNullOrEmpty(info.variableDefaultType))
                        {
                            if (info.variableDefaultFunction.Equals("NONE"))
                            {
                                info.variableDefaultType = "NONE";
                            }
                            else
                            {
                                info.variableDefaultType = "function";
                            }
                        }

                        // A real default function replaces variableDefault with a Function value
                        // that holds the function name and its date format.
                        if (!info.variableDefaultFunction.Equals("NONE"))
                        {
                            info.variableDefault = new BLL.Process.UserControlProperties.DefaultValue
                            {
                                type = (int)BLL.Process.Enums.ValueType.Function,
                                values = new List<string> { info.variableDefaultFunction, info.functionDateFormat }
                            };
                        }


                        var globalVariable = db.tbl_GlobalVariables.Find(info.variableId);
                        // The default is stored as a JSON array of strings. With no default, it
                        // becomes "[]" with type 0.
                        globalVariable.DefaultValue = JsonConvert.SerializeObject(info.variableDefault?.values ?? new List<string> { });
                        globalVariable.ValuesType = info.variableDefault?.type ?? 0;
                        db.SaveChanges();
                    }
                }
                // The user's language, 0 when not set, selects which language the title message is
                // stored under.
                var Language = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(username)?.Detail)?.Language;
                var LanguageInt = Language ?? 0;
                log.Add($"2={watch.ElapsedMilliseconds / 1000}");
                BLL.Process.Chart savedChart;
                // editMode, not id, chooses between update and insert. Each list is stored as its
                // JSON form, and a null list is stored as "null".
                if (editMode)
                {
                    savedChart = BLL.Process.Chart.Update(id, xTitleFarsi, Desc, xChartType, isCustom, JsonConvert.SerializeObject(measures), JsonConvert.SerializeObject(seriesLevel),
                    JsonConvert.SerializeObject(kpis), JsonConvert.SerializeObject(hierarchy), JsonConvert.SerializeObject(where), cubeName, detail
                    , user?.Id, DataSourceId, isExportApi);
                    BLL.Language.Messages.SetMessage(LanguageInt, BLL.Language.Module.chart, id, xTitleFarsi);
                }
                else
                {
                    // A missing data source id is stored as -1.
                    savedChart = BLL.Process.Chart.Insert(xChartType,
                    isCustom,
                    xTitleFarsi,
                    JsonConvert.SerializeObject(measures),
                    JsonConvert.SerializeObject(seriesLevel),

                    JsonConvert.SerializeObject(kpis),
                    JsonConvert.SerializeObject(hierarchy),
                    JsonConvert.SerializeObject(where),
                    cubeName,
                    detail
                    , DataSourceId ?? -1, Desc, user?.Id, chartUniquename, PackageId, isExportApi);
                    db.SaveChanges();
                    // From here on, id holds the new chart's id, so every later step targets the
                    // saved chart.
                    id = savedChart.Id;

                    BLL.Language.Messages.SetMessage(LanguageInt, BLL.Language.Module.chart, id, xTitleFarsi);
                }


                log.Add($"3={watch.ElapsedMilliseconds / 1000}");
                // All permission rows of this chart are deleted before the new ones are built. The
                // deleted rows stay in roles and are handed to removeFromChildeRoles later.
                var roles = db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)BLL.Security.ObjType.Chart && m.ObjectId == id).ToList();
                db.security_PermissionsInRoles.RemoveRange(roles);
                db.SaveChanges();

                DashboardPublishHelper.resetPersmissions(savedChart.Id, user.Id);

                log.Add($"4={watch.ElapsedMilliseconds / 1000}");
                // Each ChartActions entry reads "roleId-action", so "12-3" gives role 12 and
                // action 3. Any other form makes int.Parse throw into the outer catch.
                var chartActionItems = ChartActions?.Select(item =>
                {
                    string[] info = item.Split('-');
                    int roleId = int.Parse(info[0]);
                    return new { action = int.Parse(info[1]), roleId };
                }).ToList();
                List<int> chartAddRoleIds = chartActionItems?
                    .Select(x => x.roleId)
                    .ToList();

                // Parent roles are fetched once for all requested roles, and then filtered for
                // each entry below.
                var allParentRoles = BLL.Security.Roles.getParents(chartAddRoleIds);
                // Each action is granted to the role and to all its parents. Delete implies Edit
                // and View, Edit implies View, and any other value adds no rows. For example, role
                // 5 with parent 2 and Edit yields four rows: View and Edit for roles 5 and 2.
                var Actions = chartActionItems?
                   .SelectMany(item =>
                   {
                       var roleIds = allParentRoles.Where(m => m.RoleId == item.roleId).Select(m => m.ParentId).ToList();
                       roleIds.Add(item.roleId);
                       var distinctRoleIds = roleIds.Distinct().ToList();
                       var actionIds = new List<int>();
                       if (item.action == (int)BLL.Security.Permissions.PermissionType.Delete)
                       {
                           actionIds = new List<int>() { (int)BLL.Security.Permissions.PermissionType.View, (int)BLL.Security.Permissions.PermissionType.Edit, (int)BLL.Security.Permissions.PermissionType.Delete };
                       }
                       if (item.action == (int)BLL.Security.Permissions.PermissionType.Edit)
                       {
                           actionIds = new List<int>() { (int)BLL.Security.Permissions.PermissionType.View, (int)BLL.Security.Permissions.PermissionType.Edit };
                       }
                       if (item.action == (int)BLL.Security.Permissions.PermissionType.View)
                       {
                           actionIds = new List<int>() { (int)BLL.Security.Permissions.PermissionType.View };
                       }

                       return distinctRoleIds.SelectMany(r => actionIds.Select(m => new security_PermissionsInRoles
                       {
                           Action = m,
                           RoleId = r,
                           ObjectId = id,
                           ObjectType = (int)BLL.Security.ObjType.Chart
                       }).ToList()).ToList();
                   }).ToList();
                // Removes identical rows that arise when two entries share a parent or repeat an
                // action.
                Actions = Actions?.GroupBy(m => new { m.Action, m.ObjectId, m.ObjectType, m.RoleId })
                                    .Select(m => m.FirstOrDefault()).ToList();
                db.security_PermissionsInRoles.AddRange(Actions);

                db.SaveChanges();
                log.Add($"5={watch.ElapsedMilliseconds / 1000}");
                //extra start
                var extraIds = chartExtraActions.Select(x => x.id).ToList();
                var allExtraRoles = BLL.Security.Roles.getParents(extraIds);
                var extraActions = chartExtraActions
                    .Select(extra =>
                    {
                        var roleIds = allExtraRoles.Where(m => m.RoleId == extra.id).Select(m => m.ParentId).ToList();
                        roleIds.Add(extra.id);
                        return roleIds.Distinct().ToList()
                            .Select(r => extra.permissions == null ? null : extra.permissions.Select(p => new security_PermissionsInRoles
                            {
                                Action = p,
                                RoleId = r,
                                ObjectId = id,
                                ObjectType = (int)BLL.Security.ObjType.Chart
                            }
                            ).ToList())
                            .Where(m => m != null)
                            .SelectMany(m => m)
                            .ToList();
                    })
                    .SelectMany(m => m).GroupBy(m => new { m.Action, m.ObjectId, m.ObjectType, m.RoleId })
                                    .Select(m => m.FirstOrDefault()).ToList();

                db.security_PermissionsInRoles.AddRange(extraActions);
                db.SaveChanges();
                log.Add($"6={watch.ElapsedMilliseconds / 1000}");
                //extra end

                var savedRoles = db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)BLL.Security.ObjType.Chart && m.ObjectId == id).ToList();


                // Receives, on the same context, both the rows deleted earlier and the rows now
                // stored, so child roles are handled against both sets.
                BLL.Security.Roles.removeFromChildeRoles(db, roles, savedRoles);



                log.Add($"7={watch.ElapsedMilliseconds / 1000}");
                //menu
                var alreadyMenus = db.tbl_Menu_Chart.Where(m => m.ChartId == id).Select(m => m.MenuId).ToList();

                // A null Menus means no menus, so every existing link is marked for removal.
                List<int> addMenus = Menus?.Select(m => int.Parse(m)).ToList() ?? new List<int> { };

                List<int> mustDelete = alreadyMenus.Except(addMenus).ToList();
                List<int> mustAdd = addMenus.Except(alreadyMenus).ToList();

                // The whole link table is loaded before filtering, because the permission call
                // cannot run inside a database query. A link is removed only when the user may
                // edit that page; links on other pages stay.
                db.tbl_Menu_Chart.RemoveRange(db.tbl_Menu_Chart.ToList().Where(m => mustDelete.Contains(m.MenuId) && m.ChartId == id && BLL.Security.Permissions.HasPermissionForAction(BLL.Security.ObjType.Page, m.MenuId, BLL.Security.Permissions.ActionList.Edit, username, null)).ToList());
                log.Add($"8={watch.ElapsedMilliseconds / 1000}");
                foreach (var menuId in mustAdd)
                {

                    // A link is added only to pages the user may edit; other requested menu ids
                    // are skipped silently.
                    if (BLL.Security.Permissions.HasPermissionForAction(BLL.Security.ObjType.Page, menuId, BLL.Security.Permissions.ActionList.Edit, username, null))
                    {

                        var menuChart = new EDMs.tbl_Menu_Chart();
                        menuChart.ChartId = id;
                        menuChart.MenuId = menuId;
                        db.tbl_Menu_Chart.Add(menuChart);
                    }
                }
                db.SaveChanges();
                //menu
                log.Add($"9={watch.ElapsedMilliseconds / 1000}");

                var notificationData = managementOnly?.notifications;
                // Registrations are always cleared and re-registered only when enabled, so a
                // missing managementOnly or a disabled notification setting leaves the chart with
                // none.
                BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.ClearEvents(id, BLL.Process.NotificationMnagaer.NotificationEventManager.ObjectType.Chart);
                if (notificationData?.enable == true)
                {
                    notificationData.items?.ForEach(item =>
                    {
                        BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.RegisterNotify(BLL.Process.NotificationMnagaer.NotificationEventManager.ObjectType.Chart, id, item);

                    });
                }

                // When the chart type differs, or either chart type is null, EditChartEvent is
                // raised. Otherwise the two detail JSONs are compared for EditChartDetailEvent.
                var sameChartType = oldChartDetail?.chartType?.Equals(chartDetail?.chartType);
                if (!(sameChartType ?? false))
                {
                    BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyEvent(id, BLL.Process.NotificationMnagaer.NotificationEventManager.Event.EditChartEvent,
                         new BLL.Process.NotificationMnagaer.NotificationEventManager.GetChartMessage(savedChart), routeInfo);
                }
                else
                {
                    JObject newD = JsonConvert.DeserializeObject<JObject>(detail);
                    JObject oldD = JsonConvert.DeserializeObject<JObject>(chart?.Detail ?? "{}");
                    try
                    {
                        // Both sides get disable forced to true, so toggling disable alone does
                        // not count as a detail edit. If the path is missing the assignment
                        // throws, the error is ignored, and the objects are compared as they are.
                        newD["chartProp"]["info"]["disable"] = true;
                        oldD["chartProp"]["info"]["disable"] = true;
                    }
                    catch (Exception ex)
                    {
                    }
                    var newCmp = JsonConvert.SerializeObject(newD);
                    var oldCmp = JsonConvert.SerializeObject(oldD);
                    // The comparison is on serialized text, so a different key order also counts
                    // as a change.
                    if (newCmp != oldCmp)
                    {
                        BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyEvent(id, BLL.Process.NotificationMnagaer.NotificationEventManager.Event.EditChartDetailEvent,
                         new BLL.Process.NotificationMnagaer.NotificationEventManager.GetChartMessage(savedChart), routeInfo);
                    }


                }
                log.Add($"10={watch.ElapsedMilliseconds / 1000}");

                // A missing disable flag counts as false. Only a change raises an event:
                // ChartDisabled when it turns true, ChartUnDisabled when it turns false.
                if ((oldChartDetail?.chartProp?.info?.disable ?? false) != (chartDetail?.chartProp?.info?.disable ?? false))
                {
                    if (chartDetail?.chartProp?.info?.disable ?? false)
                    {
                        BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyEvent(id, BLL.Process.NotificationMnagaer.NotificationEventManager.Event.ChartDisabled,
                            new BLL.Process.NotificationMnagaer.NotificationEventManager.GetChartMessage(savedChart), routeInfo);
                    }
                    if (!(chartDetail?.chartProp?.info?.disable ?? false))
                    {
                        BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyEvent(id, BLL.Process.NotificationMnagaer.NotificationEventManager.Event.ChartUnDisabled,
                            new BLL.Process.NotificationMnagaer.NotificationEventManager.GetChartMessage(savedChart), routeInfo);
                    }
                }

                log.Add($"11={watch.ElapsedMilliseconds / 1000}");
                // The alert schedule is rebuilt from the new detail, using the curl path and the
                // check link.
                BLL.Process.Alert.AlertManager.SaveSchedule(id, detail, curlPath, link);

                // Called once the chart, its permissions and its menus are stored.
                BLL.Process.Chart.setSign(id);
                log.Add($"12={watch.ElapsedMilliseconds / 1000}");
                // With a null DataSourceId the comparison is false, so no form is touched.
                if (DataSourceId > 0)
                {
                    // Only chartProp.info.form is read from each detail; a missing form counts as
                    // 0, meaning no form.
                    var newDetails = JsonConvert.DeserializeAnonymousType(detail ?? "{}", new { chartProp = new { info = new { label = "", form = 0 } } });
                    var oldDetails = JsonConvert.DeserializeAnonymousType(chart?.Detail ?? "{}", new { chartProp = new { info = new { label = "", form = 0 } } });

                    var oldFormId = oldDetails?.chartProp?.info?.form ?? 0;
                    var newFormId = newDetails?.chartProp?.info?.form ?? 0;
                    // When the chart now points to another form, that form's mapTable.datasources
                    // gains this data source. For example, moving from form 4 to form 7 adds the
                    // source to form 7 and removes it from form 4.
                    if (newFormId > 0 && oldFormId != newFormId)
                    {
                        var formEntity = db.tbl_Forms.Find(newFormId);
                        var form = JsonConvert.DeserializeObject<BLL.Forms.Model>(formEntity.Detail);
                        if (form?.mapTable != null)
                        {
                            // An existing mapTable with no list gets an empty one, so the source
                            // can be added to it.
                            if (form?.mapTable?.datasources == null)
                            {
                                form.mapTable.datasources = new List<int>();
                            }



                        }
                        // This is true only when the list exists and lacks the id. With no
                        // mapTable it compares null to false and changes nothing.
                        if (form?.mapTable?.datasources?.Any(m => m == DataSourceId) == false)
                        {
                            form.mapTable?.datasources?.Add(DataSourceId ?? 0);
                            formEntity.Detail = JsonConvert.SerializeObject(form);
                            // The sign is recalculated after Detail changes, and before saving.
                            formEntity.Sign = BLL.Security.Integrity.Instance.CalcSign(formEntity);
                            db.SaveChanges();
                        }

                    }

                    // The previous form loses this data source when the chart leaves it.
                    if (oldFormId > 0 && oldFormId != newFormId)
                    {
                        var formEntity = db.tbl_Forms.Find(oldFormId);
                        var form = JsonConvert.DeserializeObject<BLL.Forms.Model>(formEntity.Detail);

                        // removeId is null only when the form, its mapTable or its list is
                        // missing. Otherwise Remove gets the value found, which is 0 when nothing
                        // matched, and the form is re-signed and saved.
                        var removeId = form?.mapTable?.datasources?.FirstOrDefault(m => m == DataSourceId);
                        if (removeId != null)
                        {
                            form.mapTable?.datasources?.Remove(removeId??0);
                            formEntity.Detail = JsonConvert.SerializeObject(form);
                            formEntity.Sign = BLL.Security.Integrity.Instance.CalcSign(formEntity);
                            db.SaveChanges();
                        }





                    }
                }

                log.Add($"13={watch.ElapsedMilliseconds / 1000}");
                // The chart is reloaded after all changes, and the log entry holds both the before
                // and after snapshots.
                var chartAfter = id == 0 ? null : BLL.Process.Chart.GetChart(id);
                await BLL.Log.LogManager.Instance.LogAsync(routeInfo, "Charts", id == 0 ? "New" : "Edit", "Ok", chartAfter.Name, JsonConvert.SerializeObject(new
                {
                    model = chartAfter,
                    modelBefore = chart,
                }));
                log.Add($"14={watch.ElapsedMilliseconds / 1000}");
                // All stage timings are joined into one debug line, such as "### chart save 42
                // 1=0, 2=0, …".
                BLL.Process.Debugger.LogString($"### chart save {id} {string.Join(", ", log)}");
                return id;
            }
            catch (Exception ex)
            {
                // The exception is logged first and then wrapped, so callers always receive
                // UserErrorException whatever the cause.
                BLL.Process.Debugger.LogException(ex, true, null);
                throw new BLL.Process.UserErrorException(ex);
            }
        }
    }
}
