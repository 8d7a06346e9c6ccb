/*
 * Serves the moderation screens for data sources: listing and searching them with their folders
 * (packages), creating and editing database and OLAP connections, testing connections, refreshing
 * data, and cloning, deleting and moving items. Every action first checks a functional role and,
 * where an object is involved, a per-object permission through Permissions, then reads or writes
 * tbl_DataSources through a DashboardAppDataEntities context and answers in JSON. Saving a source
 * stores its connection settings as a serialized Detail string, recomputes the row's integrity
 * Sign after each change, replaces its refresh jobs and, for query-based sources, loads data right
 * away. If that load fails, the row is restored from a backup or removed. Scheduled jobs call the
 * anonymous Refresh action with the source's UniqueId and a username. Bulk actions take pairs of
 * [id, type] so that packages and data sources can be mixed in one request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using Microsoft.AnalysisServices.AdomdClient;
using Newtonsoft.Json;
using BLL.Security;
using EDMs;
using System.Data;

using MySql.Data.MySqlClient;
using MySql;



using BLL.Process;
using BLL.Log;
using DataSource = BLL.Process.DataSource;
using OLAP = BLL.Process.OLAP;
using Alert = BLL.Process.Alert;

namespace Web.Areas.Moderation.Controllers {
    /// <summary>
    /// MVC controller for the Moderation area; actions throw UserErrorException for user-facing
    /// failures instead of returning error views.
    /// </summary>
    public class DataSourceController : Controller {
        /// <summary>
        /// Context shared by actions that do not create their own; Index, the POST AddMsOlap and
        /// Refresh each open a separate local context instead.
        /// </summary>
        public DashboardAppDataEntities db = new DashboardAppDataEntities();

        [Log]
        public ActionResult Index(int? packageId = null, string q = null) {
            // A packageId of 0 is treated like null, so both mean the root level in the queries
            // below.
            if (packageId != null && packageId == 0)
                packageId = null;
            // Missing the DataSourceEdit role gives a JSON answer with status false rather than an
            // exception, unlike the other actions.
            if (!Permissions.HasFunctionalPermission((int)Permissions.FunctionalRoles.DataSourceEdit, User.Identity.Name))
                return Json(new { status = false, messageText = "شما مجوز ویرایش  منبع داده را ندارید" }, JsonRequestBehavior.AllowGet);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // A list of the same anonymous shape as the chart items is built and then emptied, so
            // package rows can carry an empty charts list of a matching type.
            var emptyList = new[] { new { title = "", id = 0 } }.ToList();
            emptyList.Clear();
            // Ancestor chain of the open package, sent back as openPackages; it is empty at the
            // root.
            var openPackages = packageId == null ? new List<tbl_Packages>() : Packages.getParentsPath(packageId);
            if (String.IsNullOrEmpty(q)) {
                // Lists non-trashed packages in the DATA_SOURCE scope whose Parent is the current
                // package; ToList runs the query before the projection, so getTimeDiff and the
                // list building run in memory.
                var resultPackage = db.tbl_Packages.Where(m => m.Scope == (int)ScopeList.DATA_SOURCE && !m.Trash && m.Parent == packageId).ToList().Select(m => new { charts = emptyList, id = m.Id, type = (int)Enums.ReportType.Package, name = m.Name, source = 0, time = "" }).ToList();
                // At the root, sources whose PackageId is 0 or null both count as top-level items.
                var dataSources = db.tbl_DataSources.Where(m => (packageId == null && (m.PackageId == 0 || m.PackageId == null) || m.PackageId == packageId) && !m.Trash);

                // Only ids the user may Edit survive this filter, so sources without Edit
                // permission are not listed at all.
                var dataSourcesPermited = Permissions.HasPermissionForAction((int)Permissions.SubjectType.DataSource, dataSources.Select(d => d.Id).ToList(), (int)Permissions.Action.Edit, User.Identity.Name);
                // Each source row carries its charts as title/id pairs, its Type as source, and
                // the time since LastRefresh.
                var resultDatasource = db.tbl_DataSources.Where(d => dataSourcesPermited.Contains(d.Id)).ToList().Select(m => new {
                    charts = m.tbl_Charts.Select(n => new { title = n.Name, id = n.Id }).ToList(),
                    id = (int)m.Id,
                    type = (int)Enums.ReportSources.DataSource,
                    name = m.Name,
                    source = m.Type,
                    time = CommonUtils.getTimeDiff(m.LastRefresh)
                }).ToList();
                // Packages come first in the returned model, followed by data sources; this works
                // because both lists share one anonymous type.
                resultPackage.AddRange(resultDatasource);
                var jsonData = new {
                    model = resultPackage,
                    openPackages = openPackages.Select(m => new { id = m.Id, title = m.Name }).ToList(),
                };
                return Json(jsonData, JsonRequestBehavior.AllowGet);
            }
            // Search mode ignores the current package and matches package names anywhere in the
            // scope whose lower-cased name contains q.
            var packagesSearch = db.tbl_Packages.Where(m => m.Scope == (int)ScopeList.DATA_SOURCE && !m.Trash && m.Name.ToLower().Contains(q)).ToList().Select(m => new { charts = emptyList, id = m.Id, type = (int)Enums.ReportType.Package, name = m.Name, source = 0, time = "" }).ToList();
            // Search results for sources go through the same Edit-permission filter as the folder
            // listing.
            var dataSourcesQuery = db.tbl_DataSources.Where(m => m.Name.ToLower().Contains(q) && m.Trash == false);
            var dataSourcesPermitedQ = Permissions.HasPermissionForAction((int)Permissions.SubjectType.DataSource, dataSourcesQuery.Select(d => d.Id).ToList(), (int)Permissions.Action.Edit, User.Identity.Name);
            var resultDatasourceSearch = db.tbl_DataSources.Where(m => dataSourcesPermitedQ.Contains(m.Id)).ToList().Select(m => new {
                charts = m.tbl_Charts.Select(n => new { title = n.Name, id = n.Id }).ToList(),
                id = (int)m.Id,
                type = (int)Enums.ReportSources.DataSource,
                name = m.Name,
                source = m.Type,
                time = CommonUtils.getTimeDiff(m.LastRefresh)
            }).ToList();
            packagesSearch.AddRange(resultDatasourceSearch);
            return Json(new {
                model = packagesSearch,
                openPackages = openPackages.Select(m => new { id = m.Id, title = m.Name }).ToList(),
            }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, Log, ValidateAntiForgeryToken]
        public ActionResult DeleteDataSource(int Id) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceDelete, User.Identity.Name, routeInfo);

            // A null result selects the failure message, which shows the id instead of a name; the
            // JSON status is true in both cases.
            var dataSource = DataSources.DeleteDataSource(Id, User.Identity.Name);
            if (dataSource != null)
                TempData["messageInfo"] = "منبع داده <strong>" + HttpUtility.HtmlEncode(dataSource.Name) + "</strong> با موفقیت حذف شد";
            else
                TempData["messageInfo"] = "اشکالی در روند حذف منبع داده <strong>" + Id + "</strong> به وجود آمده است";
            return Json(new { status = true }, JsonRequestBehavior.AllowGet);
        }

        [Log]
        public ActionResult AddMsOlap(int Type, int? PackageId) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceAdd, User.Identity.Name, routeInfo);

            ViewBag.IsEdit = false;
            ViewBag.Type = Type;
            ViewBag.PackageId = PackageId;
            ViewBag.Roles = db.security_Roles;
            return View();
        }


        [Log]
        [HttpPost]
        [ValidateInput(false)]

        [MvcApplication.ValidateAntiForgeryHeader]
        public async System.Threading.Tasks.Task<ActionResult> AddMsOlap(DataSource.DataSourceAddMsOlap model, int Type, bool IsEdit, int? PackageId) {
            ViewBag.IsEdit = IsEdit;
            ViewBag.Type = Type;
            ViewBag.PackageId = PackageId;
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            var routeInfo = LogManager.GetRouteInfo(this);

            DashboardAppDataEntities db = new DashboardAppDataEntities();
            // Snapshot of the stored source before any change; it is later compared for
            // ColumnStoreIndex and written to the log as oldObj.
            var old = IsEdit ? new DataSource.DataSourceAddMsOlap(db.tbl_DataSources.Find(model.Id), routeInfo) : null;
            // The single & evaluates both sides; the stored UniqueId is exposed only when editing
            // a source that has a query.
            if (model.Query != null & IsEdit)
                ViewBag.UniqueId = new DashboardAppDataEntities().tbl_DataSources.Find(model.Id).UniqueId;
            // Creating needs the DataSourceAdd role; editing needs DataSourceEdit plus Edit
            // permission on this specific source.
            if (!IsEdit)
                Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceAdd, User.Identity.Name, routeInfo);
            else {
                Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceEdit, User.Identity.Name, routeInfo);
                Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, model.Id, (int)Permissions.Action.Edit, User.Identity.Name, routeInfo);
            }

            // Type 1 is refused when the license does not allow OLAP, before anything is written.
            if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().CanUseOlap && Type == 1) {
                throw new UserErrorException("جواز استفاده از برنامه استفاده از این منبع داده را محدود کرده است.");

            }

            model.Type = Type;
            // These intervalFetch fields are dropped from validation so binding problems in them
            // cannot block the save.
            ModelState.Remove("model.intervalFetch.enable");
            ModelState.Remove("model.intervalFetch.dateType");
            ModelState.Remove("model.intervalFetch.hasTrash");
            ModelState.Remove("model.intervalFetch.hasId");

            // Port is validated only for MySQL, and Query only for MySQL and SQL Server.
            if (model.Type != (int)Enums.DatasourceType.MySql) ModelState.Remove("model.Port");
            if (model.Type != (int)Enums.DatasourceType.MySql && model.Type != (int)Enums.DatasourceType.SqlServer) ModelState.Remove("model.Query");



            ModelState.Remove("PackageId");
            var serializer = new JavaScriptSerializer();
            if (IsEdit) {
                // On edit, the password is resolved through Helper.GetPassword from the stored
                // source and the submitted value before it is saved again.
                model.Password = DataSource.Helper.GetPassword(model.Id, model.Password, routeInfo);
            }
            // Metainfo gets a default value, so isValide and Encode always have an object and
            // metaValidation is never null.
            model.metainfo = model.metainfo ?? new DatasourceMetainfo();
            var metaValidation = model.metainfo?.isValide();
            // Both model state and metainfo must be valid; otherwise control reaches the final
            // throw, which joins both error messages.
            if (ModelState.IsValid && metaValidation.IsValid) {
                // On edit, backupDs keeps the columns that are about to change, so the catch block
                // further down can write them back if the data load fails.
                var backupDs = new tbl_DataSources();
                tbl_DataSources ds;
                if (!IsEdit) {
                    // The owner is found by a case-insensitive username match; FirstOrDefault
                    // gives null if no user matches.
                    var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                    ds = new tbl_DataSources();
                    ds.Owner = user.Id;
                    ds.Name = model.Name;
                    ds.Type = model.Type;
                    // AutoRefresh comes in as a string and must parse as an int; the values "-1"
                    // and "-2" select the scheduling modes further down.
                    ds.AutoReresh = int.Parse(model.AutoRefresh);
                    ds.Schedule = model.Schedule;
                    ds.Schema = "";
                    ds.PackageId = PackageId;
                    ds.ModelType = model.ModelType;
                    var modelDetail = new DataSource.DataSourceDetailNew();
                    modelDetail.Host = model.Host;
                    modelDetail.Port = model.Port;
                    modelDetail.Database = model.Database;
                    modelDetail.Authentication = model.Authentication;
                    modelDetail.Disable = model.Disable;
                    modelDetail.ColumnStoreIndex = model.ColumnStoreIndex;
                    modelDetail.DisableMessage = model.DisableMessage;
                    modelDetail.Username = model.Username;
                    modelDetail.Password = Obfuscator.Obfuscate(model.Password, routeInfo);
                    modelDetail.Query = model.Query;
                    modelDetail.IsolationLevel = model.IsolationLevel;
                    modelDetail.CollationDefault = model.CollationDefault;
                    modelDetail.schedulePartition = model.schedulePartition;
                    modelDetail.GlobalVariableInQuery = DataSources.GetGloabalVariablesInQuery(model.Query);
                    modelDetail.intervalFetch = model.intervalFetch;
                    ds.Detail = serializer.Serialize(modelDetail);
                    // A 32-character random UniqueId identifies the source in refresh URLs instead
                    // of its numeric Id.
                    ds.UniqueId = CommonUtils.RandomString(32, true, true, false);
                    ds.MetaInfo = model.metainfo.Encode();
                    db.tbl_DataSources.Add(ds);
                    // The first save gives the new row its Id; Sign is then computed from the
                    // saved entity and written by a second save.
                    db.SaveChanges();
                    ds.Sign = Integrity.Instance.CalcSign(ds);
                    db.SaveChanges();
                    model.Id = ds.Id;
                } else {
                    // Edit path: the existing row is updated in place, and Detail is decoded so
                    // fields the form does not send are kept.
                    ds = db.tbl_DataSources.Find(model.Id);

                    backupDs.Id = ds.Id;
                    backupDs.LastRefresh = ds.LastRefresh;
                    backupDs.Name = ds.Name;
                    backupDs.Schema = ds.Schema;
                    backupDs.TableName = ds.TableName;
                    backupDs.Type = ds.Type;
                    backupDs.AutoReresh = ds.AutoReresh;
                    backupDs.Detail = ds.Detail;
                    backupDs.Schedule = ds.Schedule;
                    backupDs.Version = ds.Version;
                    backupDs.MetaInfo= ds.MetaInfo;
                    backupDs.ModelType = ds.ModelType;

                    ds.Name = model.Name;
                    ds.Type = model.Type;
                    ds.AutoReresh = int.Parse(model.AutoRefresh);
                    ds.Schedule = model.Schedule;
                    ds.MetaInfo = model.metainfo.Encode();
                    ds.ModelType = model.ModelType;
                    var modelDetail = DataSource.DataSourceDetailNew.Decode(ds.Detail);
                    // Version goes up only when the query changes: stored "SELECT a" with
                    // submitted "SELECT b" adds 1, both null leaves it, and one null with the
                    // other set adds 1.
                    if ((model.Query != null || modelDetail.Query != null) && model.Query?.Equals(modelDetail.Query) != true) {
                        ds.Version++;
                    }
                    modelDetail.Host = model.Host;
                    modelDetail.Port = model.Port;
                    modelDetail.Database = model.Database;
                    modelDetail.Authentication = model.Authentication;
                    modelDetail.Disable = model.Disable;
                    modelDetail.ColumnStoreIndex = model.ColumnStoreIndex;
                    modelDetail.DisableMessage = model.DisableMessage;
                    modelDetail.Username = model.Username;
                    modelDetail.Password = Obfuscator.Obfuscate(model.Password, routeInfo);
                    modelDetail.Query = model.Query;
                    modelDetail.IsolationLevel = model.IsolationLevel;
                    modelDetail.CollationDefault = model.CollationDefault;
                    modelDetail.schedulePartition = model.schedulePartition;
                    modelDetail.intervalFetch = model.intervalFetch;
                    modelDetail.GlobalVariableInQuery = DataSources.GetGloabalVariablesInQuery(model.Query);
                    ds.Detail = DataSource.DataSourceDetailNew.Encode(modelDetail);
                    // Sign is recomputed after all field changes and before saving, so it matches
                    // the stored values.
                    ds.Sign = Integrity.Instance.CalcSign(ds);
                    try
                    {
                        db.SaveChanges();
                    }
                    catch (System.Data.Entity.Validation.DbEntityValidationException dbEx)
                    {
                        // All entity validation errors are joined into one string, which becomes
                        // the user-facing exception.
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();

                        foreach (var validationErrors in dbEx.EntityValidationErrors)
                        {
                            sb.Append(string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:",
                                validationErrors.Entry.Entity.GetType().Name, validationErrors.Entry.State));

                            foreach (var validationError in validationErrors.ValidationErrors)
                            {
                                sb.Append(string.Format("- Property: \"{0}\", Error: \"{1}\"",
                                    validationError.PropertyName, validationError.ErrorMessage));
                            }
                        }

                        throw new UserErrorException(sb.ToString());
                    }
                }

                // Unschedule if exist
                Alert.JobManager.DropAllDatasourceJobs(ds.Id);

                // Schedule if exist
                if (!String.IsNullOrEmpty(model.AutoRefresh) && model.AutoRefresh.Equals("-1")) {
                    // "-1" means a single schedule; the job calls Refresh through an absolute URL
                    // built with the request's scheme, the UniqueId and the current username, and
                    // uses the bundled curl.exe.
                    var url = Url.Action("Refresh", "DataSource", new { area = "Moderation", id = ds.UniqueId , username = User.Identity.Name }, Request.Url.Scheme);
                    var curlPath = Server.MapPath("~/curl/curl.exe");
                    DataSources.SaveSchedule(ds.Id, ds.Schedule, url, curlPath);
                } else if (!String.IsNullOrEmpty(model.AutoRefresh) && model.AutoRefresh.Equals("-2"))
                {

                    // "-2" means partitioned refresh, which needs the partition license and throws
                    // without it.
                    if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().CanUseDatasourcePartition)
                    {
                        throw new UserErrorException("برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
                    }

                    // schedulePartition holds a JSON list of partitions; each one marked for
                    // scheduled refresh gets its own job, and its list position i is passed as
                    // partitionIndex.
                    var partitions = serializer.Deserialize<List<DataSource.PartitionMetaData>>(model.schedulePartition);
                    var curlPath = Server.MapPath("~/curl/curl.exe");
                    for (int i = 0; i < partitions.Count; i++)
                    {
                        var p = partitions[i];
                        if (p.autoRefresh == (int)Enums.DatasourceAutoRefresh.Schduale)
                        {
                            var schedule = serializer.Serialize(p.schedule);
                            var url = Url.Action("Refresh", "DataSource", new { area = "Moderation", id = ds.UniqueId, username = User.Identity.Name, partitionIndex = i }, Request.Url.Scheme);


                            BLL.Process.DataSources.SaveSchedule(ds.Id, schedule, url, curlPath, i);
                        }
                    }
                    
                }

                // Role actions are applied when the user owns the source, holds PermissionGrant,
                // or is creating it; the single | evaluates the grant check even for owners.
                var user2 = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                var isOwner = db.tbl_DataSources.Where(m => m.Id == (int)model.Id && m.Owner == user2.Id).Count() > 0;
                if (isOwner | Permissions.HasFunctionalPermission((int)Permissions.FunctionalRoles.PermissionGrant, User.Identity.Name) || !IsEdit)
                {
                    Permissions.AddRoleActios(model.RolesActions, (int)model.Id, (int)Permissions.SubjectType.DataSource);
                }
                // Data is loaded only for sources that have a query; other sources skip straight
                // to the final save.
                if (model.Query != null) {
                    try {
                        // A full refresh runs on create or when saveData is set; otherwise only
                        // the index is rebuilt, and only if ColumnStoreIndex differs from the
                        // stored value (a missing old value counts as false).
                        if (model.saveData || !IsEdit){
                            // The timer restarts here, so on this path the runtime written to the
                            // final log covers only the data load and what follows.
                            timer = System.Diagnostics.Stopwatch.StartNew();
                            Debugger.LogString("### Helper.RefreshDataTable 1", ds.Name, "time", timer.ElapsedMilliseconds);
                            await DataSource.Helper.RefreshDataTable(ds.Id, User.Identity.Name, true, null, null, LogManager.GetRouteInfo(this));
                            Debugger.LogString("### Helper.RefreshDataTable 2", ds.Name, "time", timer.ElapsedMilliseconds);
                        }
                        else if (model.ColumnStoreIndex != (old?.ColumnStoreIndex ?? false))
                        {
                            DataSource.SqlServerSchema.CreateIndex((int)ds.Id, null, null, null, routeInfo);
                        }
                        // The OLAP table step runs after either branch whenever a query exists.
                        OLAP.OlapHelper.AddTableWithProcess(ds, routeInfo);
                        Debugger.LogString("### Helper.RefreshDataTable 3", ds.Name, "time", timer.ElapsedMilliseconds);
                    } catch (Exception e) {
                        var backUp = db.tbl_DataSources.Find(ds.Id);
                        if (IsEdit) {
                            backUp.LastRefresh = backupDs.LastRefresh;
                            backUp.Name = backupDs.Name;
                            backUp.MetaInfo = backupDs.MetaInfo;
                            backUp.Schema = backupDs.Schema;
                            backUp.TableName = backupDs.TableName;
                            backUp.Type = backupDs.Type;
                            backUp.AutoReresh = backupDs.AutoReresh;
                            backUp.Detail = backupDs.Detail;
                            backUp.Schedule = backupDs.Schedule;
                            backUp.Version = backupDs.Version;
                            backUp.ModelType = backupDs.ModelType;
                            backUp.Sign = Integrity.Instance.CalcSign(backUp);
                        } else {
                            db.tbl_DataSources.Remove(backUp);
                        }
                        db.SaveChanges();
                        throw new UserErrorException(e);
                    }
                }
                // Persists any remaining tracked changes on this context before logging.
                db.SaveChanges();
                // Passwords are cleared on both models before they are serialized into the log
                // entry.
                model.Password = null;
                if (old != null)
                    old.Password = null;
                await LogManager.Instance.LogAsync(this, "Datasources", IsEdit ? "Edit" : "New", "Ok", model.Name + " - Sql-Server",
                         JsonConvert.SerializeObject(new { type = "Sql-Server", runtime = timer.ElapsedMilliseconds, newObj = model, oldObj = old }));
                return Json(new { status = true });
            }
            throw new UserErrorException($"{ControllerHelper.GetModelSatateErrorString(ModelState)} {metaValidation.Message}"); 
        }

        [Log]
        public ActionResult AddDataSource(int? PackageId) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceAdd, User.Identity.Name, routeInfo);
            ViewBag.PackageId = PackageId;
            return View();
        }

        [Log]
        public ActionResult EditDataSource(int Id, int? PackageId) {
            ViewBag.PackageId = PackageId;
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, Id, (int)Permissions.Action.Edit, User.Identity.Name, routeInfo);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceEdit, User.Identity.Name, routeInfo);
            ViewBag.IsEdit = true;
            var ds = DataSources.GetDataSourceById(Id);
            if (ds.Type == (int)Enums.DatasourceType.Excel)
                return RedirectToAction("Index", "Excel", new { area = "Moderation", id = ds.Id, PackageId = PackageId });
            if (ds.Type == (int)Enums.DatasourceType.WebResource)
                return RedirectToAction("Index", "WebResource", new { area = "Moderation", id = ds.Id, PackageId = PackageId });
            if (ds.Type == (int)Enums.DatasourceType.JoinTable)
                return RedirectToAction("Index", "JoinDataSource", new { area = "Moderation", id = ds.Id, PackageId = PackageId });
            var dataSourceModel = new DataSource.DataSourceAddMsOlap(ds, LogManager.GetRouteInfo(this));
            if(dataSourceModel.Query != null)
                ViewBag.UniqueId = ds.UniqueId;
            ViewBag.Type = dataSourceModel.Type;

            ViewBag.Roles = db.security_Roles;
            // Existing role permissions on this source, passed to the view to prefill the grid.
            ViewBag.Permissions = db.security_PermissionsInRoles.Where(r => r.ObjectId == Id && r.ObjectType == (int)Permissions.SubjectType.DataSource);

            var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
            // IsOwner and HasGrantPermission let the view apply the same grant rule that the POST
            // AddMsOlap uses when saving.
            ViewBag.IsOwner = db.tbl_DataSources.Where(m => m.Id == Id && m.Owner == user.Id).Count() > 0;
            ViewBag.HasGrantPermission = Permissions.HasFunctionalPermission((int)Permissions.FunctionalRoles.PermissionGrant, User.Identity.Name);


            return View("AddMsOlap", dataSourceModel);
        }


        [Log]
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult TestMsOlap(DataSource.DataSourceAddMsOlap model) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceAdd, User.Identity.Name, routeInfo);

            ModelState.Remove("model.intervalFetch.enable");
            ModelState.Remove("model.intervalFetch.dateType");

            ViewBag.Type = model.Type;
            if (model.Type != (int)Enums.DatasourceType.MySql) ModelState.Remove("model.Port");
            if (model.Type != (int)Enums.DatasourceType.MySql && model.Type != (int)Enums.DatasourceType.SqlServer) ModelState.Remove("model.Query");

            if (!ModelState.IsValid) {
                throw new UserErrorException(ControllerHelper.GetModelSatateErrorString(ModelState));
            }

            // An Id above 0 refers to an existing source, so Edit permission on it is required
            // before its stored password is used.
            if (model.Id > 0)
                Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, model.Id, (int)Permissions.Action.Edit, User.Identity.Name, routeInfo);
            model.Password = DataSource.Helper.GetPassword(model.Id, model.Password, LogManager.GetRouteInfo(this));
            if (model.Type == (int)Enums.DatasourceType.MsOlap) {
                // The impersonation step runs before the ADOMD connection is opened.
                DataSources.GetImpersonateConnection(model.Username, model.Password);
                var connection = new AdomdConnection(model.GetConnectionString());
                try {
                    connection.Open();
                    // With no query, the reply is only a success message containing the cube
                    // count.
                    var cubeCount = connection.Cubes.Count;
                    connection.Close();
                    var result = new List<List<String>>();
                    if (String.IsNullOrEmpty(model.Query)) {
                        return Json(new {
                            success = true
                            , result
                            , message = $"اتصال با موفقیت انجام شد. تعداد موجودیت‌های فعال پایگاه داده شما برابر {cubeCount} می‌باشد."
                        });
                    } else {
                        // The MDX result comes back as text: it is split into non-empty lines and
                        // each line on commas, and at most 500 rows are returned.
                        var resultRows = DataSources.getMdxResult(model, User.Identity.Name).Split(new String[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var r in resultRows) {
                            result.Add(r.Split(',').ToList());
                        }
                    }
                    return Json(new { result = result.Take(500).ToList() });
                } finally {
                    // The finally block closes the connection even when Open or the query throws;
                    // Close also runs again after the earlier close.
                    connection.Close();
                }

            } else if (model.Type == (int)Enums.DatasourceType.SqlServer) {

                var query = model.Query;
                // In partition mode, each placeholder @{i} in the query is replaced by formula i
                // of the first partition, e.g. "SELECT * FROM t WHERE @{0}" with formula "x > 5"
                // becomes "SELECT * FROM t WHERE x > 5".
                if (model != null && !String.IsNullOrEmpty(model.AutoRefresh) && model.AutoRefresh.Equals("-2"))
                {
                    if (!BLL.ApplicationLicense.ClientLicenseManager.GetInstance().CanUseDatasourcePartition)
                    {
                        throw new UserErrorException("برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
                    }
                    var serializer = new JavaScriptSerializer();
                    var Formulas =  serializer.Deserialize<List<DataSource.PartitionMetaData> >(model.schedulePartition).First().formulas;
                    if (Formulas != null)
                    {
                        for (int i = 0; i < Formulas.Count; i++)
                        {
                            var f = Formulas[i].formula;
                            query = query.Replace("@{" + i + "}", f);
                        }
                    }
                }
                // If interval fetching applies to this source, its patterns in the query are
                // replaced before the query runs.
                var intervalFetch = DataSource.IntervalFetchHelper.getRequest(model.Id, model.intervalFetch);
                if (intervalFetch != null)
                    query = intervalFetch.replacePatterns(query);
                // Runs the prepared query with the row argument 200; Authentication == 1 chooses
                // the credential mode, and the username and password are passed along.
                var result = DataSources.GetTableResultOfQuery(model.GetConnectionString(), query, User.Identity.Name, true, 200, model.Authentication == 1, model.Username, model.Password);
                return Json(new { result = result });
            } else if (model.Type == (int)Enums.DatasourceType.MySql) {
                // For MySQL only opening the connection is tested, and an empty result is
                // returned.
                var connection = new MySqlConnection(model.GetConnectionString());
                try {
                    connection.Open();
                    var startUpCatalog = connection.Database;
                    connection.Close();
                    return Json(new { result = new List<List<String>>() });
                } finally {
                    connection.Close();
                }
            }
            // Any other source type ends in an exception.
            throw new UserErrorException("این تست هنوز پیاده‌سازی نشده است");
        }


        [Log]
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult GetColumnList(DataSource.DataSourceAddMsOlap model) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceAdd, User.Identity.Name, routeInfo);
            ModelState.Remove("model.intervalFetch.enable");
            ModelState.Remove("model.intervalFetch.dateType");
            ViewBag.Type = model.Type;
            if (model.Type != (int)Enums.DatasourceType.MySql) ModelState.Remove("model.Port");
            if (model.Type != (int)Enums.DatasourceType.MySql && model.Type != (int)Enums.DatasourceType.SqlServer) ModelState.Remove("model.Query");
            if (!ModelState.IsValid) {

                return Json(new {
                    success = false,
                    messages = ControllerHelper.GetModelSatateErrorString(ModelState)
                });
            }
            if (model.Type == (int)Enums.DatasourceType.MsOlap) {
                DataSources.GetImpersonateConnection(model.Username, model.Password);

                var user = Users.getUserByUsername(User.Identity.Name);
                var userModel = new Users.EditUserModel(user);
                // The ADOMD connection string takes the current user's Lang setting.
                var connection = new AdomdConnection(model.GetConnectionString(userModel.Lang));
                try {

                    connection.Open();
                    var startUpCatalog = connection.Cubes.Count;
                    connection.Close();
                    // With no query, only connectivity is reported, without columns.
                    if (model.Query == null)
                        return Json(new { success = true });
                    var result = new List<List<String>>();
                    var resultRows = DataSources.getMdxResult(model, User.Identity.Name).Split(new String[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var r in resultRows) {
                        result.Add(r.Split(',').ToList());
                    }
                    return Json(new { success = true, columns = result.Take(500).ToList() });
                } catch (Exception e) {
                    connection.Close();
                    return
                   Json(new {
                       success = false, messages = e.Message
                   });
                }

            } else if (model.Type == (int)Enums.DatasourceType.SqlServer) {
                try {

                    // For SQL Server the column list comes from running the query through
                    // GetColumnListOfQuery.
                    var columns = DataSources.GetColumnListOfQuery(model.GetConnectionString(), model.Query, User.Identity.Name, model.Authentication == 1);
                    return Json(new { success = true, columns = columns });
                } catch (Exception e) {
                    return

                   Json(new {
                       success = false, messages = e.Message
                   });
                }
            } else if (model.Type == (int)Enums.DatasourceType.MySql) {
                // For MySQL, success only means the connection could be opened.
                var connection = new MySqlConnection(model.GetConnectionString());
                try {
                    connection.Open();
                    var startUpCatalog = connection.Database;
                    connection.Close();
                    return Json(new { success = true });
                } catch (Exception e) {
                    connection.Close();
                    return Json(new { success = false, messages = e.Message });
                }
            }
            return Json(new { success = false, messages = "این تست هنوز پیاده‌سازی نشده است" });

        }

        [AllowAnonymous]
        [Log]
        public async Task<JsonResult> Refresh(String id, String username ,bool forceRefresh=true , int? partitionIndex = null) {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var ds = db.tbl_DataSources.Where(m => m.UniqueId.Equals(id)).FirstOrDefault();
            var user = Users.getUserByUsername(username);
            // An unknown UniqueId or username is logged and thrown; the message names whichever
            // lookup failed.
            if (ds == null || user == null) {
                string message = $"Invalid {(ds != null ? ("UniqueId " + ds?.Name) : ("Username " + username))}!!!";
                await LogManager.Instance.LogAsync(this, "Datasources", "Refresh", "Failed", ds?.Name, JsonConvert.SerializeObject(new { runtime = timer.Elapsed, error = message, sessionUsername = username , uniqueId = id ,forceRefresh = forceRefresh ,partitionIndex = partitionIndex }));
                throw new UserErrorException(message);
            }

            DataSource.RefreshManager.Request request = null;
            try {
                // The actual work is handed to the RefreshManager singleton; forceRefresh defaults
                // to true.
                request = await DataSource.RefreshManager.GetInstance().Refresh(
                    new DataSource.RefreshManager.Request {
                        DatasourceId = ds.Id,
                        Datasource = ds,
                        SessionUsername = user.Username,
                        PartitionIndex = partitionIndex
                    }, forceRefresh, LogManager.GetRouteInfo(this)
                );
                await LogManager.Instance.LogAsync(this, "Datasources", "Refresh", "Ok", ds.Name, JsonConvert.SerializeObject(new { runtime = timer.Elapsed }));
            }catch(Exception e)
            {
                // Failures are logged with their stack trace and then rethrown wrapped for the
                // caller.
                await LogManager.Instance.LogAsync(this, "Datasources", "Refresh", "Failed", ds.Name, JsonConvert.SerializeObject(new { runtime = timer.Elapsed, error = e.Message, stackTrace = e.StackTrace }));
                throw new UserErrorException(e);
            }
            // Times and ExceptionMessage come from the returned request; the null-conditional
            // access yields null if no request was set.
            return Json(new { status = true , runtime = timer.ElapsedMilliseconds ,message = "Successfully finished. " , times = request?.Times , exception = request?.ExceptionMessage}, JsonRequestBehavior.AllowGet);

        }

        [HttpPost]
        [Log]
        public async Task<JsonResult> Clone(List<int[]> Ids) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceAdd, User.Identity.Name, routeInfo);


            var nIds = Ids?.Select(m => new { id = m[0], type = m[1] }).ToList();
            List<tbl_DataSources> listDs = new List<tbl_DataSources>();
            List<tbl_Packages> listPk = new List<tbl_Packages>();
            var result = new List<String>();
            if (Ids != null) {
                var datasourceIds = nIds.Where(m => m.type == (int)Enums.ReportSources.DataSource).Select(m => m.id).ToList();
                // Names of the selected sources are collected for the log entry.
                result = db.tbl_DataSources.Where(m => datasourceIds.Contains((int)m.Id)).Select(m => m.Name).ToList();
                var t = $"<ul><li>{string.Join("</li><li>", result)}</li></ul>";
                foreach (var Id in datasourceIds) {
                    Ids.ForEach(m => {
                        // Edit permission on the source must pass before DataSources.Clone runs; a
                        // denial throws and stops the remaining clones.
                        Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, Id, (int)Permissions.Action.Edit, User.Identity.Name, routeInfo);
                    });
                    var detachedDs = DataSources.Clone(Id, User.Identity.Name);
                    listDs.Add(detachedDs);
                    db.SaveChanges();
                }
                nIds.Where(m => m.type == (int)Enums.ReportType.Package).Select(m => m.id).ToList().ForEach(m => {
                    var original = db.tbl_Packages.Find(m);
                    // Packages are cloned under their original parent in the DATA_SOURCE scope.
                    var package = Packages.ClonePackage(original.Id, original.Parent, (int)ScopeList.DATA_SOURCE, User.Identity.Name);
                    listPk.Add(package);
                });
            }
            db.SaveChanges();
            await LogManager.Instance.LogAsync(this, "Datasources", "Copy", "Ok", string.Join(", ", result),
                     JsonConvert.SerializeObject(result));
            // The new items are returned in list-row form so the client can insert them without
            // reloading.
            return Json(
                new { status = true ,
                dataSources =  listDs.Select(m => new { id = m.Id, title = m.Name, type = m.Type, source = (int)Enums.ReportSources.DataSource, time = CommonUtils.getTimeDiff(m.LastRefresh), isCleanse=true }).ToList(),
                packages = listPk.Select(m => new { id = m.Id, title = m.Name, type = (int)Enums.ReportType.Package }).ToList()
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Delete(List<int[]> Ids) {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Permissions.FunctionalRoles.DataSourceDelete, User.Identity.Name, routeInfo);

            var nIds = Ids?.Select(m => new { id = m[0], type = m[1] }).ToList();
            string result = "";
            string folderResult = "";
            // A typed empty list of the same shape as nIds items is created, so the deleted pairs
            // can be collected and returned.
            var deletedIds = new[] { new { id = 1, type = 1 } }.ToList();
            deletedIds.Clear();
            var dbNames = new List<String>();

            if (Ids != null) {
                var datasourceIds = nIds.Where(m => m.type == (int)Enums.ReportSources.DataSource).ToList();
                // All data sources are loaded and then filtered in memory against the selected
                // ids.
                var dataSources = db.tbl_DataSources.ToList().Where(m => datasourceIds.Exists(n => m.Id == n.id));

                result = string.Join("", dataSources.Select(m => "<li>منبع داده <b>" + HttpUtility.HtmlEncode(m.Name) + "</b></li>").ToList());
                dbNames = dataSources.Select(m => m.Name).ToList();

                // Delete permission is checked for every source before any deletion, so one denied
                // id aborts the request with nothing removed.
                foreach (var datasourceId in datasourceIds)
                    Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, datasourceId.id, (int)Permissions.Action.Delete, User.Identity.Name, routeInfo);

                foreach (var Id in datasourceIds) {
                    DataSources.DeleteDataSource(Id.id, User.Identity.Name);
                    db.SaveChanges();
                    deletedIds.Add(Id);
                }

                var packageIds = nIds.Where(m => m.type == (int)Enums.ReportType.Package).ToList();
                // Folder names are read before DeletePackages runs, so the message can still show
                // them.
                folderResult = string.Join("", db.tbl_Packages.ToList().Where(m => packageIds.Select(n => n.id).ToList().Contains(m.Id)).Select(m => "<li>پوشه <b>" + HttpUtility.HtmlEncode(m.Name) + "</b></li>").ToList());
                Packages.DeletePackages(packageIds.Select(n => n.id).ToList(), User.Identity.Name);
                deletedIds.AddRange(packageIds);
            }
            // Names were HTML-encoded while being built, because the message is returned as
            // markup.
            var message = "موارد زیر با موفقیت حذف شدند <ul>" + result + folderResult + "</ul>";
            await LogManager.Instance.LogAsync(this, "Datasources", "Delete", "Ok", string.Join(", ", dbNames),
                     JsonConvert.SerializeObject(dbNames));
            return Json(new { status = true, deletedIds = deletedIds, messageText = message });
        }


        [Log]
        [HttpPost]
        public ActionResult MoveToPackage(List<int[]> Ids, int? packageId) {
            var nIds = Ids.Select(m => new { id = m[0], type = m[1] }).ToList();
            var routeInfo = LogManager.GetRouteInfo(this);
            // Each moved package must pass the package edit check.
            nIds.Where(m => m.type == (int)Enums.ReportType.Package).ToList().ForEach(m => {
                Packages.hasEditPermission(m.id, (int)ScopeList.DATA_SOURCE, User.Identity.Name);
            });
            Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, nIds.Where(m => m.type == (int)Enums.ReportSources.DataSource).Select(m => m.id).ToList(), (int)Permissions.Action.Edit, User.Identity.Name);
            if (Ids != null) {
                // CanMove receives the package ids and the target, with -1 standing for the root,
                // and may refuse the move with status false.
                if (!Packages.CanMove(nIds.Where(m => m.type == (int)Enums.ReportType.Package).Select(m => m.id).ToList(), packageId ?? -1))
                    return Json(new { status = false, message = "امکان انتقال وجود ندارد" });
                foreach (var Id in nIds.Where(m => m.type == (int)Enums.ReportSources.DataSource)) {
                    Permissions.HasPermissionForActionWithException((int)Permissions.SubjectType.DataSource, Id.id, (int)Permissions.Action.Edit, User.Identity.Name, routeInfo);
                }
                db.tbl_DataSources.ToList().Where(m => nIds.Exists(n => n.type == (int)Enums.ReportSources.DataSource && n.id == m.Id)).ToList().ForEach(m => {
                    // Sign is recomputed because PackageId is part of the changed row.
                    m.PackageId = packageId;
                    m.Sign = Integrity.Instance.CalcSign(m);
                });
                // Packages only get a new Parent, and one SaveChanges stores both kinds of change.
                db.tbl_Packages.ToList().Where(m => nIds.Exists(n => n.type == (int)Enums.ReportType.Package && n.id == m.Id)).ToList().ForEach(m => m.Parent = packageId);
                db.SaveChanges();
            }
            return Json(new { status = true, nIds = nIds });
        }
    }
}
