/*
 * Serves the server side of the chart designer. It renders the designer view, answers JSON queries
 * about OLAP cubes and flat data sources (cube lists, hierarchy members, calculated-field types
 * and cached cube metadata), and saves a designed chart. Nearly every action first checks the
 * user's permission on the object it touches, then builds an AnalysisHelper for the data source
 * through GetAnalysisHelper. SaveChart gathers request-bound values and hands them to the static
 * saveChartImpl. saveChartImpl writes the chart row, then rebuilds role permissions, dashboard
 * menu links, notification subscriptions, the alert schedule and form links, in that order. Cube
 * metadata goes through the shared CubeCacher, which ResetCube empties before it reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Web.Mvc;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using EDMs;
using BLL.Log;
using BLL.Security;
using BLL.Process;
using static BLL.Process.AnalysisHelper.DataObjects;
using BLL.Process.Alert;
using static BLL.Process.UserControlProperties;
using BLL.Process.NotificationMnagaer;
using DataSource = BLL.Process.DataSource;
using CubeInfo = BLL.Process.AnalysisHelper.DataObjects.CubeInfo;

namespace Web.Areas.Moderation.Controllers
{
	public class OlapChartDesignController : Controller
	{
		/// <summary>
		/// Chart kind codes; TYPE_OLAP_CHART is the default xChartType for both SaveChart and
		/// saveChartImpl.
		/// </summary>
		public const int TYPE_OLAP_CHART = 1;
		public const int TYPE_DATATABLE_CHART = 2;

		// GET: Chart
		public ActionResult Index(int? PackageId , bool EditMode = false, int Id = -1, int? DataSourceId = null, string type = null)
		{
			var route = LogManager.GetRouteInfo(this);
			// Only an existing chart (Id > 0) needs edit permission here; a new design arrives
			// with Id -1 and skips this check.
			if(Id > 0) {
				Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.Chart, Id, (int)Enums.Action.Edit, User.Identity.Name, route);
			}

			ViewBag.PackageId = PackageId;
			var db = new DashboardAppDataEntities();
			ViewBag.Roles = BLL.Security.Roles.GetAllRoles();
			ViewBag.Pages = BLL.Process.Menu.GetDashboardMenus(User.Identity.Name, (int)Enums.ObjectType.Dashboard);
			ViewBag.EditMode = EditMode;
			ViewBag.Id = Id;
			ViewBag.DataSourceId = DataSourceId;
			
			// The data source is found in one of two ways: from the chart's first linked data
			// source when only Id is given, or by an explicit DataSourceId, which takes
			// precedence. With neither, ds stays null and no data source type is set.
			tbl_DataSources ds = null;
			// chart with cube data
			if (!DataSourceId.HasValue && Id != -1) {
				// get cube type datasource inside chart detail
				ds = db.tbl_Charts.Find(Id).tbl_DataSources.FirstOrDefault();
				// A chart with no linked data source reports -1 for both id and type, so the view
				// can tell that none is bound.
				ViewBag.DataSourceId = ds?.Id ?? -1;
				ViewBag.DataSourceType = ds?.Type ?? -1;
			} else if(DataSourceId.HasValue) {
				// get cube type datasource inside chart detail
				ds = db.tbl_DataSources.Find(DataSourceId);
				ViewBag.DataSourceType = ds.Type;
			}

            ViewBag.CanShowCalcFields = true;
            var calcFieldsExist = false;
            // A cube source with an empty Query is a live cube rather than a query-backed one:
            // calculated fields are hidden and the "Index-olap" view is chosen. When ds is null,
            // ds?.Type is null and not equal to cube, so DataSourceAddMsOlap is never built.
            if (ds?.Type == (int)DataSource.DataSourceType.cube && string.IsNullOrEmpty(new DataSource.DataSourceAddMsOlap(ds, LogManager.GetRouteInfo(this)).Query))
            {
                ViewBag.CanShowCalcFields = false;
                calcFieldsExist = true;
            }

			Chart chart = null;
			// In edit mode the stored chart detail wins: its "dataType" replaces any type passed
			// in the query string.
			if(EditMode) {
				chart = Chart.GetChart(Id);
				var detail = JsonConvert.DeserializeObject<IDictionary<string, object>>(chart.Detail);
				
				if(detail.ContainsKey("dataType")) {
					type = detail["dataType"].ToString();
				}
			}

			BLL.Security.Users.ResetGlobalVariables(User.Identity.Name);
			
			ViewBag.type = type;
            if (calcFieldsExist)
            {
                return PartialView("Index-olap", chart);
            }
            return PartialView(chart);
		}

		[BLL.Log.Log]
		public JsonResult CubeList(int? DataSourceId = null)
		{
			var route = LogManager.GetRouteInfo(this);
			// A missing DataSourceId is checked against object id 0.
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId ?? 0, (int)Enums.Action.View, User.Identity.Name, route);

			try {
				AnalysisHelper helper = this.GetAnalysisHelper(DataSourceId);
				var cubes = helper.CubeList();
				return Json(new { success = true, data = cubes }, contentType: "text/x-json", contentEncoding: Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
			} catch(AdomdConnectionException) {
				return Json(new { success = false, msg = "اتصال به منبع داده با مشکل مواجه شد. مشخصات اتصال خود را بررسی کنید" }, contentType: "text/x-json", contentEncoding: Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
			}
		}

		public JsonResult GetMember(string CubeName, int DataSourceId, string Uniquename, string orderBy, string orderType, string aggregation)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId, (int)Enums.Action.View, User.Identity.Name, route);

			var helper = this.GetAnalysisHelper(DataSourceId);
			// we have numeric type hierarchies that have type of level is datetime and add
			// time not date on lower level we should deal with it this way or add more translation feature to AnalysisHelper layer
			var isNumeric = helper.IsNumeric(CubeName, Uniquename) || (!string.IsNullOrEmpty(aggregation) && aggregation != "NONE");
            List<AnalysisHelper.DataObjects.Member> lst = new List<BLL.Process.AnalysisHelper.DataObjects.Member>();
            if (!isNumeric)
            {  
                // Members are capped at 500 per request, with no filter applied.
                lst = helper.GetMember(CubeName, Uniquename, 500, where: null, orderBy: orderBy, orderType: orderType);
            }
            var actReturn = Json(new { success = true, isNumeric, data = lst }, contentType: "text/x-json", contentEncoding: Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
            // Raised so that long member lists are not rejected by the JSON serializer's default
            // length limit.
            actReturn.MaxJsonLength = Int32.MaxValue;
            return actReturn;
		}

		public JsonResult GetSchema(string CubeName, int DataSourceId, string Uniquename, List<string[]> CalculatedFields = null)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId, (int)Enums.Action.View, User.Identity.Name, route);
			// calculated fields are SQL formulas written by the chart designer: designers only, as SaveChart
			Permissions.HasFunctionalPermissionWithException((int)Enums.ObjectType.Chart, User.Identity.Name, route);

			try {

				var source = new BLL.Process.DataSource.DataSourceAddMsOlap(DataSourceId, LogManager.GetRouteInfo(this));
				// Types are resolved only for flat sources and query-backed cubes; for a live cube
				// the CalculatedFields list is returned exactly as received, which may be null.
				if (source.Type != (int)BLL.Process.DataSource.DataSourceType.cube || source.Query != null)
				{
					var datasource = new EDMs.DashboardAppDataEntities().tbl_DataSources.Find(DataSourceId);
					var ds = new System.Data.DataSet();
					// The data source's schema is stored as DataSet XML; its "SchemaTable" is what
					// replaceIndexByName uses to turn the formula in m[2] into a column
					// expression.
					ds.ReadXml(new StringReader(datasource.Schema));
					var Schema = ds.Tables["SchemaTable"];
					// Each incoming entry is read at indexes 0 to 2, with index 2 holding the
					// formula; each outgoing entry keeps those three values and appends the
					// formula's type number as a fourth.
					CalculatedFields = (CalculatedFields ?? new List<string[]>()).Select(m =>
					{
						// CubeName is used as the table name, and closing brackets are doubled so
						// it stays one bracketed identifier: "a]b" becomes "[a]]b]". A null
						// CubeName becomes "[]".
						var sql = string.Format("SELECT {0} FROM [{1}]", BLL.Process.GetTableResult.replaceIndexByName(m[2], Schema), (CubeName ?? "").Replace("]", "]]"));
						// The probe query runs on the application database connection, not on the
						// data source's own connection.
						var connectionString = new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString;
						SqlConnection conn = new SqlConnection(connectionString);
						conn.Open();

						SqlCommand cmd = new SqlCommand(sql, conn);
						// SchemaOnly returns column metadata without reading rows; the first
						// schema row describes the single selected expression, and InNumber maps
						// its DataTypeName to a number.
						SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly);

						DataTable dt = reader.GetSchemaTable();
						reader.Close();
						conn.Close();
						return new string[] { m[0], m[1], m[2], BLL.Process.DataSource.Helper.InNumber(dt.Rows[0]["DataTypeName"].ToString()).ToString() };
					}).ToList();

				}
				return Json(new {
					success = true,
					data = CalculatedFields
				}, contentType: "text/x-json", contentEncoding: System.Text.Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);

			} catch(Exception ex) {
				return Json(new { success = false, message = ex.Message }, contentType: "text/x-json", contentEncoding: System.Text.Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
			}
		}

		[BLL.Log.Log]
		public async Task<JsonResult> GetCubeInnerData(string CubeName, int? DataSourceId = null)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId ?? 0, (int)Enums.Action.View, User.Identity.Name, route);

			var helper = GetAnalysisHelper(DataSourceId);
			// Flat data sources have no cube metadata to return, so the action returns null.
			if(!helper.IsOlapCube()) {
				return null;
			}

			using(AdomdConnection con = new AdomdConnection(helper.olapCs)) {
				con.Open();
				// Cube metadata comes from the shared CubeCacher, keyed by data source id (0 when
				// absent) and cube name; the open connection is passed in for loading.
				var cube = await BLL.Process.DataProvider.OlapForm.CubeCacher.Instance.getCube(con, DataSourceId ?? 0, CubeName, User.Identity.Name, LogManager.GetRouteInfo(this));
				var actReturn = Json(new {
					data = cube
				}, contentType: "text/x-json", contentEncoding: Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
				actReturn.MaxJsonLength = Int32.MaxValue;
				return actReturn;
			}
		}

		[LogAttribute, HttpGet]
		public async Task<JsonResult> ResetCube(string CubeName, int? DataSourceId = null)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId ?? 0, (int)Enums.Action.View, User.Identity.Name, route);
			// The cache entry is cleared before the OLAP check, so it is dropped even for a flat
			// source; the following getCube then reloads fresh metadata.
			BLL.Process.DataProvider.OlapForm.CubeCacher.Instance.ClearCache(DataSourceId ?? 0, CubeName);
			var helper = GetAnalysisHelper(DataSourceId);
			if (!helper.IsOlapCube())
			{
				return null;
			}

			using (AdomdConnection con = new AdomdConnection(helper.olapCs))
			{
				con.Open();
				var cube = await BLL.Process.DataProvider.OlapForm.CubeCacher.Instance.getCube(con, DataSourceId ?? 0, CubeName, User.Identity.Name, LogManager.GetRouteInfo(this));
				var actReturn = Json(new
				{
					data = cube
				}, contentType: "text/x-json", contentEncoding: Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
				actReturn.MaxJsonLength = Int32.MaxValue;
				return actReturn;
			}
		}

		[BLL.Log.Log]
		public async Task<JsonResult> CubeInformation(string CubeName, int? DataSourceId = null)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId ?? 0, (int)Enums.Action.View, User.Identity.Name, route);

			var helper = GetAnalysisHelper(DataSourceId);

            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            // Global variable ids and names are sent so the designer can offer them as filter
            // values.
            var globalVariables = db.tbl_GlobalVariables.Select(m => new { m.Id, m.Name }).ToList();

			var cubes = new List<CubeInfo>();

			if(helper.IsOlapCube()) {
				var allcubes = helper.CubeList();
				// Only the first cube receives a full CubeInfo load; the rest carry just name
				// (c[0]) and caption (c[1]), which keeps the listing cheap.
				for(var i = 0; i < allcubes.Count; i++) {
					var c = allcubes[i];
					CubeInfo info = null;
					if(i == 0) {
						info = await helper.CubeInfo(c[0], false);
					} else {
						info = new CubeInfo { Caption = c[1], Name = c[0] };
					}
					cubes.Add(info);
				}
			}

			// The requested cube always gets full information, whether the source is OLAP or flat.
			CubeInfo cubeInfo = await helper.CubeInfo(CubeName, false);

			var actReturn = Json(new {
				data = cubeInfo,
				keys = BLL.Security.Users.GetAllUserPropertiesKey(),
                global = globalVariables,
                olapcube = helper.IsOlapCube(), //check data source is olap or flat
                cubes = cubes
			}, contentType: "text/x-json", contentEncoding: Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
			actReturn.MaxJsonLength = Int32.MaxValue;

			return actReturn;

		}

		[BLL.Log.Log]
		public JsonResult GetRelatedDatasource(int DataSourceId)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId, (int)Enums.Action.View, User.Identity.Name, route);

			// prepare data
			var db = new DashboardAppDataEntities();
			var lstDataSources = BLL.Process.DatasourceColumnsInterRelation.GetInstance().GetRelatedDatasourceNew(DataSourceId);
			// The requested source is removed from its own related list.
			lstDataSources.Remove(DataSourceId);
			// remove management only datasrouces
			var res = lstDataSources.Select(m => db.tbl_DataSources.Find(m)).Where(ds => ds.SystemType != (int)DataSource.SystemDataSourceType.ManagementOnly).Select(ds => new { Id = ds.Id, Name = ds.Name, Type = ds.Type }).ToList();
			return base.Json(res, behavior: JsonRequestBehavior.AllowGet);
		}

		[Log]
		private AnalysisHelper GetAnalysisHelper(int? DataSourceId)
		{
			// Every helper is bound to the current user and route, so its queries run in that
			// user's context.
			return new AnalysisHelper(DataSourceId, User.Identity.Name, LogManager.GetRouteInfo(this));
		}

		// Get All Hierarchy Member 
		[BLL.Log.Log]
		public JsonResult MemberList(string CubeName, string DimensionName, string HierarchyName, int? DataSourceId = null)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId ?? 0, (int)Enums.Action.View, User.Identity.Name, route);

			AnalysisHelper ahelper = GetAnalysisHelper(DataSourceId);
			using(AdomdConnection con = new AdomdConnection(ahelper.olapCs)) {
				con.Open();
				// Member retrieval uses the connection opened above, which the using block
				// disposes even if the call throws.
				var lst = ahelper.HierarchyMemberList(CubeName, DimensionName, HierarchyName, con);
				con.Close();
				return Json(lst, contentType: "text/x-json", contentEncoding: System.Text.Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
			}

		}

		// Get All Hierarchy Member 
		[BLL.Log.Log]
		public JsonResult UserHierarchyMemberList(string CubeName, string LevelUniqueName, int? DataSourceId = null)
		{
			var route = LogManager.GetRouteInfo(this);
			Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.OlapForm, DataSourceId ?? 0, (int)Enums.Action.View, User.Identity.Name, route);

			AnalysisHelper ahelper = GetAnalysisHelper(DataSourceId);
			using(AdomdConnection con = new AdomdConnection(ahelper.olapCs)) {
				con.Open();
				var lst = ahelper.UserHierarchyMemberList(CubeName,
					LevelUniqueName,
					con);
				con.Close();

				return Json(lst, contentType: "text/x-json", contentEncoding: System.Text.Encoding.UTF8, behavior: JsonRequestBehavior.AllowGet);
			}

		}


		[BLL.Log.Log, HttpPost, MvcApplication.ValidateAntiForgeryHeader()]
		public async Task<ActionResult> SaveChart(int? DataSourceId, bool editMode = false, int id = -1, int xChartType = TYPE_OLAP_CHART, bool isCustom = false, string xTitleFarsi = "", string chartUniquename = "",
			string cubeName = "", List<BLL.Process.HierarchyInfo> hierarchy = null, List<string> measures = null, List<string> kpis = null, List<BLL.Process.HierarchyInfo> where = null,
			List<BLL.Process.HierarchyInfo> seriesLevel = null, List<string> ChartActions = null, List<BLL.Security.Roles.ExtraPermission> chartExtraActions = null,
			List<string> Menus = null, string detail = "", string Desc = "", int? PackageId = null, string type = "", ManagementOnly managementOnly = null)
		{
			var route = LogManager.GetRouteInfo(this);
			// The absolute alert-check URL and the curl path need the current request, so they are
			// computed here and passed to the static saveChartImpl, which uses no controller
			// state.
			var link = Url.Action("Check", "Alert", new { area = "Moderation" }, Request.Url.Scheme);
            var curlPath = Server.MapPath("~/curl/curl.exe");
			id = await saveChartImpl(DataSourceId, editMode, id, xChartType, isCustom, xTitleFarsi, chartUniquename, 
				cubeName, hierarchy, measures, kpis, where, seriesLevel, ChartActions, chartExtraActions, 
				Menus, detail, Desc, PackageId, type, managementOnly, route, User.Identity.Name, link, curlPath);

			return Json(new
			{
				success = true,
				data = id,

			});

		}

		public static async Task<int> saveChartImpl(int? DataSourceId, bool editMode = false, int id = -1, int xChartType = TYPE_OLAP_CHART, bool isCustom = false, string xTitleFarsi = "", string chartUniquename = "",
			string cubeName = "", List<BLL.Process.HierarchyInfo> hierarchy = null, List<string> measures = null, List<string> kpis = null, List<BLL.Process.HierarchyInfo> where = null,
			List<BLL.Process.HierarchyInfo> seriesLevel = null, List<string> ChartActions = null, List<BLL.Security.Roles.ExtraPermission> chartExtraActions = null,
			List<string> Menus = null, string detail = "", string Desc = "", int? PackageId = null, string type = "", ManagementOnly managementOnly = null, LogManager.RouteInfo routeInfo = null,
			string username = null, string link = null, string curlPath = null)
		{
			try {
				EDMs.DashboardAppDataEntities db = null;

				//Update the edited chart or insert new chart in database.

				if (id > 0)
				{
					// Editing needs edit permission on that chart; creating needs the general
					// chart functional permission.
					Permissions.HasPermissionForActionWithException((int)Enums.ObjectType.Chart, id, (int)Enums.Action.Edit, username, routeInfo);
				}
				else
				{
					Permissions.HasFunctionalPermissionWithException((int)Enums.ObjectType.Chart, username, routeInfo);
				}

				db = new EDMs.DashboardAppDataEntities();
				// The user is matched case-insensitively; if none matches, Update and Insert
				// receive a null user id.
				var user = db.security_Users.Where(m => m.Username.ToLower().Equals(username.ToLower())).FirstOrDefault();

				Chart oldChart = id == 0 ? null : Chart.GetChart(id);
				var detailObj = JsonConvert.DeserializeObject<ChartDetail>(detail);
				var oldDetailObj = new ChartDetail();

				try
				{
					// An unreadable stored detail is ignored, leaving an empty ChartDetail, so the
					// notification comparisons below still run.
					oldDetailObj = JsonConvert.DeserializeObject<ChartDetail>(oldChart?.Detail ?? "{}");
				}
				catch (Exception) { }

				var exportApi = detailObj?.chartProp?.info?.exportApi ?? false;

				// For a non-custom countlist chart, the linked global variable's default is
				// synchronized from the chart's info block before the chart itself is saved.
				if (xChartType == (int)Enums.ChartType.countlist && !isCustom)
                {
                    dynamic Obj = JsonConvert.DeserializeObject(detail);
                    UserControlProperties info = Newtonsoft.Json.JsonConvert.DeserializeObject<UserControlProperties>(Newtonsoft.Json.JsonConvert.SerializeObject(Obj["chartProp"]["info"]));
                    if (info.variableId != -1)
                    {
                        // A missing default type is derived: "NONE" when the default function is
                        // "NONE", otherwise "function".
                        if (String.IsNullOrEmpty(info.variableDefaultType))
                        {
                            if (info.variableDefaultFunction.Equals("NONE") == true)
                                info.variableDefaultType = "NONE";
                            else
                                info.variableDefaultType = "function";
                        }
                        // if function is from list create value in variableDefault to save it in snippet
                        if (!info.variableDefaultFunction.Equals("NONE"))
                        {
                            info.variableDefault = new DefaultValue();
                            info.variableDefault.type = (int)Enums.ValueType.Function;
                            info.variableDefault.values = new List<string> {
                                info.variableDefaultFunction,
                                info.functionDateFormat
                            };
                        }
                        var entry = db.tbl_GlobalVariables.Find(info.variableId);
                        // With no default, the variable stores an empty JSON list and the None
                        // value type.
                        entry.DefaultValue = JsonConvert.SerializeObject(info.variableDefault?.values ?? new List<string>());
                        entry.ValuesType = info.variableDefault?.type ?? (int)Enums.ValueType.None;
                        db.SaveChanges();
                    }
                }

                // The title is stored as a message in the user's language, falling back to Persian
                // when the user or their detail has none.
                var langId = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(username)?.Detail)?.Language ?? (int)BLL.Language.Language.LanguageType.Persian;

				Chart savedChart = null;
				if(editMode) {
					savedChart = Chart.Update(id, xTitleFarsi, Desc, xChartType, isCustom, JsonConvert.SerializeObject(measures), JsonConvert.SerializeObject(seriesLevel), JsonConvert.SerializeObject(kpis), JsonConvert.SerializeObject(hierarchy), JsonConvert.SerializeObject(where), cubeName, detail, user?.Id, DataSourceId, exportApi);
					BLL.Language.Messages.SetMessage(langId, (int)BLL.Language.Module.chart, id, xTitleFarsi);
				} else {

					savedChart = Chart.Insert(xChartType, isCustom, xTitleFarsi, JsonConvert.SerializeObject(measures), JsonConvert.SerializeObject(seriesLevel), JsonConvert.SerializeObject(kpis), JsonConvert.SerializeObject(hierarchy), JsonConvert.SerializeObject(where), cubeName, detail, DataSourceId ?? -1, Desc, user?.Id, chartUniquename, PackageId, exportApi);
					db.SaveChanges();
					// The new chart's id replaces the incoming id; every later step (permissions,
					// menus, notifications, schedule, log) depends on it.
					id = savedChart.Id;

					BLL.Language.Messages.SetMessage(langId, (int)BLL.Language.Module.chart, id, xTitleFarsi);
				}

				// Method to add actions in security_PermissionsInRoles table for Charts
				void AddPermission(List<string> srcRoles, int ActionObjectType)
				{
					if (srcRoles != null)
					{
						foreach (var actions in srcRoles)
						{
							var actionAndRole = actions.Split('-');
							int ActionId = Int32.Parse(actionAndRole[0]);
							int senderRoleId = Int32.Parse(actionAndRole[1]);
							int objectType = (int)Enums.ObjectType.Chart;
							BLL.Security.Roles.AddPermissionToRole(senderRoleId, ActionId, id, objectType);
							var parents = BLL.Security.Roles.getParents(new List<int> { senderRoleId });
							parents.ForEach(m =>
							{
								BLL.Security.Roles.AddPermissionToRole(m.ParentId, ActionId, id, objectType);
							});
						}
					}
				}

				// All existing permissions on this chart are deleted and saved first, then rebuilt
				// from ChartActions and chartExtraActions. The deleted rows are kept so
				// removeFromChildeRoles can compare them with the new set.
				var removedPermissions = db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)Enums.ObjectType.Chart && m.ObjectId == id).ToList();
				db.security_PermissionsInRoles.RemoveRange(removedPermissions);
				db.SaveChanges();

				AddPermission(ChartActions, (int)Enums.ObjectType.Chart);

				// Extra permissions arrive already split: extra.id is the role and each entry in
				// permissions is an action id, granted to that role and its parents.
				chartExtraActions?.ForEach(extra =>
				{
					// add actions for Chart
					extra?.permissions?.ForEach(p =>
					{
						int ActionId = p ;
						int senderRoleId = extra.id;
						int objectType = (int)Enums.ObjectType.Chart;
						BLL.Security.Roles.AddPermissionToRole(senderRoleId, ActionId, id, objectType);
						// for lower roles
						var parents = BLL.Security.Roles.getParents(new List<int> { senderRoleId });
						parents.ForEach(m =>
						{
							BLL.Security.Roles.AddPermissionToRole(m.ParentId, ActionId, id, objectType);
						});
					});
				});

				// The new set is read back after the grants so removeFromChildeRoles works against
				// what was actually stored.
				var savedPermissions = db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)Enums.ObjectType.Chart && m.ObjectId == id).ToList();
				BLL.Security.Roles.removeFromChildeRoles(db, removedPermissions, savedPermissions);

				// Add Chart attachment into menues in tbl_Menu_Chart Table 
				var oldMenu = db.tbl_Menu_Chart.Where(m => m.ChartId == id).Select(m => m.MenuId).ToList();
				var newMenu = Menus?.Select(m => Int32.Parse(m)).ToList() ?? new List<int>();
				var mustDelete = oldMenu.Except(newMenu).ToList();
				var menus = newMenu.Except(oldMenu).ToList();

				// remove menu links that were deleted
				db.tbl_Menu_Chart.RemoveRange(db.tbl_Menu_Chart.ToList().Where(m => {
					// A link is removed only when the user may edit that dashboard; otherwise it
					// stays even though it was deselected.
					return mustDelete.Contains(m.MenuId) && m.ChartId == id && Permissions.HasPermissionForAction((int)Enums.ObjectType.Dashboard, m.MenuId, (int)Enums.Action.Edit, username);
				}).ToList());


				foreach (var menu in menus)
				{
					// A new link is added only for dashboards the user may edit; others are
					// skipped without error.
					if (Permissions.HasPermissionForAction((int)Enums.ObjectType.Dashboard, menu, (int)Enums.Action.Edit, username))
					{
						var newTblMenu_Chart = new EDMs.tbl_Menu_Chart();
						newTblMenu_Chart.ChartId = id;
						newTblMenu_Chart.MenuId = menu;
						db.tbl_Menu_Chart.Add(newTblMenu_Chart);
					}
				}
				db.SaveChanges();

				// call notification managerment
				{

					var notify = managementOnly?.notifications;
					// remove and add all items
					NotificationEventManager.Instance.ClearEvents(id, NotificationEventManager.ObjectType.Chart);
					if (notify?.enable == true)
					{
						notify.items?.ForEach(item =>
						{
							NotificationEventManager.Instance.RegisterNotify(NotificationEventManager.ObjectType.Chart, id, item);
						});
					}

					// call notification events
					if (! (oldDetailObj?.chartType?.Equals(detailObj?.chartType) ?? false))
                    {
						NotificationEventManager.Instance.notifyEvent(id, (int)Enums.UserNotification.ChangeStructure, new NotificationEventManager.GetChartMessage(savedChart), routeInfo);
					} else
                    {
						// compare if actual details changed
						var detailinfo = JsonConvert.DeserializeObject<JObject>(detail);
						var oldDetailObjInfo = JsonConvert.DeserializeObject<JObject>(oldChart?.Detail ?? "{}");
						// Both copies get disable forced to true so that toggling disable alone
						// does not raise ChangeDetail; if the path is missing, the exception is
						// swallowed and the raw JSON is compared.
						try
                        {
                            detailinfo["chartProp"]["info"]["disable"] = true;
                            oldDetailObjInfo["chartProp"]["info"]["disable"] = true;
						} catch(Exception)
                        { }
						var newstr = JsonConvert.SerializeObject(detailinfo);
						var oldstr = JsonConvert.SerializeObject(oldDetailObjInfo);
						if (newstr != oldstr)
                        {
							NotificationEventManager.Instance.notifyEvent(id, (int)Enums.UserNotification.ChangeDetail, new NotificationEventManager.GetChartMessage(savedChart), routeInfo);
						}
					}

					// On/off events fire only when the disable flag actually differs. For example,
					// an old value of false and a new value of true sends TurnOFF and no TurnON.
					if ((oldDetailObj?.chartProp?.info?.disable ?? false) != (detailObj?.chartProp?.info?.disable ?? false))
					{
						if (detailObj?.chartProp?.info?.disable ?? false)
						{
							NotificationEventManager.Instance.notifyEvent(id, (int)Enums.UserNotification.TurnOFF, new NotificationEventManager.GetChartMessage(savedChart), routeInfo);
						}

						if (!(detailObj?.chartProp?.info?.disable ?? false))
						{
							NotificationEventManager.Instance.notifyEvent(id, (int)Enums.UserNotification.TurnON, new NotificationEventManager.GetChartMessage(savedChart), routeInfo);
						}
					}
				}


				// The alert schedule is rebuilt from the saved detail, and the alert check URL and
				// curl path are handed to AlertManager.
				AlertManager.SaveSchedule(id, detail, curlPath, link);

                // Called only after the chart row, permissions and menu links are written.
                BLL.Process.Chart.setSign(id);

                // A null DataSourceId compares as false, so charts without a data source skip form
                // linking.
                if (DataSourceId > 0)
				{
					// check if previous datasource is different and link datasource if yes
					var newDet = JsonConvert.DeserializeAnonymousType(
						detail ?? "{}",
						new { chartProp = new { info = new { form = 0 } } }
					);

					var oldDet = JsonConvert.DeserializeAnonymousType(
						oldChart?.Detail ?? "{}",
						new { chartProp = new { info = new { form = 0 } } }
					);

					// we have new form later be linked
					if ((newDet?.chartProp?.info?.form ?? 0) > 0 && newDet?.chartProp?.info?.form != oldDet?.chartProp?.info?.form)
					{
						var fr = db.tbl_Forms.Find(newDet.chartProp.info.form);
						var fd = JsonConvert.DeserializeObject<BLL.Forms.Model>(fr.Detail);
						if (fd?.mapTable != null && fd?.mapTable?.datasources == null)
							fd.mapTable.datasources = new List<int>();
						// add datasource if does not exist
						if (fd.mapTable?.datasources?.Any(m => m == DataSourceId) == false)
						{
							fd.mapTable?.datasources?.Add(DataSourceId??0);
							fr.Detail = JsonConvert.SerializeObject(fd);
							fr.Sign = BLL.Security.Integrity.Instance.CalcSign(fr);
							db.SaveChanges();
						}
					}
					// chart removed from previous form
					if ((oldDet?.chartProp?.info?.form ?? 0) > 0 && newDet?.chartProp?.info?.form != oldDet?.chartProp?.info?.form)
					{
						var fr = db.tbl_Forms.Find(oldDet.chartProp.info.form);
						var fd = JsonConvert.DeserializeObject<BLL.Forms.Model>(fr.Detail);
						var removeId = fd.mapTable?.datasources?.FirstOrDefault(m=>m == DataSourceId);
						if(removeId.HasValue)
                        {
							fd.mapTable?.datasources?.Remove(removeId.Value);
							fr.Detail = JsonConvert.SerializeObject(fd);
							fr.Sign = BLL.Security.Integrity.Instance.CalcSign(fr);
							db.SaveChanges();
						}
					}

				}


				Chart chartAfter = id == 0 ? null : BLL.Process.Chart.GetChart(id);
				// The log entry records the chart both before and after the save, serialized
				// together as JSON.
				await BLL.Log.LogManager.Instance.LogAsync(routeInfo, "Charts", id == 0 ? "New" : "Edit", "Ok", chartAfter.Name, Newtonsoft.Json.JsonConvert.SerializeObject(new { chart = chartAfter, chartBefore = oldChart }));

				return id;
			} catch(Exception ex) {
				BLL.Process.Debugger.LogException(ex);
				throw new UserErrorException(ex);
			}
		}
	}
}
