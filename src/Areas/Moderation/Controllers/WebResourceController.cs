/*
 * Handles a posted web-service data source for a create, an edit or a test. A test fetches the
 * data and returns a preview of up to 100 rows with a header row, and stores nothing. A save
 * writes the tbl_DataSources row and its signature inside one database transaction, and clears
 * stored data when the interval-fetch switch changes. After commit it registers the refresh
 * schedule, applies role actions, and optionally refreshes the data and re-signs the row before
 * adding the OLAP table. It then logs the old and new models and resets the cached columns.
 */
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Log;
using BLL.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Web.Areas.Moderation.Controllers
{
    public class WebResourceController : Controller
    {
        /// <summary>
        /// Every failure leaves this action as a BLL.Process.UserErrorException, because the outer
        /// catch wraps whatever the inner blocks throw.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Add(WebResourceModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            var db = new EDMs.DashboardAppDataEntities();
            var timer = Stopwatch.StartNew();
            var ds = db.tbl_DataSources.Find(model.id);
            // Snapshot of the stored settings, taken before anything is written; it is null on
            // create. It is used later to compare ColumnStoreIndex and as oldItem in the log.
            var old = model.isEdit ? new WebResourceModel(WebResourceDetail.Decode(ds?.Detail, routeInfo), ds) : null;
            // Defaulting metainfo lets isValide here and Encode later run without a null check.
            model.metainfo = model.metainfo ?? new BLL.Process.DatasourceMetainfo();
            // Removes these intervalFetch entries so their binding errors do not make ModelState
            // invalid.
            ModelState.Remove("intervalFetch.enable");
            ModelState.Remove("intervalFetch.dateType");
            ModelState.Remove("intervalFetch.hasTrash");
            ModelState.Remove("intervalFetch.hasId");
            var ms = model.metainfo.isValide();
            // Model-state errors and metainfo errors are joined into one exception message.
            if (!ModelState.IsValid || !ms.IsValid)
            {
                throw new BLL.Process.UserErrorException($"{BLL.Process.ControllerHelper.GetModelSatateErrorString(ModelState)} {ms.Message}");
            }
            try
            {
                // Test path: fetches live data and returns it to the caller without touching the
                // stored row.
                if (model.isTest)
                {
                    var intervalFetch = IntervalFetchHelper.getRequest(model.id.Value, model.intervalFetch);
                    LogManager.Instance.Log(routeInfo, "WebResource", "Test", "Info", "", new { intervalFetch, model });
                    // The per-source edit permission is checked only when id is above zero, so a
                    // test of an unsaved source skips it.
                    if ((model.id ?? 0) > 0 && !Permissions.HasPermissionForAction((int)EDMs.Output._TblActions.datasource, model.id.Value, (int)EDMs.Output.TblRolesAction.edit, User.Identity.Name))
                        return Json(new { success = false, message = "شما مجوز ویرایش این  منبع داده را ندارید" }, JsonRequestBehavior.DenyGet);
                    // The password passes through Helper.GetPasswordWep with the source id before
                    // WebSchemaV2 uses it to fetch.
                    model.password = Helper.GetPasswordWep(model.password, model.id, routeInfo);
                    var table = await (new WebSchemaV2(model, intervalFetch, User.Identity.Name, routeInfo)).GetDataTable();
                    var schema = table.Columns.Cast<DataColumn>().Select(m => m.ColumnName).ToList();
                    // Each cell becomes a string, and at most 100 rows are kept: 250 rows give
                    // 100, 40 rows give 40.
                    var data = table.AsEnumerable().Select(m => m.ItemArray.Select(n => n.ToString()).ToList()).Skip(0).Take(table.Rows.Count > 100 ? 100 : table.Rows.Count).ToList();
                    // The column names go in at index 0, so the client reads data[0] as the
                    // header.
                    data.Insert(0, schema);
                    return Json(new { success = true, data = data });
                }
                // The global permission checked depends on the mode: EditBackup for edits,
                // NewBackup for creates.
                if (!Permissions.HasFunctionalPermission(model.isEdit ? (int)EDMs.Output.Datasource.EditBackup : (int)EDMs.Output.Datasource.NewBackup, User.Identity.Name))
                    return Json(new { success = false, message = "شما مجوز کلی ویرایش منبع داده را ندارید" }, JsonRequestBehavior.DenyGet);
                var dataSource = model.isEdit ? db.tbl_DataSources.Find(model.id) : new EDMs.tbl_DataSources();
                WebResourceDetail originalModel = null;
                // The row write, its signature and any data clearing commit or roll back together.
                using (var tr = db.Database.BeginTransaction())
                {
                    try
                    {
                        if (model.isEdit)
                        {
                            model.password = Helper.GetPasswordWep(model.password, model.id, routeInfo);
                            if (!Permissions.HasPermissionForAction((int)EDMs.Output._TblActions.datasource, model.id.Value, (int)EDMs.Output.TblRolesAction.edit, User.Identity.Name) && model.isEdit)
                                return Json(new { success = false, message = "شما مجوز ویرایش این  منبع داده را ندارید" }, JsonRequestBehavior.DenyGet);
                            // The stored settings are decoded only on edit, so the interval-fetch
                            // change check below runs only for edits.
                            originalModel = WebResourceDetail.Decode(dataSource.Detail, routeInfo);
                        }
                        else
                        {
                            // The owner is the user whose name matches the login name, ignoring
                            // case.
                            var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                            dataSource.Owner = user.Id;
                            dataSource.PackageId = model.packageId;
                        }
                        dataSource.Name = model.name;
                        if (!model.isEdit)
                            dataSource.Schema = "";
                        // An existing table name is kept on edit; a random one is made only when
                        // none is set.
                        if (string.IsNullOrEmpty(dataSource.TableName))
                            dataSource.TableName = Helper.GetRandomTableName();
                        dataSource.Type = (int)EDMs.Output.DataSourceType.WEB;
                        dataSource.ModelType = model.ModelType;
                        dataSource.AutoReresh = model.autoRefresh;
                        dataSource.Schedule = model.Schedule;
                        // A new 32-character UniqueId is made on every save, and the callback URL
                        // below is built from it.
                        dataSource.UniqueId = BLL.Process.CommonUtils.RandomString(32);
                        dataSource.Detail = (new WebResourceDetail(model)).GetEncoded(routeInfo);
                        dataSource.MetaInfo = model.metainfo.Encode();
                        if (!model.isEdit)
                        {
                            // A new row is saved first, so the signature is computed once the row
                            // has its database Id.
                            db.tbl_DataSources.Add(dataSource);
                            db.SaveChanges();
                        }
                        dataSource.Sign = Integrity.Instance.CalcSign(dataSource);
                        db.SaveChanges();
                        // ds now points to the saved row, which CreateIndex and the column reset
                        // below use.
                        ds = dataSource;
                        if (originalModel != null)
                        {
                            // A missing intervalFetch counts as disabled. Turning the switch on or
                            // off needs the stored data cleared and fetched again, so without
                            // saveData the exception rolls the transaction back.
                            if ((originalModel.intervalFetch?.enable ?? false) != (model.intervalFetch?.enable ?? false))
                            {
                                if (!model.saveData)
                                    throw new BLL.Process.UserErrorException("به دلیل تغییر تنظیمات نیاز به پاک کردن و دریافت دوباره داده‌ها است. لطفا از کلید ذخیره به همراه دریافت داده‌ها استفاده کنید.");
                                await Helper.ClearDatasource(db, model.id.Value);
                            }
                        }
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Any failure inside the transaction undoes the row changes before it is
                        // rethrown as a user error.
                        tr.Rollback();
                        throw new BLL.Process.UserErrorException(ex);
                    }
                }
                // Builds an absolute URL, using the request's scheme, to
                // Moderation/DataSource/Refresh with the UniqueId and the username.
                string callbackUrl = Url.Action("Refresh", "DataSource", new { area = "Moderation", id = dataSource.UniqueId, username = User.Identity.Name }, protocol: Request.Url.Scheme);
                string curlPath = Server.MapPath("~/curl/curl.exe");
                // The schedule is saved only after the transaction has committed.
                BLL.Process.DataSources.SaveSchedule(dataSource.Id, dataSource.Schedule, callbackUrl, curlPath);
                var user2 = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();
                // True for any create, or when the current user owns the row.
                bool isOwnerOrCreate = db.tbl_DataSources.Where(m => m.Id == dataSource.Id && m.Owner == user2.Id).Count() > 0 || !model.isEdit;
                bool haveFP = Permissions.HasFunctionalPermission((int)EDMs.Output.Setting.ManageDatasourcesRoleActions, User.Identity.Name);
                // Role actions are applied only by the owner or creator, or by a user allowed to
                // manage data source role actions.
                if (isOwnerOrCreate || haveFP)
                    Permissions.AddRoleActios(model.RolesActions, (int)dataSource.Id, (int)EDMs.Output._TblActions.datasource);
                try
                {
                    if (model.saveData)
                    {
                        // RefreshDataTable can change the row, so it is reloaded and signed again
                        // afterwards.
                        await Helper.RefreshDataTable(dataSource.Id, User.Identity.Name, false, null, null, routeInfo);
                        db.Entry(dataSource).Reload();
                        dataSource.Sign = Integrity.Instance.CalcSign(dataSource);
                        db.SaveChanges();
                    }
                    else if (model.ColumnStoreIndex != (old?.ColumnStoreIndex ?? false))
                    {
                        // The index is rebuilt only when ColumnStoreIndex differs from the stored
                        // value; on create, false is the baseline.
                        SqlServerSchema.CreateIndex((int)ds.Id, null, null, null, routeInfo);
                    }
                    OlapHelper.AddTableWithProcess(dataSource, routeInfo);
                }
                catch (Exception ex)
                {
                    // If refresh, indexing or OLAP setup fails, a newly created row is deleted. An
                    // edited row keeps the settings that were just committed.
                    if (!model.isEdit)
                    {
                        db.tbl_DataSources.Remove(dataSource);
                        db.SaveChanges();
                    }
                    throw new BLL.Process.UserErrorException(ex);
                }
            }
            catch (Exception ex)
            {
                throw new BLL.Process.UserErrorException(ex);
            }
            // Logged only on success, with the time taken by the whole request in milliseconds.
            await LogManager.Instance.LogAsync(this, "Datasources", model.isEdit ? "Edit" : "New", "Ok", model.name + " - Web-Service", JsonConvert.SerializeObject(new
            {
                type = "Web-Service",
                timer = timer.ElapsedMilliseconds,
                newItem = model,
                oldItem = old
            }));
            // Clears the cached columns for this source, so the next reads see the current schema.
            BLL.Process.DataProvider.TableForm.DatasourceColumns.Instance.Reset(ds.Id);
            return Json(new { success = true });
        }
    }
}
