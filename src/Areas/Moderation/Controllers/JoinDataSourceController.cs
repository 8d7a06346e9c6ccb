/*
 * Serves the moderation screens that build, test, save, browse and delete "join" data sources,
 * which are stored rows in tbl_DataSources backed by a database view or table. Index and
 * GetDatasourceList describe every data source that has a stored schema, giving its column names
 * and partition count so the client can pick inputs for a join. Test and GetScript turn a posted
 * JoinDatasourseModel into SQL, and Test runs it for a preview. SaveRelation persists the model as
 * JSON in Detail, reschedules refresh jobs, and rebuilds the table, undoing the database row if
 * that fails. Each action checks a functional permission and, where an existing source is
 * involved, a per-object permission first.
 */
using BLL.Log;
using BLL.Process;
using static BLL.Process.AnalysisHelper.Proccessor;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Security;
using EDMs;
using Microsoft.AnalysisServices.AdomdClient;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Web.Areas.Moderation.Controllers
{
    /// <summary>
    /// MVC controller whose actions each open their own DashboardAppDataEntities context and share
    /// no state between requests; every action works out the user's rights again from
    /// User.Identity.Name.
    /// </summary>
    public class JoinDataSourceController : Controller
    {
        /// <summary>
        /// Renders the join editor. Id = -1 means a new source and only needs the create right. Any
        /// other Id loads that source's Detail, a list of every usable data source, and the role
        /// and ownership data the permission panel in the view uses.
        /// </summary>
        public ActionResult Index(int? PackageId, int Id = -1)
        {
            BLL.Log.LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            // The returned value is ignored, so this call can only halt the request by throwing.
            Permissions.HasFunctionalPermissionWithException((int)Enums.eObjectTypes.EditBIDataSource, User.Identity.Name, routeInfo);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            ViewBag.Id = Id;

            ViewBag.Roles = db.security_Roles;
            ViewBag.PackageId = PackageId;
            if (Id != -1)
            {
                // UniqueId is read through a second, separate context instance rather than through
                // db.
                ViewBag.UniqueId = (new DashboardAppDataEntities()).tbl_DataSources.Find(Id).UniqueId;
                JavaScriptSerializer js = new JavaScriptSerializer();
                // These checks come after the view data above has been set. A failure returns JSON
                // to the client instead of the view.
                if (!Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.EditBIDataSource, User.Identity.Name, routeInfo))
                    return Json(new { success = false, error = "شما مجوز کلی ویرایش منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
                if (!Permissions.HasPermissionForAction((int)Enums.eObjectTypes.JoinDataSource, Id, (int)Enums.ePermissionType.Edit, User.Identity.Name))
                    return Json(new { success = false, error = "شما مجوز ویرایش این منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
                var datasource = db.tbl_DataSources.Find(Id);

                // Doubles backslashes and escapes single quotes, which is what a single-quoted
                // JavaScript string literal needs, so the stored JSON can be written straight into
                // the page.
                ViewBag.model = new HtmlString(datasource.Detail.Replace(@"\", @"\\").Replace(@"'", @"\'"));

                // Only sources with a non-null, non-empty Schema are offered. Schema is later
                // parsed as DataSet XML, and an empty string would not parse.
                var allDS = from m in db.tbl_DataSources.Where(m => m.Schema!=null && m.Schema!="")
                            select new
                            {
                                m.Id,
                                m.Name,
                                m.Schema,
                                m.Type,
                            };
                List<object> listAllDS =
                allDS.ToList().Select(m =>
                                                        {
                                                            DataSet ds = new DataSet();
                                                            // Schema holds a serialized DataSet. The column list
                                                            // comes from the ColumnName field of its
                                                            // "SchemaTable" table. If that table is missing, the
                                                            // list is empty.
                                                            ds.ReadXml(new StringReader(m.Schema));

                                                            List<string> columns =
                                                                ds.Tables["SchemaTable"]?.AsEnumerable().Select(n => n["ColumnName"].ToString()).ToList() ?? new List<string>();
                                                            // Partition count depends on the source type. OLAP
                                                            // sources count the entries in their
                                                            // schedulePartition JSON. Join sources count the
                                                            // partitions in their own stored model. Every other
                                                            // case, including an OLAP source with no schedule,
                                                            // falls through to null.
                                                            if (m.Type == (int)BLL.Process.DataSource.eType.Olap)
                                                            {
                                                                // Builds an OLAP helper per OLAP source, using the
                                                                // same routeInfo that is used for logging.
                                                                DataSourceAddMsOlap dataSourceAddMsOlap = new DataSourceAddMsOlap(Convert.ToInt32(m.Id), routeInfo);
                                                                if (!string.IsNullOrEmpty(dataSourceAddMsOlap.schedulePartition))
                                                                {
                                                                    List<PartitionMetaData> partitions = js.Deserialize<List<PartitionMetaData>>(dataSourceAddMsOlap.schedulePartition);
                                                                    return new { m.Id, m.Name, cols = columns, partitionCount = (int?)partitions.Count };
                                                                }
                                                            }
                                                            else if (m.Type == (int)eType.Join)
                                                            {
                                                                var joinSource = db.tbl_DataSources.Find(m.Id);
                                                                // A join source with an empty Detail is treated as
                                                                // having no partition information.
                                                                if (joinSource != null && !String.IsNullOrEmpty(joinSource.Detail))
                                                                {
                                                                    // Detail is the JSON that SaveRelation writes with
                                                                    // Serialize(model), so it deserializes back into the
                                                                    // same model type.
                                                                    var joinModel = js.Deserialize<JoinDatasourseModel>(joinSource.Detail);
                                                                    return new { m.Id, m.Name, cols = columns, partitionCount = joinModel?.partitions?.Count };
                                                                }
                                                            }
                                                            return new { m.Id, m.Name, cols = columns, partitionCount = (int?)null };


                                                        }).ToList<object>();

                // Same escaping as the model above. The projection keeps only Id, Name, cols and
                // partitionCount, so the raw Schema XML is not sent to the page.
                ViewBag.list = new HtmlString(new JavaScriptSerializer().Serialize(listAllDS).Replace(@"\", @"\\").Replace(@"'", @"\'"));


                // Existing role grants on this join source feed the permission editor. The query
                // is passed to the view unevaluated.
                ViewBag.Permissions = db.security_PermissionsInRoles.Where(r => r.ObjectId == Id && r.ObjectType == (int)Enums.eObjectTypes.JoinDataSource);
                var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                // True when the current user is recorded as Owner of this source. SaveRelation
                // uses the same test to decide whether role grants may be changed.
                ViewBag.IsOwner = db.tbl_DataSources.Where(m => m.Id == Id && m.Owner == user.Id).Count() > 0;
                //CheckFunctionalPermission
                ViewBag.HasGrantPermission = Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.CanGrantPermission, User.Identity.Name, routeInfo);
            }
            else
            {
                // The create path only requires this functional right, and it can only stop the
                // request by throwing.
                Permissions.HasFunctionalPermissionWithException((int)Enums.eObjectTypes.CreateBIDataSource, User.Identity.Name, routeInfo);
            }
            return View();
        }

        /// <summary>
        /// JSON version of the source list built in Index. It also adds calculated OLAP columns and
        /// keeps only the sources the user may Fetch.
        /// </summary>
        public ActionResult GetDatasourceList()
        {
            // Failing this early check returns an error object instead of a list, so the client
            // must tell the two response shapes apart.
            if (!Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.EditJoinDataSource, User.Identity.Name))
                return Json(new { success = false, error = "شما مجوز ویرایش  منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
            BLL.Log.LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Unlike Index, this projection also carries ModelType, which picks the formula
            // dialect for calculated columns.
            var allDS = from m in db.tbl_DataSources.Where(m => m.Schema != null && m.Schema != "")
                        select new
                        {
                            m.Id,
                            m.Name,
                            m.Schema,
                            m.Type,
                            m.ModelType
                        };

            // Each row repeats the functional check and then requires the per-object Fetch right.
            // Sources the user cannot fetch are silently left out.
            var list =
            allDS.ToList().Where(m => Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.EditJoinDataSource, User.Identity.Name) && Permissions.HasPermissionForAction((int)Enums.eObjectTypes.JoinDataSource, (int)m.Id, (int)Enums.ePermissionType.Fetch, User.Identity.Name))
            .Select(m =>
                    {
                        DataSet ds = new DataSet();
                        ds.ReadXml(new StringReader(m.Schema));
                        DataTable schemaTable = ds.Tables["SchemaTable"];
                        // A schema without a SchemaTable produces a row with Id 0. The final
                        // Where(o => o.Id > 0) drops it, so such sources never reach the client.
                        if (schemaTable == null)
                            return new { Id = 0L, m.Name, cols = new List<string>(), partitionCount = (int?)0 };
                        List<string> columns =
                            schemaTable.AsEnumerable().Where(n => !n.IsNull("ColumnName")).Select(n => n["ColumnName"].ToString()).ToList();
                        // Multidimensional models use MDX calculated columns and all others use
                        // DAX. For example, a ModelType equal to MultiDimensional only adds rows
                        // whose FormulaType is MDX.
                        var formulaType = m.ModelType == (int)ConnectionStringHelper.SourceType.MultiDimensional ? CalculateColumnHelper.FormulaType.MDX : CalculateColumnHelper.FormulaType.DAX;
                        // Each stored calculated column of the matching dialect is appended to the
                        // physical columns under the name its hierarchy reports.
                        db.tbl_OlapCalculatedColumn.Where(g => g.DatasourceId == m.Id && g.FormulaType == (int)formulaType).ToList()
                            .ForEach(item => columns.Add(BLL.Process.AnalysisHelper.DataObjects.Hierarchy.getFromCalculate(item).Name));
                        if (m.Type == (int)BLL.Process.DataSource.eType.Olap)
                        {
                            DataSourceAddMsOlap dataSourceAddMsOlap = new DataSourceAddMsOlap(Convert.ToInt32(m.Id), routeInfo);
                            if (!string.IsNullOrEmpty(dataSourceAddMsOlap.schedulePartition))
                            {
                                List<PartitionMetaData> partitions = js.Deserialize<List<PartitionMetaData>>(dataSourceAddMsOlap.schedulePartition);
                                return new { m.Id, m.Name, cols = columns, partitionCount = (int?)partitions.Count };
                            }
                        }
                        else if (m.Type == (int)eType.Join)
                        {
                            var joinSource = db.tbl_DataSources.Find(m.Id);
                            // Here the join model is deserialized even when Detail is empty. The
                            // ternary yields null when the model or its partitions are missing.
                            if (joinSource != null)
                            {
                                var joinModel = js.Deserialize<JoinDatasourseModel>(joinSource.Detail);
                                return new { m.Id, m.Name, cols = columns, partitionCount = (joinModel != null && joinModel.partitions != null) ? (int?)joinModel.partitions.Count : null };
                            }
                        }
                        return new { m.Id, m.Name, cols = columns, partitionCount = (int?)null };


                    }).Where(o => o.Id>0).ToList<object>();
            return Json(list, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns a preview of a stored data source's rows. The Id may carry a suffix, as in
        /// "12-3".
        /// </summary>
        public ActionResult ExploreDatasource(String Id)
        {
            try
            {
                // Keeps only the digits before the hyphen, so "12-3" becomes "12". An Id with no
                // hyphen passes through unchanged. Any non-numeric result makes Int32.Parse throw,
                // and the catch below turns that into an error response.
                String datasourceId = Regex.Replace(Id, @"(\d+)-\d+", "$1");
                if (!Permissions.HasPermissionForAction((int)Enums.eObjectTypes.JoinDataSource, Int32.Parse(datasourceId), (int)Enums.ePermissionType.Fetch, User.Identity.Name))
                    return Json(new { success = false, error = "رد دسترسی!"});
                var ds = new DashboardAppDataEntities().tbl_DataSources.Find(Int32.Parse(datasourceId));
                // Selects every column from the source's TableName, and the rows are read through
                // the application database connection.
                String querystr = String.Format("SELECT * FROM {0}", ds.TableName);
                var dt = BLL.Process.DataSources.GetTableResultOfQuery(new DashboardAppDataEntities().Database.Connection.ConnectionString, querystr, User.Identity.Name,true,100);
                return Json(new { success = true, result = dt});
            }
            catch (Exception ex)
            {
                // Any failure, including a missing permission or an unknown source, reaches the
                // client only as the exception message.
                return Json(new { success = false, error=ex.Message });
            }
        }

        /// <summary>
        /// Removes a join source in two steps. First its database view is dropped, then its
        /// tbl_DataSources row is removed.
        /// </summary>
        [HttpPost]
        public JsonResult Delete(int id)
        {
            try
            {
                if (!Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.DeleteJoinDataSource, User.Identity.Name))
                    return Json(new { success = false, error = "شما مجوز کلی حذف منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
                // Needs both the global delete right and the Delete right on this particular
                // source.
                if (!Permissions.HasPermissionForAction((int)Enums.eObjectTypes.JoinDataSource, id, (int)Enums.ePermissionType.Delete, User.Identity.Name))
                    return Json(new { success = false, error = "شما مجوز حذف این  منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);

                DashboardAppDataEntities db = new DashboardAppDataEntities();
                tbl_DataSources ds = db.tbl_DataSources.Find(id);
                // The DROP VIEW runs on a plain SqlClient connection to the same database, outside
                // the Entity Framework context. If the drop throws, the row is never removed and
                // the error message is returned.
                using (var conn = new SqlConnection(db.Database.Connection.ConnectionString))
                {
                    conn.Open();
                    var command = conn.CreateCommand();
                    command.CommandText = string.Format("DROP VIEW {0} ", ds.TableName);
                    command.ExecuteNonQuery();
                    conn.Close();
                }

                // The row is only removed after the view is gone. A failure in SaveChanges here
                // leaves the row in place without its view.
                db.tbl_DataSources.Remove(ds);
                db.SaveChanges();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Creates (id &lt;= 0) or updates (id &gt; 0) a join source. It stores the model,
        /// reschedules refresh jobs, rebuilds the backing table, and finally applies role grants.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> SaveRelation(JoinDatasourseModel model)
        {
            // relationsList is validated only for the "JOIN" relation type. For any other type its
            // errors are cleared before validation is checked.
            if (!model.relationType.Equals("JOIN"))
            { ModelState.Remove("relationsList"); }
            if (!ModelState.IsValid)
            {
                var errorString = ControllerHelper.GetModelSatateErrorString(ModelState);
                return Json(new { success = false, error = errorString });
            }

            bool isEdit = model.id > 0;
            if (!isEdit)
            {
                if (!Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.CreateBIDataSource, User.Identity.Name))
                    return Json(new { success = false, error = "شما مجوز اضافه کردن منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                if (!Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.EditBIDataSource, User.Identity.Name))
                    return Json(new { success = false, error = "شما مجوز کلی ویرایش منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
                if (!Permissions.HasPermissionForAction((int)Enums.eObjectTypes.JoinDataSource, model.id, (int)Enums.ePermissionType.Edit, User.Identity.Name))
                    return Json(new { success = false, error = "شما مجوز ویرایش این منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
            }

            DashboardAppDataEntities db = new DashboardAppDataEntities();
            // backupDs is a detached copy of the existing row's fields, taken so the catch block
            // can put them back if the rebuild fails.
            tbl_DataSources ds, backupDs = new tbl_DataSources();
            String processTable = "";
            var serializer = new JavaScriptSerializer();

            // A packageId of 0 is stored as no package.
            if (model.packageId == 0) model.packageId = null;
            if (!isEdit)
            {
                security_Users user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                ds = new tbl_DataSources();
                ds.Owner = user.Id;
                // New sources get a 32-character random UniqueId, which the scheduled refresh URL
                // later uses to identify them.
                ds.UniqueId = CommonUtils.RandomString(32, true, true, false);
                ds.Type = (int)eType.Join;
                // A fresh random table name is given to new sources. Edits keep the existing
                // TableName so the same table is rebuilt.
                processTable = Helper.GetRandomTableName();
                ds.TableName = processTable;
                ds.PackageId = model.packageId;
                ds.Schema = "";
                // A scheduled source stores AutoReresh as -1 and an unscheduled one stores 0.
                ds.AutoReresh = model.isSchedule == true ? -1 : 0;
                ds.ModelType = model.modelType;
            }
            else
            {
                ds = db.tbl_DataSources.Find(model.id);
                processTable = ds.TableName;
                ds.AutoReresh = model.isSchedule == true ? -1 : 0;
                ds.ModelType = model.modelType;
                backupDs.Id = ds.Id;
                backupDs.LastRefresh = ds.LastRefresh;
                backupDs.Name = ds.Name;
                backupDs.Schema = ds.Schema;
                backupDs.TableName = ds.TableName;
                backupDs.Type = ds.Type;
                backupDs.AutoReresh = ds.AutoReresh;
                backupDs.Detail = ds.Detail;
                backupDs.Schedule = ds.Schedule;
                backupDs.ModelType = ds.ModelType;
            }
            ds.Schedule = serializer.Serialize(model.schedule);
            ds.Name = model.name;
            // The whole posted model, including partitions and role actions, is kept as JSON in
            // Detail. Index and GetDatasourceList read this back.
            ds.Detail = serializer.Serialize(model);
            if (!isEdit)
                db.tbl_DataSources.Add(ds);
            // Saving before the refresh gives a new row its Id, which the job, refresh and
            // permission calls below all need.
            db.SaveChanges();

            // Existing jobs are always dropped, so switching scheduling off leaves the source with
            // no jobs.
            BLL.Process.Alert.JobManager.DropAllDatasourceJobs(ds.Id);
            if (model.isSchedule)
            {
                // The scheduled job calls the DataSource controller's Refresh action by absolute
                // URL, using the UniqueId and the current user's name, through the bundled curl
                // executable.
                String curlAddress = Url.Action("Refresh", "DataSource", new { area = "Moderation", id = ds.UniqueId, userName = User.Identity.Name }, Request.Url.Scheme);
                var filePath = Server.MapPath("~/curl/curl.exe");
                DataSources.SaveSchedule(ds.Id, ds.Schedule, curlAddress, filePath);
            }

            try
            {
               // A client-supplied script is used as-is. Only an empty one is generated from the
               // model.
               if (string.IsNullOrEmpty(model.script) )
                {
                    model.script = model.GetScript();
                }
                DataSources.HasPermissionToQuery(model.script, User.Identity.Name);
                BLL.Log.LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
                // Builds the table from the stored definition. Any exception from the query check,
                // this refresh or the OLAP step lands in the catch below.
                await Helper.RefreshDataTable(
                    ds.Id,
                    User.Identity.Name,
                    true,
                    null,
                    null,
                    routeInfo
                );
                OlapHelper.AddTableWithProcess(ds, routeInfo);
                // Clears the cached column list for this source so later reads see the rebuilt
                // schema.
                DatasourceColumns.Instance.Reset(ds.Id);

            }
            catch (Exception e)
            {
                // On failure an edited row gets its earlier field values back, with a null Schema
                // stored as "", while a newly created row is removed. The error is then rethrown
                // as a UserErrorException instead of returning JSON.
                var ds2 = db.tbl_DataSources.Find(ds.Id);
                if (isEdit)
                {
                    ds2.LastRefresh = backupDs.LastRefresh;
                    ds2.Name = backupDs.Name;
                    ds2.Schema = backupDs.Schema == null ? "" : backupDs.Schema;
                    ds2.TableName = backupDs.TableName;
                    ds2.Type = backupDs.Type;
                    ds2.AutoReresh = backupDs.AutoReresh;
                    ds2.Detail = backupDs.Detail;
                    ds2.Schedule = backupDs.Schedule;
                }
                else
                {
                    db.tbl_DataSources.Remove(ds2);
                }
                db.SaveChanges();

                throw new UserErrorException(e);
            }

            // Ownership is looked up again after saving. For a new source it is the current user,
            // because Owner was set above.
            security_Users user2 = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
            bool IsOwner = db.tbl_DataSources.Where(m => m.Id == ds.Id && m.Owner == user2.Id).Count() > 0;
            bool HasGrantPermission = Permissions.HasFunctionalPermission((int)Enums.eObjectTypes.CanGrantPermission, User.Identity.Name);
            // Role grants from the model are applied when the source is new, when the user owns
            // it, or when the user holds the grant right. Otherwise they are ignored and the save
            // still succeeds.
            if (!isEdit || IsOwner || HasGrantPermission)
            {
                Permissions.AddRoleActios(model.RolesActions, (int)ds.Id, (int)Enums.eObjectTypes.JoinDataSource);
            }

            return Json(new { success = true });
        }

        /// <summary>
        /// Runs the join's SQL against the application database and returns up to 200 rows with row
        /// numbers, without saving anything.
        /// </summary>
        public JsonResult Test(JoinDatasourseModel model)
        {
            BLL.Log.LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Enums.eObjectTypes.EditJoinDataSource, User.Identity.Name, routeInfo);
            
                // The name is not required for a preview, so its validation error is dropped.
                ModelState.Remove("name");
            if (!model.relationType.Equals("JOIN"))
            { ModelState.Remove("relationsList"); }
            if (!ModelState.IsValid)
            {
                var errorString = ControllerHelper.GetModelSatateErrorString(ModelState);
                return Json(new { success = false, error = errorString });
            }
            try
            {
                if (string.IsNullOrEmpty(model.script))
                {
                    model.script = model.GetScript();
                }
                string ConnectionString = new DashboardAppDataEntities().Database.Connection.ConnectionString;
                string querystr = model.script;
                
                // Placeholders are filled from the first partition only. For example, "@{0}" and
                // "@{1}" are replaced by that partition's formulas[0] and formulas[1].
                if (model.partitions != null && model.partitions.Count() > 0)
                {
                    var formulas = model.partitions.First().formulas;
                    if (formulas != null)
                    {
                        for (int i = 0; i < formulas.Count; i++)
                        {
                            var p = formulas[i].formula;
                            querystr = querystr.Replace("@{" + i + "}", p);
                        }
                    }
                }
                // Every "[idN]" token in the final query is treated as a data source id. If the
                // user lacks Fetch on any one of them, the whole preview is refused.
                if (Regex.Matches(querystr, @"\[id(\d+)\]").Cast<Match>().Any(m => !Permissions.HasPermissionForAction((int)Enums.eObjectTypes.JoinDataSource, int.Parse(m.Groups[1].Value), (int)Enums.ePermissionType.Fetch, User.Identity.Name, routeInfo)))
                {
                    return Json(new { success = false, error = "رد دسترسی!" });
                }
                DataSources.HasPermissionToQuery(querystr, User.Identity.Name);
                List<List<string>> listData =
                    DataSources.GetTableResultOfQuery(ConnectionString, querystr, User.Identity.Name,true ,top: 200, generateRowNumbers: true);
                return Json(new { success = true, result = listData });
            }
            catch (Exception exc)
            {
                // Errors are returned as the message of the caught exception rather than thrown.
                return Json(new { success = false, error = exc.Message });
            }
        }

        /// <summary>
        /// Returns the SQL that the model generates, without running it or checking the sources it
        /// references.
        /// </summary>
        [HttpPost]
        public JsonResult GetScript(JoinDatasourseModel model)
        {

            BLL.Log.LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Enums.eObjectTypes.EditJoinDataSource, User.Identity.Name, routeInfo);
                // Applies the same relaxed validation as Test: name is optional, and relationsList
                // only counts for "JOIN".
                ModelState.Remove("name");
            if (!model.relationType.Equals("JOIN"))
            { ModelState.Remove("relationsList"); }
            if (!ModelState.IsValid)
            {
                var errorString = ControllerHelper.GetModelSatateErrorString(ModelState);
                return Json(new { success = false, error = errorString });
            }
            try
            {
                // Any exception raised while building the script becomes a failure response
                // carrying its message.
                return Json(new { success = true, script = model.GetScript() });
            }
            catch (Exception exc)
            {
                return Json(new { success = false, error = exc.Message });
            }
        }
    }
}
