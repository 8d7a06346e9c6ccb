/*
 * Saves web-resource datasources, returns test previews for them, and lists WFS datasources with
 * their column names. Add first loads any existing row as the old model used for logging,
 * validates the request, and on a test request returns at most 100 preview rows without saving
 * anything. Otherwise it checks permissions and writes the datasource row inside a transaction,
 * adding a version snapshot on edit. After commit it resets the schedule and role actions, then
 * refreshes data or rebuilds the index, and registers the table with OLAP. GetWfsDatasources reads
 * matching rows with raw SQL and pulls the column names from each stored XML schema.
 */
using Newtonsoft.Json;
using BLL.Process;
using BLL.Log;
using BLL.Process.OLAP;
using solmerio.BLL.Process;
using BLL.Process.DataSource;
using BLL.Process.DataProvider.TableForm;
using BLL.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Http;
using System.Threading.Tasks;
using System.Data.Entity;
using System.IO;
using System.Data.SqlClient;
using EDMs;
using System.Data;

namespace Web.api
{
    public class WebResourceController : ApiController
    {
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Add(WebResourceModel model)
        {
            // The same route info goes to decoding, logging and helper calls, so they all share
            // this request's context.
            var routeInfo = LogManager.GetRouteInfo(this);
            // One context serves the whole request, so the later Find on edit returns the same
            // tracked entity loaded just below.
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            // Measures the whole action; the elapsed milliseconds are written to the success log
            // entry.
            Stopwatch timer = Stopwatch.StartNew();

            //create or edit datasource 
            tbl_DataSources ds = db.tbl_DataSources.Find(model.id);

            //save info departed
            WebResourceModel old = model.isEdit ? new WebResourceModel(WebResourceDetail.Decode(ds?.Detail, routeInfo), ds) : null;

            //ensure metainfo has been read
            model.metainfo = model.metainfo ?? new DatasourceMetainfo();

            // Dropping these model-state entries stops those bound fields from making the request
            // invalid, so validity rests on the remaining entries plus the metainfo check.
            ModelState.Remove("model");
            ModelState.Remove("intervalFetch.enable");
            ModelState.Remove("intervalFetch.dateType");
            ModelState.Remove("intervalFetch.hasTrash");
            ModelState.Remove("intervalFetch.hasId");
            ModelState.Remove("model.contentType");
            if (ModelState.ContainsKey("fetchLoop.enable"))
            {
                ModelState.Remove("fetchLoop.enable");
            }

            // The returned state carries both IsValid and a Message; the message is appended to
            // the model-state errors so one exception reports both sources.
            DatasourceMetainfo.State ms = model.metainfo.isValide();

            if (!this.ModelState.IsValid || !ms.IsValid)
            {
                throw new UserErrorException(ApiControllerHelper.GetModelSatateErrorString(ModelState) + " " + ms.Message);
            }


            // Every exception inside, including UserErrorException thrown by the inner blocks, is
            // wrapped once more by the outer catch.
            try
            {
                //fetch and load data preview
                if (model.isTest)
                {
                    //interval parameter
                    var _request = IntervalFetchHelper.getRequest((long)model.id, model.intervalFetch, routeInfo);
                    // The test request is logged before the permission check, so denied tests are
                    // logged too.
                    LogManager.Instance.Log(routeInfo, "WebResource", "Test", "Info", "", new { _request, model });

                    // Item permission is only checked when the id is positive; a datasource that
                    // is not yet saved can be tested without it.
                    if ((model.id ?? 0) > 0 && !Permissions.HasPermissionForAction((int)ActionTypes.WebSeviceItem, (long)model.id, (int)ActionElementTypes.EditElement, this.User.Identity.Name))
                        return Ok(new { success = false, msg = "شما مجوز ویرایش این  منبع داده را ندارید" });
                    // The password passes through the helper with the id before the schema is
                    // built; the edit path does the same step.
                    model.password = Helper.GetPasswordWep(model.password, model.id, routeInfo);

                    var _table = await new WebSchemaV2(model, _request, this.User.Identity.Name, routeInfo).GetDataTable(false, true);

                    var _columns = _table.Columns.Cast<DataColumn>().Select(m => m.ColumnName).ToList();
                    // Every cell becomes a string and rows are capped at 100, so a 250-row table
                    // yields 100 rows; the header row inserted next makes at most 101 lists, with
                    // the column names first.
                    var _data = _table.AsEnumerable().Select(m => m.ItemArray.Select(n => n.ToString()).ToList()).Skip(0).Take(_table.Rows.Count > 100 ? 100 : _table.Rows.Count).ToList();
                    _data.Insert(0, _columns);
                    return Ok(new { success = true, data = _data });
                }


                //has web resource permission
                if (!Permissions.HasFunctionalPermission(model.isEdit ? FunctionalPermissions.DatasourceDefinitionEdit : FunctionalPermissions.DatasourceDefinitionAdd, this.User.Identity.Name))
                {
                    // Needs the edit or add functional permission, depending on isEdit.
                    return Ok(new { success = false, msg = "شما مجوز کلی ویرایش منبع داده را ندارید" });
                }


                tbl_DataSources dataSource = model.isEdit ? db.tbl_DataSources.Find(model.id)
                                                          : new tbl_DataSources();

                // Stays null for new datasources, so the interval-fetch comparison below only runs
                // on edit.
                WebResourceDetail original = null;

                //try section            
                var transaction = db.Database.BeginTransaction();

                try
                {

                    #region HasPermission
                    // Matches the username case-insensitively; the user is the version author on
                    // edit and the owner on create.
                    var user = db.security_Users.Where(m => m.Username.ToLower().Equals(this.User.Identity.Name.ToLower()))
                                                .FirstOrDefault();

                    if (model.isEdit)
                    {
                        //password
                        model.password = Helper.GetPasswordWep(model.password, model.id, routeInfo);

                        //edit for original
                        if (!Permissions.HasPermissionForAction((int)ActionTypes.WebSeviceItem, (long)model.id, (int)ActionElementTypes.EditElement, this.User.Identity.Name) && model.isEdit)
                        {
                            // The transaction is released without commit before the denial is
                            // returned.
                            transaction.Dispose();
                            return Ok(new { success = false, msg = "شما مجوز ویرایش این  منبع داده را ندارید" });
                        }

                        // Decoded before Detail is overwritten below, so it still holds the
                        // previous interval-fetch setting.
                        original = WebResourceDetail.Decode(dataSource.Detail, routeInfo);

                        //جدول ادیت
                        var version = new tbl_Versions();
                        // The version row stores a JSON snapshot of the fields as they were before
                        // this edit, because it is taken before the assignments below.
                        version.Type = (int)EDMs.VersionObjectType.Datasource;
                        version.ObjectId = (long)model.id;
                        version.user = user.Id;
                        version.Action = (int)EDMs.VersionActionType.Edit;
                        version.date = System.DateTime.Now;


                        //content
                        version.Content = Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            dataSource.Name,
                            dataSource.TableName,
                            dataSource.AutoReresh,
                            dataSource.Detail,
                            dataSource.FormDetail,
                            dataSource.LastRefresh,
                            dataSource.MetaInfo,
                            dataSource.ModelType,
                            dataSource.PackageId,
                            dataSource.Schedule,
                            dataSource.Schema,
                            dataSource.SystemType,
                            dataSource.Trash,
                            dataSource.Type,
                            dataSource.Version
                        });



                        // Saved by the first SaveChanges below and kept only if the transaction
                        // commits.
                        db.tbl_Versions.Add(version);
                    }
                    else
                    {
                        //owner and pakcage id
                        dataSource.Owner = user.Id;
                        // Owner and package are set only on create; edits keep the existing
                        // values.
                        dataSource.PackageId = model.packageId;
                    }
                    #endregion
                    dataSource.Name = model.name;
                    if (!model.isEdit)
                    {
                        // New rows start with an empty schema string; edits keep theirs.
                        dataSource.Schema = "";
                    }
                    if (string.IsNullOrEmpty(dataSource.TableName))
                    {
                        // The table name is generated once and then kept across edits.
                        dataSource.TableName = Helper.GetRandomTableName();
                    }
                    if (model.isEdit)
                    {
                        dataSource.UpdateDate = DateTime.Now;
                    }
                    else
                    {
                        dataSource.CreateDate = DateTime.Now;
                    }

                    dataSource.Type = (int)DatasourceType.WebResource;
                    dataSource.ModelType = model.ModelType;
                    dataSource.AutoReresh = model.autoRefresh;
                    dataSource.Schedule = model.Schedule;
                    // A new UniqueId is generated on every save, edits included.
                    dataSource.UniqueId = CommonUtils.RandomString(32, true, true);
                    dataSource.Detail = new WebResourceDetail(model).GetEncoded(routeInfo);
                    dataSource.MetaInfo = model.metainfo.Encode();

                    if (!model.isEdit)
                    {
                        db.tbl_DataSources.Add(dataSource);
                        // A new row is saved first so its stored values, including any generated
                        // key, exist before the signature is computed.
                        db.SaveChanges();
                    }

                    // The signature covers the final field values; any later change to the row
                    // must be re-signed, as the refresh path does.
                    dataSource.Sign = Integrity.Instance.CalcSign(dataSource);
                    db.SaveChanges();

                    //prepare for making datasource
                    ds = dataSource;


                    //if interval fetch enablity change then user should fetch data again 
                    if (original != null && (original.intervalFetch?.enable ?? false) != (model.intervalFetch?.enable ?? false))
                    {
                        // Toggling interval fetch without saveData throws; the catch below rolls
                        // back, so nothing from this save persists.
                        if (model.saveData == false)
                        {
                            throw new UserErrorException("به دلیل تغییر تنظیمات نیاز به پاک کردن و دریافت دوباره داده‌ها است." +
                                " لطفا از کلید ذخیره به همراه دریافت داده‌ها استفاده کنید.");

                        }

                        // Old data is cleared inside the transaction, and the refresh below
                        // fetches it again.
                        await Helper.ClearDatasource(db, (long)model.id);
                    }

                    transaction.Commit();
                }
                catch (System.Exception e)
                {
                    // Rolls back the row, the version snapshot and any clearing before rethrowing.
                    transaction.Rollback();
                    throw new UserErrorException(e);
                }

