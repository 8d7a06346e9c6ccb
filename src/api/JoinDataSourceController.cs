/*
 * Serves the web API for relation (join) data sources: listing the sources a user may view with
 * their column names and partition counts, previewing a source's rows, deleting a source with its
 * view, saving a join definition and refreshing its table, and testing or generating the join's
 * SQL. Each endpoint checks a functional permission, and usually a per-resource permission,
 * through Permissions. Denials and failures come back as HTTP 200 with result=false, so clients
 * must read the result flag. getColumn is the shared step that turns a stored XML schema into a
 * ColumnInfo, and both listing endpoints feed it. SaveRelation saves the entity before scheduling
 * and refreshing, and restores or removes it if the refresh fails.
 */
using static BLL.Process.AnalysisHelper.DataObjects;
using BLL.Process.DataSource;
using BLL.Security;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;

namespace Web.api
{
    /// <summary>
    /// Endpoints are HTTP GET or POST; the POST actions also require an anti-forgery token through
    /// WebApiConfig.ValidateAntiForgeryToken.
    /// </summary>
    public class JoinDataSourceController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetDatasourceList(bool noColumn = false)
        {
            // The denial text goes under the key msg here, while the per-resource denials in
            // GetDatasourceColumn and ExploreDatasource use message.
            if (!Permissions.HasFunctionalPermission((int)DefinedFunctionality.GetDatasourceList, User.Identity.Name))
            {
                return Ok(new { result = false, msg = "شما مجوز ویرایش  منبع داده را ندارید" });
            }
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            using (var db = new EDMs.DashboardAppDataEntities())
            {
                var serializer = new JavaScriptSerializer();
                // Every id is loaded so that one call to the permission service can return the
                // subset this user may view; the query below then keeps only ids in that subset.
                var allDsIds = db.tbl_DataSources.Select(m => (int)m.Id).ToList();
                var permittedId = Permissions.HasPermissionForAction((int)DefinedResource.DataSource, allDsIds, (int)DefinedActions.View, User.Identity.Name);

                // Sources with an empty Schema are excluded because getColumn parses Schema as
                // XML.
                var query = db.tbl_DataSources
                    .Where(m => !string.IsNullOrEmpty(m.Schema))
                    .Where(m => permittedId.Contains((int)m.Id));

                // The anonymous projection is materialized with ToList before the second Select,
                // because getColumn is ordinary C# that cannot run inside the database query; it
                // then runs once per source and may query the database again each time.
                var list = query
                    .Select(m => new
                    {
                        m.Id,
                        m.Name,
                        m.Type,
                        m.Schema,
                        m.ModelType
                    })
                    .ToList()
                    .Select(m =>
                    {
                        // With noColumn the schema is not parsed at all: Fields stays null and
                        // PartitionCount is 0, unlike getColumn, which returns a list and a count
                        // or null.
                        if (noColumn) {
                            return new ColumnInfo
                            {
                                Id = m.Id,
                                Name = m.Name,
                                Type = m.Type,
                                Fields = null,
                                PartitionCount = 0,
                                ModelType=m.ModelType
                            };
                        }
                        // A detached entity is rebuilt from the projected fields; Detail is not
                        // projected, which is why getColumn looks the row up again for Relation
                        // sources. getColumn returns Id 0 when the schema has no SchemaTable, and
                        // the Where that follows drops those entries before sorting by descending
                        // Id.
                        return getColumn(
                            db,
                            new EDMs.tbl_DataSources
                            {
                                Id = m.Id,
                                Name = m.Name,
                                Type = m.Type,
                                Schema = m.Schema,
                                ModelType=m.ModelType
                            },
                            routeInfo);
                    })
                    .Where(m => m.Id > 0)
                    .OrderByDescending(m => m.Id)
                    .ToList();

                return Ok(list);
            }
        }