                //Schedule
                var pre = ActionContext.Request.RequestUri;
                // Builds the refresh link from the current request URI by swapping the route
                // segment; the schedule calls it.
                string link = DatasourcesController.getPreLink(pre, "webresource/add", "datasources/refresh");


                // Runs after commit using the saved entity held in ds.
                DatasourcesController.deleteAndSetSchedule(ds, link, this.User.Identity.Name);



                //Permission
                var user2 = db.security_Users.Where(m => m.Username.ToLower().Equals(this.User.Identity.Name.ToLower()))
                                                .FirstOrDefault();


                // True when the current user owns the datasource.
                var accessible = db.tbl_DataSources.Count(m => m.Id == dataSource.Id && m.Owner == user2.Id) > 0;
                var hasGlobalPermission = Permissions.HasFunctionalPermission(FunctionalPermissions.DatasourceDefinitionAccessPermissions, this.User.Identity.Name);
                //if ((not have access permission) and (is edit)) then do not change roles
                if ((accessible || !model.isEdit) || hasGlobalPermission)
                {
                    // Roles change for new datasources, for owners or for users with global access
                    // permission; other editors leave roles unchanged.
                    Permissions.AddRoleActios(model.RolesActions, (int)dataSource.Id, ((int)ActionTypes.WebSeviceItem));
                }


                try
                {
                    if (model.saveData)
                    {
                        // The refresh changes the row through another path, so the entity is
                        // reloaded and re-signed before saving.
                        await Helper.RefreshDataTable(dataSource.Id, this.User.Identity.Name, false, null, null, routeInfo);
                        db.Entry(dataSource).Reload();
                        dataSource.Sign = Integrity.Instance.CalcSign(dataSource);
                        db.SaveChanges();
                    }
                    else if (model.ColumnStoreIndex != (old?.ColumnStoreIndex ?? false))
                    {
                        // Runs only when ColumnStoreIndex differs from the old value; with no old
                        // model the old value counts as false, so a new datasource with it set
                        // rebuilds.
                        SqlServerSchema.CreateIndex((int)ds.Id, null, null, null, routeInfo);
                    }

                    // Runs after either branch above.
                    OlapHelper.AddTableWithProcess(db, dataSource, routeInfo);
                }
                catch (System.Exception ex)
                {
                    // Only a new datasource is removed on failure; an edited row keeps its
                    // committed changes, and the schedule and roles set above remain.
                    if (!model.isEdit)
                    {
                        db.tbl_DataSources.Remove(dataSource);
                        db.SaveChanges();
                    }
                    throw new UserErrorException(ex);
                }
            }
            catch (System.Exception exception)
            {
                throw new UserErrorException(exception);
            }



            //loging

            await LogManager.Instance.Log(this, "Datasources", model.isEdit ? "Edit" : "New", "Ok", model.name + " - Web-Service",
                  JsonConvert.SerializeObject(new { type = "Web-Service", timer = timer.ElapsedMilliseconds, newItem = model, oldItem = old }));


            try
            {
                // A failed column-cache reset is ignored, and the save still reports success.
                DatasourceColumns.Instance.Reset(ds.Id);
            }
            catch (Exception)
            {

                //skip
            }
            return Ok(new
            {
                success = true
            });


        }



        [HttpGet]
        public IHttpActionResult GetWfsDatasources()
        {
            using (var _db = new DashboardAppDataEntities())
            {
                // Selects rows with Type 5 whose Detail JSON has Type WFS, reading the url out of
                // Detail.
                var _result = EfCoreHelper.RawSqlQueryDic(
                            @"SELECT id, name, JSON_VALUE(Detail, '$.Url') url, [schema]
                             FROM dbo.tbl_DataSources
                             WHERE Type = 5 and JSON_VALUE(Detail, '$.Type') = 'WFS'
                            ", _db)
                                    .Select(m =>
                                    {
                                        var _dataSet = new DataSet();
                                        var _columns = new List<string>();
                                        // The schema is stored as DataSet XML text; an empty value
                                        // yields an empty column list.
                                        var _schema = m["schema"].ToString();
                                        if (!string.IsNullOrEmpty(_schema))
                                        {
                                            _dataSet.ReadXml(new StringReader(_schema));
                                            // Only the table named SchemaTable is read, and rows
                                            // with a null ColumnName are skipped.
                                            var _datatable = _dataSet.Tables["SchemaTable"];
                                            if (_datatable != null)
                                            {
                                                _columns = _datatable.AsEnumerable().Where(n => !n.IsNull("ColumnName")).Select(n => n["ColumnName"].ToString()).ToList();
                                            }
                                        }
                                        return new
                                        {
                                            id = m["id"],
                                            name = m["name"],
                                            url = m["url"],
                                            columns = _columns,
                                        };
                                    }).ToList();

                return Ok(new
                {
                    data = _result
                });


            }




        }



    }
}