        [HttpGet]
        public IHttpActionResult GetDatasourceColumn(long id)
        {
            // Uses the same functional permission as the list endpoint, then checks view
            // permission on this one id.
            if (!Permissions.HasFunctionalPermission((int)DefinedFunctionality.GetDatasourceList, User.Identity.Name))
            {
                return Ok(new { result = false, msg = "شما مجوز ویرایش  منبع داده را ندارید" });
            }
            if (!Permissions.HasPermissionForAction((int)DefinedResource.DataSource, id, (int)DefinedActions.View, User.Identity.Name))
                return Ok(new { result = false, message = "رد دسترسی!" });
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            using (var db = new EDMs.DashboardAppDataEntities())
            {
                // Loads the full entity, including Schema and Detail, for getColumn.
                var m = db.tbl_DataSources.FirstOrDefault(item => item.Id == id);
                return Ok(getColumn(db, m, routeInfo));
            }
        }

        /// <summary>
        /// Builds a ColumnInfo from a data source row. Fields holds the ColumnName values from the
        /// schema, followed by the names of matching calculated columns. PartitionCount comes from
        /// the SSAS schedule partitions or from the Relation Detail JSON, and is null otherwise. A
        /// schema with no SchemaTable yields Id 0, which callers use as a marker.
        /// </summary>
        public static ColumnInfo getColumn(EDMs.DashboardAppDataEntities db, EDMs.tbl_DataSources m, BLL.Log.LogManager.RouteInfo routeInfo)
        {

            var serializer = new JavaScriptSerializer();
            var dataSet = new DataSet();
            // Schema is expected to be DataSet XML containing a table named SchemaTable, with one
            // row per column.
            dataSet.ReadXml(new StringReader(m.Schema));
            var table = dataSet.Tables["SchemaTable"];


            // Id 0 marks this result so that GetDatasourceList can filter it out; Fields is an
            // empty list, not null.
            if (table == null)
            {
                return new ColumnInfo
                {
                    Id = 0,
                    Name = m.Name,
                    Type = m.Type,
                    Fields = new List<string>(),
                    PartitionCount = 0,
                    ModelType=m.ModelType
                };
            }
            // Rows whose ColumnName is null are skipped; rows named A, null and B give ["A", "B"].
            var fields = table.AsEnumerable().Where(n => !n.IsNull("ColumnName")).Select(n => n["ColumnName"].ToString()).ToList();

            // Multidimensional model types match calculated columns stored with FormulaType
            // ColOrMes; every other model type matches those stored with FormulaType Datasource.
            var formulaType = m.ModelType == (int)BLL.Process.OLAP.ConnectionStringHelper.SourceType.MultiDimensional? BLL.Process.OLAP.CalculateColumnHelper.FormulaType.ColOrMes: BLL.Process.OLAP.CalculateColumnHelper.FormulaType.Datasource;
            var primCalculate = db.tbl_OlapCalculatedColumn.Where(g => g.DatasourceId == m.Id && g.FormulaType == (int)formulaType).ToList();
            // Calculated column names are appended after the physical columns, so Fields always
            // lists the schema columns first.
            primCalculate.ForEach(item =>
            {
                var h = Hierarchy.getFromCalculate(item);
                fields.Add(h.Name);
            });

            // For SSAS sources the partition count comes from the schedulePartition JSON exposed
            // by DataSourceAddMsOlap. When that JSON is empty, control falls through to the final
            // return with a null count.
            if (m.Type == (int)DashSourcesType.SSAS)
            {
                var manageDs = new DataSourceAddMsOlap((int)m.Id, routeInfo);
                if (!string.IsNullOrEmpty(manageDs.schedulePartition))
                {
                    // The count is the number of deserialized PartitionMetaData entries; three
                    // entries give PartitionCount 3.
                    var partitions = serializer.Deserialize<List<PartitionMetaData>>(manageDs.schedulePartition);

                    {
                        return new ColumnInfo
                        {
                            Id = m.Id,
                            Name = m.Name,
                            Type = m.Type,
                            Fields = fields,
                            PartitionCount = partitions.Count,
                            ModelType=m.ModelType
                        };
                    }
                }
            }
            else if (m.Type == (int)DashSourcesType.Relation)
            {
                {
                    // The row is found again by id because the entity passed in from
                    // GetDatasourceList is rebuilt without Detail. If no row is found, control
                    // falls through to the final return.
                    var ds = db.tbl_DataSources.Find(m.Id);
                    if (ds != null)
                    {
                        // Detail holds the JoinDatasourseModel JSON that SaveRelation writes; a
                        // missing partitions list makes PartitionCount null.
                        var detail = serializer.Deserialize<JoinDatasourseModel>(ds.Detail);
                        return new ColumnInfo
                        {
                            Id = m.Id,
                            Name = m.Name,
                            Type = m.Type,
                            Fields = fields,
                            PartitionCount = detail?.partitions?.Count,
                            ModelType=m.ModelType
                        };
                    }
                }
            }


            // Every other type, or a source without partition data, gets a null PartitionCount;
            // noColumn mode uses 0 instead.
            return new ColumnInfo
            {
                Id = m.Id,
                Name = m.Name,
                Type = m.Type,
                Fields = fields,
                PartitionCount = null,
                ModelType=m.ModelType
            };
        }

        [HttpGet]
        public IHttpActionResult ExploreDatasource(string Id)
        {
            try
            {
                // Id may carry a suffix: for "12-3", datasourceId becomes "12" and pd becomes
                // "-3", because group 1 includes the hyphen. A plain "12" passes through unchanged
                // as datasourceId.
                var datasourceId = Regex.Replace(Id, @"(\d+)-\d+", "$1");
                var pd = Regex.Replace(Id, @"\d+(-(\d+))?", "$1");
                // If datasourceId is not numeric, int.Parse throws; the catch below reports that
                // as result=false with the exception message.
                if (!Permissions.HasPermissionForAction(
                    (int)DefinedResource.DataSource,
                    int.Parse(datasourceId),
                    (int)DefinedActions.View,
   User.Identity.Name))
                {
                    return Ok(new { result = false, message = "رد دسترسی!" });
                }

                var ds = new EDMs.DashboardAppDataEntities().tbl_DataSources.Find(int.Parse(datasourceId));
                // Reads the whole table or view named in TableName; the literal 100 is passed to
                // GetTableResultOfQuery with it, while Test passes 200.
                var query = $"SELECT * FROM {ds.TableName}";
                var list = BLL.Process.DataSources.GetTableResultOfQuery(
                    new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString,
                    query,
                    User.Identity.Name,
                    true,
                    100,
                    false,
                    "",
                    "",
                    true
                    );

                return Ok(new
                {
                    result = true,
                    dataList = list
                });
            }
            catch (Exception exp)
            {
                // Every exception, including permission or parse failures thrown above, is
                // returned as result=false with its message.
                return Ok(new
                {
                    result = false,
                    message = exp.Message
                });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Delete(int id)
        {
            try
            {
                // The general delete permission is checked first, then delete permission on this
                // specific source.
                if (!Permissions.HasFunctionalPermission((int)DefinedFunctionality.DeleteDatasource, User.Identity.Name))
                {
                    return Ok(new { result = false, msg = "شما مجوز کلی حذف منبع داده را ندارید" });
                }

                if (!Permissions.HasPermissionForAction((int)DefinedResource.DataSource, id, (int)DefinedActions.Delete, User.Identity.Name))
                {
                    return Ok(new { result = false, msg = "شما مجوز حذف این  منبع داده را ندارید" });
                }
                var db = new EDMs.DashboardAppDataEntities();
                var ds = db.tbl_DataSources.Find(id);
                // A separate ADO.NET connection with the entity context's connection string runs
                // the DDL, which the entity model does not expose.
                var conn = new SqlConnection(db.Database.Connection.ConnectionString);

                conn.Open();
                var cmd = conn.CreateCommand();
                // The view is dropped before the row is removed, so a failed DROP raises an
                // exception and the data source record stays in place.
                cmd.CommandText = $"DROP VIEW {ds.TableName} ";
                cmd.ExecuteNonQuery();
                conn.Close();

                db.tbl_DataSources.Remove(ds);
                db.SaveChanges();
                return Ok(new
                {
                    result = true
                });
            }
            catch (Exception exp)
            {
                return Ok(new
                {
                    result = false,
                    message = exp.Message
                });
            }
        }


        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> SaveRelation(JoinDatasourseModel model)
        {
            {
                // For any relationType other than JOIN, validation errors on relationsList are
                // discarded.
                if (!model.relationType.Equals("JOIN"))
                {
                    ModelState.Remove("relationsList");
                }
                if (!ModelState.IsValid)
                {

                    var msg = BLL.Process.ApiControllerHelper.GetModelSatateErrorString(ModelState);
                    return Ok(new { result = false, message = msg });
                }

                // An id above 0 means edit; 0 or less creates a new source and needs the add
                // permission instead.
                var isEdit = model.id > 0;
                if (!isEdit)
                {
                    if (!Permissions.HasFunctionalPermission((int)DefinedFunctionality.AddDatasource, User.Identity.Name))
                    {
                        return Ok(new { result = false, msg = "شما مجوز اضافه کردن منبع داده را ندارید" });
                    }
                }
                else
                {
                    if (!Permissions.HasFunctionalPermission((int)DefinedFunctionality.EditDatasource, User.Identity.Name))
                    {
                        return Ok(new { result = false, msg = "شما مجوز کلی ویرایش منبع داده را ندارید" });
                    }
                    if (!Permissions.HasPermissionForAction((int)DefinedResource.DataSource, model.id, (int)DefinedActions.Edit, User.Identity.Name))
                    {
                        return Ok(new { result = false, msg = "شما مجوز ویرایش این منبع داده را ندارید" });
                    }
                }
                var db = new EDMs.DashboardAppDataEntities();
                var backupDs = new EDMs.tbl_DataSources();

                string tableName = "";
                var serializer = new JavaScriptSerializer();


                // A packageId of 0 is stored as null, meaning no package.
                if (model.packageId == 0) model.packageId = null;
                EDMs.tbl_DataSources ds;
                if (!isEdit)
                {

                    // The owner is matched by username, ignoring case.
                    var owner = db.security_Users.FirstOrDefault(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower()));
                    // A new relation source starts with an empty Schema, and AutoReresh is -1 when
                    // scheduled and 0 otherwise. TableName is replaced by the random name just
                    // below, before the first save.
                    ds = new EDMs.tbl_DataSources
                    {
                        Owner = owner.Id,
                        CreateDate = DateTime.Now,
                        UniqueId = BLL.Process.CommonUtils.RandomString(32, true, true, false),
                        Type = (int)DashSourcesType.Relation,
                        TableName = tableName,
                        PackageId = model.packageId,
                        Schema ="",
                        AutoReresh = model.isSchedule ? -1 : 0,
                        ModelType=model.modelType
                    };
                    tableName = Helper.GetRandomTableName();
                    ds.TableName = tableName;
                }
                else
                {
                    // For edits the current field values are copied into backupDs, which the catch
                    // block uses to restore the row if the refresh fails.
                    ds = db.tbl_DataSources.Find(model.id);
                    tableName = ds.TableName;
                    ds.AutoReresh = model.isSchedule ? -1 : 0;
                    ds.ModelType=model.modelType;
                    ds.UpdateDate = DateTime.Now;
                    backupDs.Id = ds.Id;
                    backupDs.LastRefresh = ds.LastRefresh;
                    backupDs.Name = ds.Name;
                    backupDs.Schema = ds.Schema;
                    backupDs.TableName = ds.TableName;
                    backupDs.Type = ds.Type;
                    backupDs.AutoReresh = ds.AutoReresh;
                    backupDs.Detail = ds.Detail;

                    backupDs.Schedule = ds.Schedule;
                    backupDs.ModelType=ds.ModelType;
                }


                // Detail stores the whole serialized model; getColumn later reads its partitions
                // from this JSON.
                ds.Schedule = serializer.Serialize(model.schedule);
                ds.Name = model.name;
                ds.Detail = serializer.Serialize(model);


                if (!isEdit)
                {
                    db.tbl_DataSources.Add(ds);
                }
                // Saving first gives a new source its Id, which the job calls and the refresh
                // below need.
                db.SaveChanges();

                // All existing jobs for the source are dropped, and new ones are created only when
                // isSchedule is set, so an unscheduled source ends with no jobs.
                BLL.Process.Alert.JobManager.DropAllDatasourceJobs(ds.Id);
                if (model.isSchedule)
                {
                    // A link is derived from the current request URI and the two route strings,
                    // then passed to deleteAndSetSchedule with the entity.
                    var preLink = DatasourcesController.getPreLink(ActionContext.Request.RequestUri, "joindatasource/saverelation", "datasources/refresh");
                    DatasourcesController.deleteAndSetSchedule(ds, preLink, User.Identity.Name);
                }


                try
                {
                    // When the client sends no script, one is generated from the model.
                    if (string.IsNullOrEmpty(model.script))
                    {
                        model.script = model.GetScript();
                    }
                    // The query permission check runs inside the try block, so a refusal triggers
                    // the same rollback as a failed refresh.
                    BLL.Process.DataSources.HasPermissionToQuery(model.script, User.Identity.Name);
                    var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
                    // The refresh writes the row outside this context, so Reload pulls those
                    // values back before the OLAP step and the column cache reset use ds.
                    await Helper.RefreshDataTable(ds.Id, User.Identity.Name, true, routeInfo: routeInfo);
                    db.Entry(ds).Reload();

                    BLL.Process.OLAP.OlapHelper.AddTableWithProcess(db, ds, routeInfo);

                    BLL.Process.DataProvider.TableForm.DatasourceColumns.Instance.Reset(ds.Id);
                }
                catch (Exception exp)
                {
                    // On failure an edited row gets its backed-up fields back and a new row is
                    // removed. The change is saved, and the error is rethrown as a
                    // UserErrorException.
                    var dsOrg = db.tbl_DataSources.Find(ds.Id);
                    if (isEdit)
                    {
                        dsOrg.LastRefresh = backupDs.LastRefresh;
                        dsOrg.Name = backupDs.Name;
                        dsOrg.Schema = backupDs.Schema == null ? "" : backupDs.Schema;
                        dsOrg.TableName = backupDs.TableName;
                        dsOrg.Type = backupDs.Type;
                        dsOrg.AutoReresh = backupDs.AutoReresh;
                        dsOrg.Detail = backupDs.Detail;
                        dsOrg.Schedule = backupDs.Schedule;
                    }
                    else
                    {
                        db.tbl_DataSources.Remove(dsOrg);
                    }
                    db.SaveChanges();
                    throw new BLL.Process.UserErrorException(exp);
                }

                // Role actions are applied only on creation, by the owner, or by a holder of
                // EditAllDatasources, so other editors cannot change access rights.
                var user = db.security_Users.FirstOrDefault(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower()));
                var isMine = db.tbl_DataSources.Count(m => m.Id == ds.Id && m.Owner == user.Id) > 0;
                var isEditor = Permissions.HasFunctionalPermission((int)DefinedFunctionality.EditAllDatasources, User.Identity.Name);

                if (!isEdit || isMine || isEditor)
                {
                    Permissions.AddRoleActios(model.RolesActions, (int)ds.Id, (int)DefinedResource.DataSource);
                }

                return Ok(new
                {
                    result = true
                });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Test(JoinDatasourseModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)DefinedFunctionality.GetDatasourceList, User.Identity.Name, routeInfo);
            
            // Name is not required for a test run.
            ModelState.Remove("name");
            if (!model.relationType.Equals("JOIN"))
            {
                ModelState.Remove("relationsList");
            }


            if (!ModelState.IsValid)
            {

                var msg = BLL.Process.ApiControllerHelper.GetModelSatateErrorString(ModelState);
                return Ok(new { result = false, message = msg });
            }
            try
            {
                if (string.IsNullOrEmpty(model.script))
                {
                    model.script = model.GetScript();
                }
                var conStr = new EDMs.DashboardAppDataEntities().Database.Connection.ConnectionString;

                var query = model.script;
                // Only the first partition's formulas are substituted: placeholder @{i} becomes
                // formulas[i].formula, so "WHERE @{0}" with "x>1" becomes "WHERE x>1".
                if (model.partitions != null && model.partitions.Count > 0)
                {
                    var formulas = model.partitions.First().formulas;

                    if (formulas != null)
                    {
                        for (int i = 0; i < formulas.Count; i++)
                        {
                            var formulaItem = formulas[i];
                            var formula = formulaItem.formula;
                            query = query.Replace("@{" + i + "}", formula);
                        }
                    }
                }

                
                // Every [idN] token in the final query needs view permission on data source N; for
                // example, "[id7]" checks data source 7. A single refusal denies the whole test.
                var idmatches = Regex.Matches(query, @"\[id(\d+)\]")
                    .Cast<Match>();
                if (idmatches.Any(m => !BLL.Security.Permissions.HasPermissionForAction(
                    (int)DefinedResource.DataSource, int.Parse(m.Groups[1].Value), (int)DefinedActions.View,
                    User.Identity.Name, routeInfo)))
                {
                    return Ok(new { result = false, message = "رد دسترسی!" });
                }

                BLL.Process.DataSources.HasPermissionToQuery(query, User.Identity.Name);
                // Runs the query and returns the rows to the client without saving anything.
                var list = BLL.Process.DataSources.GetTableResultOfQuery(conStr, query, User.Identity.Name, true, 200, false, "", "", true);


                return Ok(new
                {
                    result = true,
                    dataList = list
                });
            }
            catch (Exception exp)
            {
                return Ok(new
                {
                    result = false,
                    message = exp.Message
                });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult GetScript(JoinDatasourseModel model)
        {
            // Applies the same validation as Test but only returns the generated script; nothing
            // is executed.
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)DefinedFunctionality.GetDatasourceList, User.Identity.Name, routeInfo);
            ModelState.Remove("name");
            if (!model.relationType.Equals("JOIN"))
            {
                ModelState.Remove("relationsList");
            }


            if (!ModelState.IsValid)
            {

                var msg = BLL.Process.ApiControllerHelper.GetModelSatateErrorString(ModelState);
                return Ok(new { result = false, message = msg });
            }
            try
            {
                return Ok(new
                {
                    result = true,
                    script = model.GetScript()
                });
            }
            catch (Exception exp)
            {
                return Ok(new
                {
                    result = false,
                    message = exp.Message
                });
            }
        }

        /// <summary>
        /// The shape returned by GetDatasourceList and GetDatasourceColumn.
        /// </summary>
        public class ColumnInfo
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public int Type { get; set; }
            public int ModelType { get; set; }
            /// <summary>
            /// Null when listed with noColumn; otherwise the schema columns followed by the
            /// calculated column names.
            /// </summary>
            public List<string> Fields { get; set; }
            /// <summary>
            /// 0 in noColumn mode or when no SchemaTable exists, null when no partition data was
            /// found, otherwise the number of partitions.
            /// </summary>
            public int? PartitionCount { get; set; }
        }
    }
}
