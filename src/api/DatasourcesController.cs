/*
 * Serves the data-source tree and the whole life of a data source over Web API: listing packages
 * and data sources, loading edit forms, creating or editing database-backed connections, testing
 * them, refreshing by unique id, cloning, deleting, moving, and attaching date-time companion
 * sources to columns. Nearly every action first builds route info with LogManager and calls a
 * permission helper that throws on refusal, so the work after it runs only for authorized users.
 * Each action opens its own DashboardAppDataEntities context. Whenever a stored data-source record
 * changes, its Sign is recomputed before saving. AddMsOlap saves a source and then calls
 * deleteAndSetSchedule, whose jobs call back into Refresh through URLs built by getPreLink.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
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
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Script.Serialization;
using static Web.WebApiConfig;
using DataSource = BLL.Process.DataSource;
using Security = BLL.Security;

namespace Web.api
{
    /// <summary>
    /// Each action creates its own DashboardAppDataEntities context. Authorization is done by
    /// calling helpers that throw rather than return false, so a permission check placed before a
    /// step guards everything that follows it.
    /// </summary>
    public class DatasourcesController : ApiController
    {

        /// <summary>
        /// Builds one level of the tree. Packages of data-source scope come first, then data
        /// sources, both projected to the same anonymous shape so the client gets one list. With an
        /// empty q only children of packageId are returned. With a non-empty q the parent filter is
        /// dropped and items from every level are matched by name.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(int? packageId = null, string q = null,int parentRole = 0, bool showSubForms=false)
        {
            // A packageId of 0 is treated like null (the root), so the Parent == packageId and
            // (PackageId ?? 0) == 0 filters below select root items.
            if(packageId == 0)
            {
                packageId = null;
            }
            var routeInfo = LogManager.GetRouteInfo(this);
            // Throws when the user lacks DataSourceMenu permission, so nothing below runs for that
            // user.
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceMenu, User.Identity.Name, routeInfo);
            {
                // The context is not disposed here, so the lazy navigation m.datasource.tbl_Charts
                // used in the projection below can still load.
                var db = new DashboardAppDataEntities();
                JavaScriptSerializer js = new JavaScriptSerializer();
                // The array literal fixes an anonymous element type {name, id}, and Clear empties
                // it. Package items then carry a charts list of the same type as the chart lists
                // of data-source items, which lets both kinds be merged later.
                var emptyList = new[] { new { name = "", id = 0 } }.ToList();
                emptyList.Clear();
                // Breadcrumb path: empty at the root, otherwise the ancestor chain returned by
                // Packages.getParentsPath, sent back as path.
                var packages = !packageId.HasValue ? new System.Collections.Generic.List<tbl_Packages>() : Packages.getParentsPath(packageId);
                // The first two Where calls run in the database. The name match runs in memory
                // after ToList because NormilizePersian is ordinary C#. Both sides are lowercased
                // and normalized, so q "Sales" matches a package named "Monthly sales". When q is
                // set the Parent condition becomes true, and the search covers all packages.
                var lst = db.tbl_Packages.Where(m => m.Scope == (int)ScopeList.DATA_SOURCE && !m.Trash).Where(m => string.IsNullOrEmpty(q) ? m.Parent == packageId : true).ToList().Where(m => string.IsNullOrEmpty(q) || CommonUtils.NormilizePersian(m.Name.ToLower()).Contains(CommonUtils.NormilizePersian(q.ToLowerInvariant())))
                    .ToList().Select(m => new
                    {
                        charts = emptyList,
                        id = m.Id,
                        type = (int)TreeType.Package,
                        name = m.Name,
                        dsType = 0,
                        systemType = 0,
                        modelType = 0,
                        lastRefresh = "",
                        timestamp = 0,
                        permissions = new Security.Permissions.ObjectPemission(),
                        sign = false,
                        user = ""
                    });
                // All data sources are loaded, then filtered in memory. A q of "*" matches every
                // name. Without q, only sources in packageId are kept, or sources whose PackageId
                // is null or 0 at the root. When showSubForms is false the last two entries of the
                // allowed SystemType list are -1, so SubForm and BasedOnOtherSource are excluded.
                var datasources = db.tbl_DataSources.ToList()
                .Where(m=>string.IsNullOrEmpty(q) || (q=="*" || CommonUtils.NormilizePersian(m.Name.ToLower()).Contains(CommonUtils.NormilizePersian(q.ToLowerInvariant()))))
                    .Where(m => !string.IsNullOrEmpty(q) ? true : (packageId.HasValue ? m.PackageId == packageId : (m.PackageId ?? 0) == 0))
                    .Where(m => !m.Trash && new List<int>() { 6, 5, 1, 4, (int)DataSourceType.QueryHtml, (int)DataSourceType.BasedOnHtml, showSubForms?(int)DataSourceType.SubForm:-1,showSubForms?(int)DataSourceType.BasedOnOtherSource:-1 }.Contains(m.SystemType));

                // datasources is still a deferred in-memory query, so its filters run again each
                // time it is enumerated, here and again when datasourceList is built.
                var datasourceIds = datasources.Select(m => (int)m.Id).ToList();
                List<Security.Permissions.ObjectPemission> permissions;
                // With a parentRole, permissions are computed for that single role instead of the
                // calling user. Only the ids present in the returned list reach the response.
                if (parentRole != 0)
                {
                    permissions = Security.Permissions.getObjectPemissions((int)PermissionSubSection.Datasources, datasourceIds, new System.Collections.Generic.List<int>() { parentRole }, 0);
                }
                else
                {
                    permissions = Security.Permissions.getObjectPemissions((int)PermissionSubSection.Datasources, datasourceIds, User.Identity.Name);
                }
                // The decoded user detail supplies the language for the relative lastRefresh text
                // of each item.
                var userDetail = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name).Detail);
                var pemittedIds = permissions.Select(m => m.Id).ToList();
                // A left join on Owner keeps data sources whose owner has no user row; their user
                // field becomes an empty string. charts lists only charts with a null
                // LastVersionChartId. timestamp is seconds since 1970-01-01, so a LastRefresh of
                // 1970-01-02 gives 86400. sign is true for data sources and false for packages.
                // The list is sorted by id, highest first.
                var datasourceList = datasources.Where(m => pemittedIds.Contains((int)m.Id)).ToList()
                    .GroupJoin(db.security_Users, m => m.Owner, m => (int?)m.Id, (x, y) => new { datasource = x, user = y })
                    .SelectMany(m => m.user.DefaultIfEmpty(), (x, y) => new { datasource = x.datasource, user = y })
                     .Select(m => new
                     {
                         charts = m.datasource.tbl_Charts.Where(mx => !mx.LastVersionChartId.HasValue).Select(n => new { name = n.Name, id = n.Id }).ToList(),
                         id = (int)m.datasource.Id,
                         type = (int)TreeType.Datasource,
                         name =  m.datasource.Name,
                         dsType = m.datasource.Type,
                         systemType = m.datasource.SystemType,
                         modelType = m.datasource.ModelType,
                         lastRefresh = BLL.Process.CommonUtils.getTimeDiff(m.datasource.LastRefresh, null, userDetail.GetLanguage()),
                         timestamp = (int)(m.datasource.LastRefresh.HasValue ? m.datasource.LastRefresh.Value.Subtract(new DateTime(1970, 1, 1)) : TimeSpan.MinValue).TotalSeconds,
                         permissions = permissions.FirstOrDefault(p => p.Id == m.datasource.Id),
                         sign = true,
                         user = m.user?.Username ?? ""
                     })
                    .OrderByDescending(m => m.id).ToList();

                // Decodes the same user detail again; its language selects which translated names
                // are joined below.
                var detail = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name).Detail);

                // Left join with tbl_Messages on object id, Datasource message type and the user's
                // language. When a message exists its text replaces the name, otherwise the stored
                // name stays. The projection repeats the same property names, types and order, so
                // the compiler reuses the anonymous type and the result can be assigned back to
                // datasourceList.
                datasourceList = datasourceList.GroupJoin(db.tbl_Messages, c => new { objectId = c.id, type = (int)MessageType.Datasource, lang = detail.GetLanguage() }, m => new { objectId = m.ObjectId, type = m.ObjectType, lang = m.Lang }, (c, cm) => new { c = c, cm = cm }).SelectMany(c => c.cm.DefaultIfEmpty(), (a, f) => new
                {
                    charts = a.c.charts,
                    id = a.c.id,
                    type = a.c.type,
                    name = f?.Message ?? a.c.name,
                    dsType = a.c.dsType,
                    systemType = a.c.systemType,
                    modelType = a.c.modelType,
                    lastRefresh = a.c.lastRefresh,
                    timestamp = a.c.timestamp,
                    permissions = a.c.permissions,
                    sign = a.c.sign,
                    user = a.c.user
                }).ToList();

                // Package names are localized the same way using the Package message type. Because
                // the anonymous type matches the data-source items, AddRange can append them, and
                // the response lists packages first and data sources after.
                var packagesList = lst.ToList().GroupJoin(db.tbl_Messages, c => new { objectId = c.id, type = (int)MessageType.Package, lang = detail.GetLanguage() }, m => new { objectId = m.ObjectId, type = m.ObjectType, lang = m.Lang }, (c, cm) => new { c = c, cm = cm }).SelectMany(c => c.cm.DefaultIfEmpty(), (a, f) => new
                {
                    charts = a.c.charts,
                    id = a.c.id,
                    type = a.c.type,
                    name = f?.Message ?? a.c.name,
                    dsType = a.c.dsType,
                    systemType = a.c.systemType,
                    modelType = a.c.modelType,
                    lastRefresh = a.c.lastRefresh,
                    timestamp = a.c.timestamp,
                    permissions = a.c.permissions,
                    sign = a.c.sign,
                    user = a.c.user
                }).ToList();
                packagesList.AddRange(datasourceList);

                // Along with the merged list and breadcrumb path, the response carries the
                // license's SecurityCert.
                return Ok(new { datasources = packagesList,path=packages.Select(m=>new { m.Id, m.Name }).ToList(),sec = BLL.ApplicationLicense.ClientLicenseManager.GetInstance(false).License.SecurityCert}); 
            }
        }

        /// <summary>
        /// Returns what the edit form needs for one data source, shaped by ds.Type. It requires
        /// both the DataSourceEditCount functional permission and ChangeSource on this object. sign
        /// is the result of the integrity check on the record and is passed to the client unchanged
        /// in every branch.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetInfo(int type, int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceEditCount, User.Identity.Name, routeInfo);
            Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, id, (int)PermissionActions.ChangeSource, User.Identity.Name, routeInfo);

            var ds = DataSources.GetDataSourceById(id);
            var tablename = ds.TableName;
            var sign = Security.Integrity.Instance.CheckSign(ds, LogManager.GetRouteInfo(this));
            // File sources: KeepHistory is read from the Detail JSON. An empty Detail, or any
            // exception while parsing it, leaves keephistory false.
            if (ds.Type == (int)DataSourceType.File)
            {
                bool keephistory = false;
                try
                {
                    if (!string.IsNullOrEmpty(ds.Detail))
                        keephistory = JsonConvert.DeserializeObject<ExcelController.FileDatasourceDetail>(ds.Detail).KeepHistory;
                }
                catch (Exception e) { }
                return Ok(new { name = ds.Name, type = ds.ModelType, keephistory, metainfo = DatasourceMetainfo.Decoder(ds.MetaInfo), sign, tablename });
            }
            else if (ds.Type == (int)DataSourceType.WebService)
            {
                // Web service sources decode their Detail into a WebResourceModel bound to this
                // record.
                var model = new DataSource.WebResourceModel(WebResourceDetail.Decode(ds.Detail, routeInfo), ds);
                return Ok(new { model, sign, tablename });
            }
            else if (ds.Type == (int)DataSourceType.Join)
            {
                // Join sources return the join model plus every data source that has a stored
                // Schema, with its column names and a partition count. The count comes from the
                // schedulePartition entries for OLAP sources, from the partitions of a nested join
                // model for join sources, and is 0 otherwise.
                var js = new JavaScriptSerializer();
                var model = js.Deserialize<JoinDatasourseModel>(ds.Detail);
                DashboardAppDataEntities db = new DashboardAppDataEntities();
                var allds = db.tbl_DataSources.Where(m => !string.IsNullOrEmpty(m.Schema)).ToList()
                    .Select(m => new { m.Id, m.Name, m.Schema, m.Type }).ToList().Select(m =>
                    {
                        // Schema holds DataSet XML, and the column list comes from its
                        // SchemaTable. When that table is absent the list is empty instead of
                        // null.
                        DataSet dss = new DataSet();
                        dss.ReadXml(new StringReader(m.Schema));
                        var columns = dss.Tables["SchemaTable"]?.AsEnumerable().Select(n => n["ColumnName"].ToString())?.ToList();
                        if (columns == null)
                        {
                            columns = new List<string>();
                        }
                        if(m.Type== (int)DataSourceType.Olap)
                        {
                            // A connection model is built for every OLAP source in the list just
                            // to read schedulePartition. Without a partition schedule the OLAP
                            // source falls through to a count of 0.
                            var dataSourceDetail = new DataSourceAddMsOlap((int)m.Id, routeInfo);
                            if (!string.IsNullOrEmpty(dataSourceDetail.schedulePartition))
                            {
                                var schedulePartition = js.Deserialize<List<PartitionMetaData>>(dataSourceDetail.schedulePartition);
                                // Every branch wraps the count in new int?(...) with the same
                                // property names, so all returns share one anonymous type and the
                                // lambda compiles.
                                return new { id = m.Id, name = m.Name, columns = columns, partitionCount = new int?(schedulePartition.Count) };
                            }
                        }
                        else if(m.Type== (int)DataSourceType.Join)
                        {
                            var ds2 = db.tbl_DataSources.Find(m.Id);
                            if(ds2!=null && !string.IsNullOrEmpty(ds2.Detail))
                            {
                                var model2 = js.Deserialize<JoinDatasourseModel>(ds2.Detail);
                                return new { id = m.Id, name = m.Name, columns = columns, partitionCount = new int?(model2?.partitions?.Count ?? 0) };
                            }
                        }
                        return new { id = m.Id, name = m.Name, columns = columns, partitionCount = new int?(0) };
                    }).ToList();
                return Ok(new { model, allds, sign, tablename });
            }
            else
            {

                // All other types (database and OLAP connections) use the connection model. The
                // password is replaced with a fixed mask before it is returned. AddMsOlap and
                // TestMsOlap later pass whatever password they receive, together with the id, to
                // Helper.GetPassword.
                DataSourceAddMsOlap model = new DataSourceAddMsOlap(ds, routeInfo);
                model.Password = "********";

                return Ok(new { model, sign, tablename });
            }
        }

        /// <summary>
        /// Creates or updates a calendar data source through DateTimeDatasourceHelper. Unlike
        /// convertToDatetime, it passes false and no DateTimeColumn, so the source is not tied to a
        /// column. The response has the shape of a new tree item, with dsType SqlServer and refresh
        /// set.
        /// </summary>
        [HttpGet]
        public IHttpActionResult createDatetimeDatasource(string name, int pId, int type, int id)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var routeInfo = LogManager.GetRouteInfo(this);
                var datasource = DateTimeDatasourceHelper.createDatetimeDatasource(db, name, pId, type, id, false, routeInfo, User.Identity.Name, null);
                return Ok(new
                {
                    categoryId = (int)CategortType.DataSource,
                    subCategoryId = (int)DataSourceSubCategory.Datasource,
                    type = type,
                    id = datasource.Id,
                    lastRefresh = CommonUtils.getTimeDiff(datasource.LastRefresh),
                    name = name,
                    dsType = (int)DataSourceType.SqlServer,
                    refresh = true
                });
            }
        }

        /// <summary>
        /// Builds a calendar data source inline. With id &gt; 0 it only renames an existing one and
        /// changes its ModelType. Otherwise it fills a day-by-day table, bulk-loads it into a new
        /// SQL table, records the table's schema, and registers it for OLAP processing.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> createDatetimeDatasource_old(string name, int pId, int type, int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var userDetail = BLL.Security.Users.UsersDetail.Decode(Users.getUserByUsername(User.Identity.Name).Detail);

            if (id > 0)
            {
                var existing = db.tbl_DataSources.Find(id);
                // Only records whose SystemType is DateTime can be updated here; any other id
                // throws before anything is changed.
                if (existing.SystemType != (int)DataSourceType.DateTime)
                    throw new Exception("Wrong id");
                existing.Name = name;
                existing.ModelType = type;
                // The sign is recomputed after Name and ModelType change and before saving. OLAP
                // processing and the column cache reset then pick up the new model type.
                existing.Sign = Security.Integrity.Instance.CalcSign(existing);
                db.SaveChanges();
                OlapHelper.AddTableWithProcess(db, existing, routeInfo);
                DatasourceColumns.Instance.Reset(existing.Id);
                return Ok(new { categoryId = (int)CategortType.DataSource, subCategoryId = (int)DataSourceSubCategory.Datasource, type = type, id = existing.Id, lastRefresh = CommonUtils.getTimeDiff(existing.LastRefresh, null, userDetail.GetLanguage()), name = name, dsType = (int)DataSourceType.SqlServer, refresh = true });
            }

            // One row per day, holding the Gregorian date and its Persian calendar parts. Rows are
            // filled by column index below, so the order of these Add calls must match the indexes
            // used there.
            DataTable tb = new DataTable();
            tb.Columns.Add("Miladi", typeof(DateTime));
            tb.Columns.Add("MiladiString", typeof(String));
            tb.Columns.Add("Shamsi-yyyy", typeof(String));
            tb.Columns.Add("Shamsi-yy", typeof(String));
            tb.Columns.Add("ShamsiYear", typeof(String));
            tb.Columns.Add("ShamsiMonth", typeof(int));
            tb.Columns.Add("ShamsiMonthName", typeof(String));
            tb.Columns.Add("ShamsiDayOfMonth", typeof(int));
            tb.Columns.Add("ShamsiDayOfWeek", typeof(int));
            tb.Columns.Add("ShamsiDayOfYear", typeof(int));
            tb.Columns.Add("ShamsiWeekOfYear", typeof(int));
            tb.Columns.Add("ShamsiSeason", typeof(int));
            tb.Columns.Add("ShamsiSeasonName", typeof(String));

            PersianCalendar pc = new PersianCalendar();

            // The loop makes 18250 rows starting at 1980-01-01. Thirteen leap days fall in
            // 1980–2029, so the last row is 2029-12-18 rather than the end of 2029.
            DateTime dt = Convert.ToDateTime("1980/01/01");
            for (int i = 0; i < 18250; i++)
            {
                var row = tb.NewRow();
                row[0] = dt;
                row[1] = dt.ToString("MM/dd/yy");
                // Shamsi-yyyy zero-pads year, month and day, for example 1399/01/05. Shamsi-yy
                // subtracts 1300 from the year, so the same date gives 99/01/05.
                row[2] = string.Format("{0:0000}/{1:00}/{2:00}", pc.GetYear(dt), pc.GetMonth(dt), pc.GetDayOfMonth(dt));
                row[3] = string.Format("{0:00}/{1:00}/{2:00}", pc.GetYear(dt) - 1300, pc.GetMonth(dt), pc.GetDayOfMonth(dt));
                row[4] = pc.GetYear(dt).ToString();
                row[5] = pc.GetMonth(dt);
                row[6] = CommonUtils.GetMonthPersianName(pc.GetMonth(dt));
                row[7] = pc.GetDayOfMonth(dt);
                row[8] = pc.GetDayOfWeek(dt);
                row[9] = pc.GetDayOfYear(dt);
                // Weeks start on Saturday, and week 1 is the first week with at least four days of
                // the new year.
                row[10] = pc.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Saturday);
                var month = pc.GetMonth(dt);
                // Season is the quarter of the Persian month: months 1–3 give 1, 4–6 give 2, 7–9
                // give 3, and 10–12 give 4. For example, month 8 gives 3. Column 12 holds the
                // Persian name of the same quarter.
                row[11] = month <= 3 ? 1 : month <= 6 ? 2 : month <= 9 ? 3 : 4;
                row[12] = month <= 3 ? "بهار" : month <= 6 ? "تابستان" : month <= 9 ? "پاییز" : "زمستان";
                tb.Rows.Add(row);
                dt = dt.AddDays(1);
            }

            // The bulk load uses a raw SqlConnection opened on the application database's own
            // connection string.
            var connection = new SqlConnection(new DashboardAppDataEntities().Database.Connection.ConnectionString);
            connection.Open();

            // A random 10-character suffix makes each calendar table name distinct.
            var TableName = "dsc_TimeDatasource_" + CommonUtils.RandomString(10, true, true, false);

            // Drops any table with that name, then creates it in the configured schema with
            // columns in the same order as the DataTable. SqlBulkCopy without column mappings
            // copies by position, so the two orders must stay aligned.
            String sqlScript =
                string.Format(@"IF OBJECT_ID('{0}', 'U') IS NOT NULL DROP TABLE {0};
                                        CREATE TABLE [" + DataSource.Helper.schema + @"].{0} (
                                        Miladi date,
                                        MiladiString nvarchar(20),
                                        [Shamsi-yyyy] nvarchar(20),
                                        [Shamsi-yy] nvarchar(20),
                                        ShamsiYear nvarchar(20),
                                        ShamsiMonth int,
                                        ShamsiMonthName nvarchar(100),
                                        ShamsiDay int,
                                        ShamsiDayOfWeek int,
                                        ShamsiDayOfYear int,
                                        ShamsiWeekOfYear int,
                                        ShamsiSeason int,
                                        ShamsiSeasonName nvarchar(100)
                                    )", TableName);
            SqlCommand comm = connection.CreateCommand();
            comm.CommandText = sqlScript;
            comm.ExecuteNonQuery();

            // Empties the target table before the load.
            SqlCommand cmNew = new SqlCommand("DELETE FROM [" + TableName + "]", connection);
            cmNew.ExecuteNonQuery();

            SqlBulkCopy bulkData = new SqlBulkCopy(connection);
            // A BulkCopyTimeout of 0 lets the 18250-row copy run without a time limit.
            bulkData.BulkCopyTimeout = 0;
            bulkData.DestinationTableName = TableName;

            await bulkData.WriteToServerAsync(tb);
            bulkData.Close();

            // CommandBehavior.SchemaOnly returns column metadata without rows. The resulting
            // schema table is stored as XML in ds.Schema, which GetInfo reads back through
            // DataSet.ReadXml and its SchemaTable.
            comm.CommandText = "Select * from " + TableName;
            var reader = await comm.ExecuteReaderAsync(CommandBehavior.SchemaOnly);
            var dtTable = reader.GetSchemaTable();
            reader.Close();

            var ds = new tbl_DataSources();
            ds.CreateDate = DateTime.Now;
            // When name is null, the generated table name is used as the display name.
            ds.Name = name ?? TableName;
            ds.AutoReresh = int.MaxValue;
            ds.Owner = Users.getUserByUsername(User.Identity.Name).Id;
            ds.TableName = TableName;
            StringWriter sw = new StringWriter();
            dtTable.WriteXml(sw);
            ds.Schema = sw.GetStringBuilder().ToString();
            ds.Type = (int)DataSourceType.SqlServer;
            ds.SystemType = (int)DataSourceType.DateTime;
            ds.ModelType = type;
            db.tbl_DataSources.Add(ds);
            ds.LastRefresh = DateTime.Now;
            ds.PackageId = pId;
            // The record is saved once so its generated Id exists, then signed and saved again.
            // AddMsOlap follows the same order for new sources.
            await db.SaveChangesAsync();
            ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
            await db.SaveChangesAsync();

            // Registers the table for OLAP processing and clears the cached column list for this
            // id so later reads see the new columns.
            OlapHelper.AddTableWithProcess(db, ds, routeInfo);
            DatasourceColumns.Instance.Reset(ds.Id);
            return Ok(new { categoryId = (int)CategortType.DataSource, subCategoryId = (int)DataSourceSubCategory.Datasource, type = type, id = ds.Id, lastRefresh = CommonUtils.getTimeDiff(ds.LastRefresh, null, userDetail.GetLanguage()), name = name, dsType = (int)DataSourceType.SqlServer, refresh = true });
        }

        /// <summary>
        /// Requires ChangeSource on the data source; changeSchemaV2 applies the submitted schema
        /// entries.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public void changeSchema(int id, [FromBody] List<DataSources.SchemaEntry> model)
        {
            Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, id, (int)PermissionActions.ChangeSource, User.Identity.Name, LogManager.GetRouteInfo(this));
            DataSource.Helper.changeSchemaV2(id, model);
        }
        /// <summary>
        /// Renames the physical table with sp_rename, passing both names as parameters, and stores
        /// the new name. The dsc_ prefix is always added, so a submitted name of "sales" becomes
        /// dsc_sales. The database rename runs before SaveChanges updates the record.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult changeTableName(int id, [FromBody] Info model)
        {
            Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, id, (int)PermissionActions.ChangeSource, User.Identity.Name, LogManager.GetRouteInfo(this));
            var n = "dsc_" + model.name;
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {

                var ds = db.tbl_DataSources.Where(m=>m.Id==id).FirstOrDefault();
                db.Database.ExecuteSqlCommand("EXEC sp_rename @oldname, @newname;", new SqlParameter("oldname", ds.TableName), new SqlParameter("newname", n));
                ds.TableName = n;
                db.SaveChanges();
                return Ok(new { id = id, tableName = n });
            }
        }
        /// <summary>
        /// Request body holding the new table name without its dsc_ prefix.
        /// </summary>
        public class Info
        {
            public string name { get; set; }
        }

        /// <summary>
        /// Requires ChangeSource; the data source's contents are cleared by
        /// DataSource.Helper.ClearDatasource within this context.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task cleanDatasource(int id)
        {
            Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, id, (int)PermissionActions.ChangeSource, User.Identity.Name, LogManager.GetRouteInfo(this));
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                await DataSource.Helper.ClearDatasource(db, id);
            }
        }


        /// <summary>
        /// The id is a form id, not a data-source id. The data source whose TableName equals the
        /// form's table is found, See permission is checked on it, and the related data sources
        /// that have a stored Schema are returned with their dimensions.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getAllRelated(int id)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var form = db.tbl_Forms.Find(id);
                var dataSource = db.tbl_DataSources.Where(m => m.TableName == form.TableName).FirstOrDefault();
                Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, (int)dataSource.Id, (int)PermissionActions.See, User.Identity.Name, routeInfo);
                var relatedIds = DatasourceColumnsInterRelation.GetInstance(null).GetRelatedDatasourceNew((int)dataSource.Id);
                var list = db.tbl_DataSources.ToList().Where(m => relatedIds.Contains((int)m.Id) && !string.IsNullOrEmpty(m.Schema)).Select(m => new
                {
                    name = m.Name,
                    id = m.Id,
                    dimension = AnalysisHelper.GetDatasourceDimention((int)m.Id),
                }).ToList();
                return Ok(new
                {
                    datasources = list
                });

            }
        }




        /// <summary>
        /// Returns the dimension description of one data source after checking See permission on
        /// it.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetDatasourceDimension(int DataSourceId)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, DataSourceId, (int)PermissionActions.See, User.Identity.Name, routeInfo);
            var dimension = AnalysisHelper.GetDatasourceDimention(DataSourceId);
            return Ok(dimension);
        }


        /// <summary>
        /// Rebuilds the refresh jobs for every data source whose AutoReresh is -1 or -2, the two
        /// schedule modes handled by deleteAndSetSchedule. Each source is tried separately, and its
        /// message or exception text is collected, so one failure does not stop the rest. The
        /// results are logged and returned.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> setAllDatasourceSchedule()
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {


                var results = db.tbl_DataSources.Where(t => (t.AutoReresh == -1 || t.AutoReresh == -2)).ToList().Select(t =>
                {
                    try
                    {
                        // Replaces the setalldatasourceschedule segment of this request's URL with
                        // refresh, so the jobs call the Refresh action.
                        string preLink = getPreLink(ActionContext.Request.RequestUri, "setalldatasourceschedule", "refresh");
                        var response = deleteAndSetSchedule(t, preLink, User.Identity.Name);
                        return new { name = t.Name, id = t.Id, message = response, error = "" };
                    }
                    catch (Exception e)
                    {
                        return new { name = t.Name, id = t.Id, message = "", error = e.Message };
                    }

                }).ToList();
                await LogManager.Instance.Log(this, "Datasources", "setAllDatasourceSchedule", "Ok", null, JsonConvert.SerializeObject(new { results = results }));
                return Ok(new { success = true, results = results });
            }
        }

        /// <summary>
        /// Clears the cached data of one data source through DataSources.ClearCache.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> clearCache(int id)
        {
            await DataSources.ClearCache(id, LogManager.GetRouteInfo(this));
            return Ok(new { success = true });
        }


        /// <summary>
        /// Creates or edits a connection-based data source. The steps run in this order:
        /// permissions, license, ModelState pruning, password lookup on edit, metainfo validation,
        /// saving (insert then sign for new, snapshot then update, sign and version row for edit),
        /// job scheduling, role actions, and finally a data refresh or index and OLAP updates. A
        /// failure in that last stage rolls the record back.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> AddMsOlap(AddModel addmodel)
        {
            var model = addmodel.model;
            var Type = addmodel.Type;
            var IsEdit = addmodel.IsEdit;
            var PackageId = addmodel.PackageId;
            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
            var routeInfo = LogManager.GetRouteInfo(this);
            DashboardAppDataEntities db = new DashboardAppDataEntities();

            // بررسی مجوز کاربر
            var old = IsEdit ? new DataSourceAddMsOlap(db.tbl_DataSources.Find(model.Id), routeInfo) : null;
            // A new source needs DataSourceManipulation. An edit needs DataSourceEditCount plus
            // ChangeSource on the edited record.
            if (!IsEdit)
            {
                Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            }
            else
            {
                Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceEditCount, User.Identity.Name, routeInfo);
                Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, (int)model.Id, (int)PermissionActions.ChangeSource, User.Identity.Name, routeInfo);
            }


            // When the license does not allow OLAP, a request with Type 1 is rejected before
            // anything is stored.
            if (!ClientLicenseManager.GetInstance(false).CanUseOlap && Type == 1)
                throw new UserErrorException("جواز استفاده از برنامه استفاده از این منبع داده را محدود کرده است.");

            // The top-level Type overrides whatever type the nested model carried.
            model.Type = Type;

            // Removing ModelState entries makes validation ignore fields that are optional here.
            // The nested intervalFetch and fetchLoop flags and PackageId are always removed, Port
            // is removed unless the type is MySQL, and Query is removed unless the type is MySQL
            // or SQL Server.
            ModelState.Remove("addmodel.model");
            ModelState.Remove("addmodel.model.intervalFetch.enable");
            ModelState.Remove("addmodel.model.intervalFetch.dateType");
            ModelState.Remove("addmodel.model.intervalFetch.hasTrash");
            ModelState.Remove("addmodel.model.intervalFetch.hasId");
            if (ModelState.ContainsKey("addmodel.model.fetchLoop.enable"))
                ModelState.Remove("addmodel.model.fetchLoop.enable");
            if (model.Type != (int)DataSourceType.MySql)
                ModelState.Remove("addmodel.model.Port");
            if (model.Type != (int)DataSourceType.MySql && model.Type != (int)DataSourceType.SqlServer)
                ModelState.Remove("addmodel.model.Query");

            ModelState.Remove("addmodel.PackageId");
            // رمز عبور از دیتابیس
           JavaScriptSerializer js = new JavaScriptSerializer();
            // On edit, the received password is passed with the id to Helper.GetPassword, and its
            // result replaces it before being stored.
            if (IsEdit)
            {
                model.Password = BLL.Process.DataSource.Helper.GetPassword(model.Id, model.Password, routeInfo);
            }
            // مدیریت metainfo
            model.metainfo = model.metainfo ?? new DatasourceMetainfo();
            // metainfo was just replaced with a default when null, so its validation result exists
            // and is combined with ModelState below.
            var metaValidation = model.metainfo?.isValide();
            // With useDefaultDb the connection fields are not required, so their ModelState
            // entries are dropped.
            if (model.metainfo?.useDefaultDb ?? false)
            {
                ModelState.Remove("addmodel.model.Port");
                ModelState.Remove("addmodel.model.Host");
                ModelState.Remove("addmodel.model.Username");
                ModelState.Remove("addmodel.model.Password");
                ModelState.Remove("addmodel.model.Database");
            }

            // Both ModelState and the metainfo check must pass. Otherwise the action skips to the
            // final throw, which joins both error messages.
            if (ModelState.IsValid && metaValidation.IsValid)
            {
                tbl_DataSources backupDs = new tbl_DataSources();
                // The user is matched by username without regard to case, and its Id becomes the
                // owner of a new record and the author of the version row.
                var user = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();

                tbl_DataSources ds;
                if (!IsEdit)
                {
                    ds = new tbl_DataSources();
                    ds.Owner = user.Id;
                    ds.Name = model.Name;
                    ds.Type = model.Type;
                    // AutoRefresh arrives as a string, and -1 or -2 later selects the schedule
                    // mode. A non-numeric value throws a FormatException here, before anything is
                    // saved.
                    ds.AutoReresh = int.Parse(model.AutoRefresh);

                    ds.Schedule = model.Schedule;
                    ds.Schema = "";
                    ds.PackageId = PackageId;
                    ds.ModelType = model.ModelType;
                    // All connection settings go into the Detail JSON, including the global
                    // variables found in the query, which are recomputed from the query text.
                    var obj = new DataSourceDetailNew
                    {
                        Host = model.Host,
                        Port = model.Port,
                        Database = model.Database,
                        Authentication = model.Authentication,
                        Disable = model.Disable,
                        ColumnStoreIndex = model.ColumnStoreIndex,
                        DisableMessage = model.DisableMessage,
                        Username = model.Username,
                        Password = Obfuscator.Obfuscate(model.Password, routeInfo),
                        Query = model.Query,
                        IsolationLevel = model.IsolationLevel,
                        CollationDefault = model.CollationDefault,
                        schedulePartition = model.schedulePartition,
                        GlobalVariableInQuery = DataSources.GetGloabalVariablesInQuery(model.Query),
                        intervalFetch = model.intervalFetch,
                        fetchLoop = model.fetchLoop
                    };

                    ds.Detail = js.Serialize(obj);
                    // UniqueId is the key that Refresh looks up and that deleteAndSetSchedule puts
                    // into job URLs.
                    ds.UniqueId = CommonUtils.RandomString(32, true, true, false);
                    ds.MetaInfo = model.metainfo.Encode();
                    ds.CreateDate = DateTime.Now;
                    db.tbl_DataSources.Add(ds);
                    // Saved first so ds.Id is generated, then signed and saved again. model.Id is
                    // updated so role actions, the refresh and the log use the new id.
                    db.SaveChanges();
                    ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
                    db.SaveChanges();
                    model.Id = ds.Id;

                }
                else
                {
                    // backupDs copies the fields before they are overwritten. It feeds the version
                    // row and the rollback in the catch block below.
                    ds = db.tbl_DataSources.Find(model.Id);
                    backupDs.Id = ds.Id;
                    backupDs.LastRefresh = ds.LastRefresh;
                    backupDs.Name = ds.Name;
                    backupDs.Schema = ds.Schema;
                    backupDs.TableName = ds.TableName;
                    backupDs.Type = ds.Type;
                    backupDs.SystemType = ds.SystemType;
                    backupDs.AutoReresh = ds.AutoReresh;
                    backupDs.Detail = ds.Detail;
                    backupDs.Schedule = ds.Schedule;
                    backupDs.Version = ds.Version;
                    backupDs.MetaInfo = ds.MetaInfo;
                    backupDs.ModelType = ds.ModelType;
                    backupDs.FormDetail = ds.FormDetail;
                    backupDs.PackageId = ds.PackageId;
                    ds.Name = model.Name;
                    ds.Type = model.Type;
                    ds.AutoReresh = int.Parse(model.AutoRefresh);
                    ds.Schedule = model.Schedule;
                    ds.MetaInfo = model.metainfo.Encode();
                    ds.ModelType = model.ModelType;
                    ds.UpdateDate = DateTime.Now;
                    // The existing Detail is decoded and updated field by field, so any stored
                    // detail fields not listed here are kept.
                    var obj = DataSourceDetailNew.Decode(ds.Detail);
                    // Version is bumped only when the query text changes. Both null: no change.
                    // Old "select 1" and new null: model.Query?.Equals gives null, which is not
                    // true, so Version goes up. Identical text: no change.
                    if (model.Query != null || obj.Query != null)
                    {
                        if (model.Query?.Equals(obj.Query)!=true)
                        {
                            ds.Version = ds.Version + 1;
                        }
                    }

                    obj.Host = model.Host;
                    obj.Port = model.Port;
                    obj.Database = model.Database;
                    obj.Authentication = model.Authentication;
                    obj.Disable = model.Disable;
                    obj.ColumnStoreIndex = model.ColumnStoreIndex;
                    obj.DisableMessage = model.DisableMessage;
                    obj.Username = model.Username;
                    obj.Password = Obfuscator.Obfuscate(model.Password, routeInfo);
                    obj.Query = model.Query;
                    obj.IsolationLevel = model.IsolationLevel;
                    obj.CollationDefault = model.CollationDefault;
                    obj.schedulePartition = model.schedulePartition;
                    obj.intervalFetch = model.intervalFetch;
                    obj.fetchLoop = model.fetchLoop;
                    obj.GlobalVariableInQuery = DataSources.GetGloabalVariablesInQuery(model.Query);
                    ds.Detail = DataSourceDetailNew.Encode(obj);

                    // The sign is computed after every field is set. The version row records the
                    // pre-edit snapshot as JSON with the Edit action.
                    ds.Sign = BLL.Security.Integrity.Instance.CalcSign(ds);
                    var ver = new tbl_Versions();
                    ver.Type = (int)TableTypeEnum.Datasources;
                    ver.ObjectId = (int)model.Id;
                    ver.user = user.Id;
                    ver.Action = (int)BLL.Version.Version.VersionAction.Edit;
                    ver.date = DateTime.Now;
                    ver.Content = JsonConvert.SerializeObject(new
                    {
                        Name = backupDs.Name,
                        TableName = backupDs.TableName,
                        AutoReresh = backupDs.AutoReresh,
                        Detail = backupDs.Detail,
                        FormDetail = backupDs.FormDetail,
                        LastRefresh = backupDs.LastRefresh,
                        MetaInfo = backupDs.MetaInfo,
                        ModelType = backupDs.ModelType,
                        PackageId = backupDs.PackageId,
                        Schedule = backupDs.Schedule,
                        Schema = backupDs.Schema,
                        SystemType = backupDs.SystemType,
                        Trash = backupDs.Trash,
                        Type = backupDs.Type,
                        Version = backupDs.Version
                    });
                    db.tbl_Versions.Add(ver);
                }
                // Entity validation errors are flattened into one message, naming each entity
                // type, its state and each failing property, and returned as a user error.
                try
                {
                    db.SaveChanges();
                }
                catch (System.Data.Entity.Validation.DbEntityValidationException e)
                {
                    string message = "";
                    foreach (var eve in e.EntityValidationErrors)
                    {
                        message = message + string.Format("Entity of type \"{0}\" in state \"{1}\" has the following validation errors:", eve.Entry.Entity.GetType().Name, eve.Entry.State);
                        foreach (var ve in eve.ValidationErrors)
                            message = message + string.Format("- Property: \"{0}\", Error: \"{1}\"", ve.PropertyName, ve.ErrorMessage);
                    }

                    throw new UserErrorException(message);
                }
                // Refresh jobs are replaced only after the record is saved, because the job URLs
                // use ds.UniqueId and the schedule stored on the record.
                string preLink = getPreLink(ActionContext.Request.RequestUri, "addmsolap", "refresh");
                deleteAndSetSchedule(ds, preLink, User.Identity.Name);
                var user2 = db.security_Users.Where(m => m.Username.ToLower().Equals(User.Identity.Name.ToLower())).FirstOrDefault();

                // Role actions from the request are applied when the user owns the source, holds
                // DataSourceChangePermission, or is creating a new source.
                var hasDsPermission = db.tbl_DataSources.Where(m => m.Id == model.Id && m.Owner == user2.Id).Count() > 0;
                var hasFunctionalPemission = Security.Permissions.HasFunctionalPermission(FunctionalPermissions.DataSourceChangePermission, User.Identity.Name);
                if (hasDsPermission || hasFunctionalPemission || !IsEdit)
                {
                    BLL.Security.Permissions.AddRoleActios(model.RolesActions, (int)model.Id, (int)PermissionSubSection.Datasources);
                }

                // Data work happens only when there is a query. A new source, or an edit with
                // saveData, reloads the table and then reloads the entity so OLAP processing sees
                // the values RefreshDataTable wrote. Other edits rebuild the index only if
                // ColumnStoreIndex changed, and the OLAP table only if ModelType changed.
                if (model.Query != null)
                {
                    try
                    {
                        if (model.saveData || !IsEdit)
                        {
                            // The timer restarts here, so the logged duration covers the refresh
                            // whenever one ran.
                            timer = System.Diagnostics.Stopwatch.StartNew();
                            await BLL.Process.DataSource.Helper.RefreshDataTable(ds.Id, User.Identity.Name, true, null, null, LogManager.GetRouteInfo(this));
                            db.Entry(ds).Reload();
                            OlapHelper.AddTableWithProcess(db, ds, routeInfo);
                        }
                        else
                        {
                            if (model.ColumnStoreIndex != old?.ColumnStoreIndex)
                            {
                                BLL.Process.DataSource.SqlServerSchema.CreateIndex((int)ds.Id, null, null, null, routeInfo);
                            }
                            if (old.ModelType != model.ModelType)
                            {
                                OlapHelper.AddTableWithProcess(db, ds, routeInfo);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure, an edit restores the snapshot fields and re-signs the
                        // record, while a new record is removed. The change is saved and the
                        // original exception is rethrown as a user error.
                        tbl_DataSources ds2 = db.tbl_DataSources.Find(ds.Id);
                        if (IsEdit)
                        {
                            ds2.LastRefresh = backupDs.LastRefresh;
                            ds2.Name = backupDs.Name;
                            ds2.MetaInfo = backupDs.MetaInfo;
                            ds2.Schema = backupDs.Schema;
                            ds2.TableName = backupDs.TableName;
                            ds2.Type = backupDs.Type;
                            ds2.AutoReresh = backupDs.AutoReresh;
                            ds2.Detail = backupDs.Detail;
                            ds2.Schedule = backupDs.Schedule;
                            ds2.Version = backupDs.Version;
                            ds2.ModelType = backupDs.ModelType;
                            ds2.Sign = BLL.Security.Integrity.Instance.CalcSign(ds2);
                        }
                        else
                            db.tbl_DataSources.Remove(ds2);
                        db.SaveChanges();
                        throw new UserErrorException(e);
                    }
                }
                // Final save, then a log entry with the elapsed time and both the new and the old
                // model.
                db.SaveChanges();
                await LogManager.Instance.Log(this, "Datasources", IsEdit ? "Edit" : "New", "Ok", model.Name + " - Sql-Server", JsonConvert.SerializeObject(new { type = "Sql-Server", timer = timer.ElapsedMilliseconds, newValue = model, oldValue = old }));
                return Ok(new { success = true });
            }

            throw new UserErrorException(ApiControllerHelper.GetModelSatateErrorString(ModelState) + " " + metaValidation.Message);

        }

        /// <summary>
        /// Request body for AddMsOlap. PackageId places a new source in a package; a null PackageId
        /// leaves it at the root.
        /// </summary>
        public class AddModel
        {
            public DataSourceAddMsOlap model { get; set; }
            public int Type { get; set; }
            public bool IsEdit { get; set; }
            public int? PackageId { get; set; }
        }

        /// <summary>
        /// Lowercases the request's absolute URL and replaces the action name. With "addmsolap" and
        /// "refresh", the path /api/datasources/addmsolap becomes /api/datasources/refresh. When
        /// localHostNameForSchedules is set, it is prefixed to the replaced path instead of the
        /// request's own scheme and host.
        /// </summary>
        public static string getPreLink(Uri requestUri, string controllerActionName, string replace)
        {
            var preLink = requestUri.AbsoluteUri.ToLower().Replace(controllerActionName, replace);
            if (!string.IsNullOrEmpty(CommonUtils.AppSettings.localHostNameForSchedules()))
                preLink = CommonUtils.AppSettings.localHostNameForSchedules() + requestUri.AbsolutePath.ToLower().Replace(controllerActionName, replace);
            return preLink;
        }

        /// <summary>
        /// Drops every existing job of the source first, so calling this again replaces the jobs
        /// rather than adding to them. AutoReresh -1 creates one job and returns the schedule's
        /// text. -2 creates one job per partition and returns one line per scheduled partition. Any
        /// other value leaves no jobs and returns null.
        /// </summary>
        public static string deleteAndSetSchedule(tbl_DataSources ds, string prelink, string username)
        {
            BLL.Process.Alert.JobManager.DropAllDatasourceJobs(ds.Id);
            if (ds.AutoReresh == -1)
            {
                // The job calls Refresh with the source's UniqueId and the given username, using
                // the curl executable under ~/curl.
                var address = $"{prelink}?id={ds.UniqueId}&username={username}";
                var curlpath = System.Web.HttpContext.Current.Server.MapPath("~/curl/curl.exe");
                DataSources.SaveSchedule(ds.Id, ds.Schedule, address, curlpath, -1);
                return JsonConvert.DeserializeObject<BLL.Process.Alert.JobManager.ScheduleInfo>(ds.Schedule).ToString();
            }
            else if (ds.AutoReresh == -2)
            {
                // Partitioned schedules need the partition module in the license; without it this
                // throws before any job is created.
                if (!ClientLicenseManager.GetInstance(false).License.CanUseDatasourcePartition)
                {
                    throw new UserErrorException("برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
                }
                var schedules = JsonConvert.DeserializeObject<List<PartitionMetaData>>(DataSourceDetailNew.Decode(ds.Detail).schedulePartition);
                var curlPath = System.Web.HttpContext.Current.Server.MapPath("~/curl/curl.exe");
                var sb = new StringBuilder();
                // Only partitions whose own autoRefresh is -1 get a job. Each job URL carries the
                // partition's index i. The returned text numbers partitions from 1, so index 0 is
                // reported as part 1.
                for (int i = 0; i < schedules.Count; i++)
                {
                    var p = schedules[i];
                    if (p.autoRefresh == -1)
                    {
                        var schedule = JsonConvert.SerializeObject(p.schedule);
                        var address = $"{prelink}?id={ds.UniqueId}&username={username}&partitionIndex={i}";

                        DataSources.SaveSchedule(ds.Id, schedule, address, curlPath, i);
                        sb.AppendLine($"قسمت {i + 1} " + schedule.ToString());
                    }
                }
                return sb.ToString();
            }
            else
                return null;
        }

        /// <summary>
        /// Checks a connection without saving anything. It prunes ModelState like AddMsOlap but
        /// uses the model. prefix, checks ChangeSource when testing an existing id, and gets the
        /// password through GetPassword. Each type is then tried in its own way.
        /// </summary>
        [HttpPost]
        public IHttpActionResult TestMsOlap(DataSourceAddMsOlap model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            ModelState.Remove("model");
            ModelState.Remove("model.intervalFetch.enable");
            ModelState.Remove("model.intervalFetch.dateType");
                ModelState.Remove("model.fetchLoop");
                ModelState.Remove("model.fetchLoop.enable");
            if (model.Type != (int)DataSourceType.MySql)
                ModelState.Remove("model.Port");
            if (model.Type != (int)DataSourceType.MySql && model.Type != (int)DataSourceType.SqlServer)
                ModelState.Remove("model.Query");
            if (model.metainfo?.useDefaultDb ?? false)
            {
                ModelState.Remove("model.Port");
                ModelState.Remove("model.Host");
                ModelState.Remove("model.Username");
                ModelState.Remove("model.Password");
                ModelState.Remove("model.Database");
            }
            if (ModelState.IsValid)
            {
                if (model.Id > 0)
                    Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, (int)model.Id, (int)PermissionActions.ChangeSource, User.Identity.Name, routeInfo);
                model.Password = DataSource.Helper.GetPassword(model.Id, model.Password, LogManager.GetRouteInfo(this));

                if (model.Type == (int)DataSourceType.Olap)
                {
                    DataSources.GetImpersonateConnection(model.Username, model.Password);

                    // OLAP: opens an ADOMD connection and counts cubes. Without a query it returns
                    // a success message with that count. With a query it runs the MDX, splits the
                    // text into lines and comma-separated cells, and returns at most 500 rows.
                    var connection = new AdomdConnection(model.GetConnectionString(0));
                    try
                    {
                        connection.Open();
                        var length = connection.Cubes.Count;
                        connection.Close();

                        var result = new List<List<string>>();
                        if (string.IsNullOrEmpty(model.Query))
                        {
                            return Ok(new { success = true, result = result, message = string.Format("اتصال با موفقیت انجام شد. تعداد موجودیت\u200c\u200cهای فعال پایگاه داده شما برابر {0} می\u200cباشد.", length) });
                        }

                        foreach (var line in DataSources.getMdxResult(model, User.Identity.Name).Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            result.Add(line.Split(',').ToList());
                        return Ok(new { result = result.Take(500).ToList() });
                    }
                    finally
                    {
                        connection.Close();
                    }

                }
                else if (model.Type == (int)DataSourceType.SqlServer)
                {
                    // SQL Server: for a partitioned source (AutoRefresh "-2"), only the first
                    // partition's formulas are substituted, @{0} by formula 0, @{1} by formula 1,
                    // and so on.
                    var query = model.Query;
                    if (model != null && !string.IsNullOrEmpty(model.AutoRefresh) && model.AutoRefresh.Equals("-2"))
                    {
                        if (!ClientLicenseManager.GetInstance(false).License.CanUseDatasourcePartition)
                        {
                            throw new UserErrorException("برای استفاده از قابلیت تقسیم کردن باید از «ماژول تقسیم کردن منابع داده بزرگ» استفاده کنید.");
                        }
                        JavaScriptSerializer js = new JavaScriptSerializer();
                        var formulaeList =
                         js.Deserialize<List<PartitionMetaData>>(model.schedulePartition)
                        .First().formulas;
                        if (formulaeList != null)
                        {
                            for (int i = 0; i < formulaeList.Count; i++)
                            {
                                var f = formulaeList[i].formula;
                                query = query.Replace("@{" + i + "}", f);
                            }
                        }
                    }
                    // Paging tokens are fixed for the test. "where @{0} offset @{offset} rows
                    // fetch next @{limit} rows only" with first formula "year=1400" becomes "where
                    // year=1400 offset 0 rows fetch next 100 rows only".
                    query=query.Replace("@{offset}", "0");
                    query = query.Replace("@{limit}", "100");
                    // When interval fetch settings produce a request, its patterns are also
                    // replaced in the query before it runs.
                    var newRequest = DataSource.IntervalFetchHelper.getRequest((int)model.Id, model.intervalFetch, routeInfo);
                    if (newRequest != null)
                    {
                        query = newRequest.replacePatterns(query);
                    }
                    // Runs with a 200 timeout, and passes Windows authentication when
                    // Authentication is 1, along with the username and password.
                    var result = DataSources.GetTableResultOfQuery(model.GetConnectionString(0), query, User.Identity.Name, isMdx: true, timeout: 200,windowsAuth: model.Authentication == 1, username: model.Username, password: model.Password);
                    return Ok(new { result = result });
                }
                else if (model.Type == (int)DataSourceType.MySql)
                {
                    // MySQL: the test only opens and closes the connection and returns an empty
                    // result.
                    var connection = new MySqlConnection(model.GetConnectionString(0));
                    try
                    {
                        connection.Open();
                        var length = connection.Database;
                        connection.Close();

                        var result = new List<List<string>>();

                        return Ok(new { result = result });
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                // Any other type reaches this error.
                throw new UserErrorException("این تست هنوز پیاده\u200cسازی نشده است");
            }

            throw new UserErrorException(ApiControllerHelper.GetModelSatateErrorString(ModelState));
        }

        /// <summary>
        /// Anonymous so scheduled jobs can call it. The source is found by UniqueId and the user by
        /// the username in the URL. If either is missing, the jobs tied to that id are dropped, the
        /// failure is logged, and a user error is thrown. Otherwise RefreshManager runs the
        /// refresh, for one partition when partitionIndex is given, and the timings and any error
        /// message it recorded are returned.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<IHttpActionResult> Refresh(string id, string username, bool forceRefresh = true, int? partitionIndex = null)
        {
            Stopwatch timer = Stopwatch.StartNew();
            var db = new DashboardAppDataEntities();
            var ds = db.tbl_DataSources.Where(m => m.UniqueId.Equals(id)).FirstOrDefault();
            var user = Users.getUserByUsername(username);
            if (ds == null || user == null)
            {
                BLL.Process.Alert.JobManager.DropJobs(id);
                var message = "Invalid " + ((ds != null) ? "UniqueId " + ds?.Name : "Username " + username) + "!!!";
                await LogManager.Instance.Log(this, "Datasources", "Refresh", "Failed", ds?.Name, JsonConvert.SerializeObject(new { duration = timer.Elapsed, exceptionMessage = message, username = username, id = id, forceRefresh = forceRefresh, partitionIndex = partitionIndex }));

                throw new UserErrorException(message);
            }
            DataSource.RefreshManager.Request request = null;
            try
            {
                request =
                    await DataSource.RefreshManager.GetInstance().Refresh(
                        new DataSource.RefreshManager.Request
                        {
                            DatasourceId = ds.Id,
                            Datasource = ds,
                            SessionUsername = user.Username,
                            PartitionIndex = partitionIndex
                        }, forceRefresh, LogManager.GetRouteInfo(this));
                await LogManager.Instance.Log(this, "Datasources", "Refresh", "Ok", ds.Name, JsonConvert.SerializeObject(new { duration = timer.Elapsed }));
            }
            catch (Exception e)
            {
                // Failures are logged with duration, message and stack trace, then rethrown as a
                // user error.
                await LogManager.Instance.Log(this, "Datasources", "Refresh", "Failed", ds.Name, JsonConvert.SerializeObject(new { duration = timer.Elapsed, exceptionMessage = e.Message, stackTrace = e.StackTrace }));
                throw new UserErrorException(e);
            }
            return Ok(new
            {
                success = true,
                duration = timer.ElapsedMilliseconds,
                log = "Successfully finished. ",
                process_log = request?.Times,
                error = request?.ExceptionMessage
            });
        }


        /// <summary>
        /// Each entry of Ids is a pair [id, type], where type tells a data source from a package.
        /// Data sources are cloned one at a time after a ChangeSource check. Packages are cloned
        /// under their current parent with ClonePackage. The response lists the new items in
        /// tree-item shape.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Clone(List<int[]> Ids)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            var list = Ids.Select(m => new { Id = m[0], Type = m[1] }).ToList();

            var listDs = new List<tbl_DataSources>();
            var listPk = new List<tbl_Packages>();
            var names = new List<string>();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                if (Ids != null)
                {
                    var datasourceIds = list.Where(m => m.Type == (int)TreeType.Datasource).Select(m => m.Id).ToList();
                    names = db.tbl_DataSources.Where(m => datasourceIds.Contains((int)m.Id)).Select(m => m.Name).ToList();
                    foreach (var Id in datasourceIds)
                    {
                        Ids.ForEach(m => Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, Id, (int)PermissionActions.ChangeSource, User.Identity.Name, routeInfo));
                        var ds = DataSources.Clone(Id, User.Identity.Name);
                        listDs.Add(ds);
                        db.SaveChanges();
                    }

                    var packageIds = list.Where(m => m.Type == (int)TreeType.Package).Select(m => m.Id).ToList();
                    packageIds
                    .ForEach(m =>
                    {
                        var package = db.tbl_Packages.Find(m);
                        var newPackage = Packages.ClonePackage(package.Id, package.Parent, (int)ScopeList.DATA_SOURCE, User.Identity.Name);
                        listPk.Add(newPackage);
                    });
                }

                db.SaveChanges();
                await LogManager.Instance.Log(this, "Datasources", "Copy", "Ok", string.Join(", ", names), JsonConvert.SerializeObject(names));

                return Ok(new 
                {
                    success = true,
                    newCharts = listDs.Select(
                        m => new { id = m.Id, name = m.Name, type = m.Type , categoryId=(int)CategortType.DataSource, lastRefresh= CommonUtils.getTimeDiff(m.LastRefresh) ,refresh= true }).ToList(),
                    newPackages = listPk.Select(
                        m => new { m.Id, m.Name, type = (int)TreeType.Package }).ToList()
                });
            }
        }

        /// <summary>
        /// Each entry of Ids is [id, type]. Remove permission is checked on every data source
        /// before any is deleted, so one refusal aborts the call with nothing removed. Packages are
        /// then deleted through DeletePackages. The returned message is an HTML list of the deleted
        /// names, each HtmlEncoded.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> Delete(List<int[]> Ids)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceDelete, User.Identity.Name, routeInfo);
            var list = Ids.Select(m => new { id = m[0], type = m[1] }).ToList();
            var datasourceLi = "";
            var packageLi = "";
            // The same trick as the empty chart list: the literal fixes an anonymous type {id,
            // type}, and Clear leaves an empty list to which the typed id pairs can be added.
            var deletedIds = new [] {new { id = 1 ,type=1 } }.ToList();
            deletedIds.Clear();
            var names = new List<string>();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                if (Ids != null)
                {
                    var datasourceIds = list.Where(m => m.type == (int)TreeType.Datasource).ToList();
                    var datasources = db.tbl_DataSources.ToList().Where(m => datasourceIds.Exists(n => m.Id == n.id));
                    datasourceLi = string.Join("", datasources.Select(m => "<li>منبع داده <b>" + HttpUtility.HtmlEncode(m.Name) + "</b></li>").ToList());
                    names = datasources.Select(m => m.Name).ToList();
                    foreach (var Id in datasourceIds)
                    {
                        Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, Id.id, (int)PermissionActions.Remove, User.Identity.Name, routeInfo);
                    }
                   
                     foreach (var Id in datasourceIds)
                    {
                        DataSources.DeleteDataSource(Id.id, User.Identity.Name, true, routeInfo);
                        db.SaveChanges();
                       deletedIds.Add(Id);
                    }
                    var packageIds = list.Where(m => m.type == (int)TreeType.Package).ToList();
                    packageLi = string.Join("", db.tbl_Packages.ToList().Where(m => packageIds.Select(n => n.id).ToList().Contains(m.Id)).Select(m => "<li>پوشه <b>" + HttpUtility.HtmlEncode(m.Name) + "</b></li>").ToList());
                    Packages.DeletePackages(packageIds.Select(n => n.id).ToList(), User.Identity.Name, db, true, routeInfo);
                    db.SaveChanges();
                    deletedIds.AddRange(packageIds);
                }
                var message = "موارد زیر با موفقیت حذف شدند <ul>" + datasourceLi + packageLi + "</ul>";
                await LogManager.Instance.Log(this, "Datasources", "Delete", "Ok", string.Join(", ", names), JsonConvert.SerializeObject(names));
                return Ok(new { success = true, deleted = deletedIds, errorMessage = message });
            }
        }
        /// <summary>
        /// Request body for MoveToPackage: [id, type] pairs and a target package, where null means
        /// the root.
        /// </summary>
        public class MoveModel
        {
            public List<int[]> Ids { get; set; }
            public int? packageId { get; set; }
        }
        /// <summary>
        /// Checks edit permission on each moved package and ChangeSource on each moved data source.
        /// Packages.CanMove must accept the target, with -1 passed for the root. Data sources get
        /// the new PackageId and a recomputed Sign, and packages get the new Parent.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult MoveToPackage(MoveModel model)
        {
            var nIds = model.Ids.Select(m => new { id = m[0], type = m[1] }).ToList();
            var routeInfo = LogManager.GetRouteInfo(this);
            nIds.Where(m => m.type == (int)TreeType.Package).ToList().ForEach(m => Packages.hasEditPermission(m.id, (int)ScopeList.DATA_SOURCE, User.Identity.Name));
            Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, nIds.Where(m => m.type == (int)TreeType.Datasource).Select(m => m.id).ToList(), (int)PermissionActions.ChangeSource, User.Identity.Name);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                if (model.Ids != null)
                {
                    if (!Packages.CanMove(nIds.Where(m => m.type == (int)TreeType.Package).Select(m => m.id).ToList(), model.packageId ?? -1))
                        return Ok(new { success = false, message = "امکان انتقال وجود ندارد" });
                    foreach (var Id in nIds.Where(m => m.type == (int)TreeType.Datasource))
                    {
                        Security.Permissions.HasPermissionForActionWithException((int)PermissionSubSection.Datasources, Id.id, (int)PermissionActions.ChangeSource, User.Identity.Name, routeInfo);
                    }
                    db.tbl_DataSources.ToList().Where(m => nIds.Exists(n => n.type == (int)TreeType.Datasource && n.id == m.Id)).ToList().ForEach(m => { m.PackageId = model.packageId; m.Sign = BLL.Security.Integrity.Instance.CalcSign(m); });
                    db.tbl_Packages.ToList().Where(m => nIds.Exists(n => n.type == (int)TreeType.Package && n.id == m.Id)).ToList().ForEach(m => { m.Parent = model.packageId; });
                    db.SaveChanges();
                }
                return Ok(new { success = true, nIds = nIds });
            }
        }

        /// <summary>
        /// Marks a column as a date column and creates a date-time companion source for it.
        /// model.column has the form [id12].[OrderDate]: the regex takes 12 as the data-source id
        /// and OrderDate as the name, allowing an optional U+200E before the closing bracket.
        /// Without a match, id stays 0 and is looked up like any other id.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult convertToDatetime(DateTimeColumn model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                string colname = "";
                int id = 0;
                Regex.Replace(model.column,
                   @"\[id(?<id>\d+)\]\.\[(?<name>.*?)\u200E?\]",
                   m =>
                   {
                       id = int.Parse(m.Groups["id"].Value);
                       colname = m.Groups["name"].Value;
                       return "";
                   });

                var ds = db.tbl_DataSources.Where(m => m.Id == id).FirstOrDefault();
                if (ds == null)
                {
                    return Ok(new
                    {
                        result = 0
                    });
                }
                var schemaExtra = SchemaExtraModel.Get(ds.SchemaExtra);
                var columnInfo = schemaExtra.columns.Where(m => m.columnName == model.column).FirstOrDefault();
                // Unless force is set, the column must be one whole bracketed reference, and none
                // of the first 10 non-empty values other than "0" may lack a dddd/dd/dd pattern.
                // For example, "1402/01/01" passes and "2023-01-01" fails.
                if (!model.force)
                {
                    if (!Regex.IsMatch(model.column, @"^\[id\d+\]\.\[(?:[^\]]|\]\])*\]$"))
                        throw new UserErrorException("ستون باید حاوی مقادیر تاریخ شمسی باشد و فرمت داده\u200cها به صورت سال چهار رقمی مثل 1402/01/01 باشد");
                    var query = $"select top 10 {model.column} from dbo.[{ds.TableName}] as [id{ds.Id}]";
                    var rows = db.Database.SqlQuery<string>(query).ToList().Where(m => !string.IsNullOrEmpty(m) && (m != "0")).ToList().Where(
                        m => (!System.Text.RegularExpressions.Regex.IsMatch(m, @"\d\d\d\d/\d\d/\d\d"))
                    );

                    if (rows.Any())
                        throw new UserErrorException("ستون باید حاوی مقادیر تاریخ شمسی باشد و فرمت داده\u200cها به صورت سال چهار رقمی مثل 1402/01/01 باشد");
                }

                // The companion is named from the source name, a fixed Persian label and
                // model.name joined by " | ". It is placed at package 0, uses the source's
                // ModelType, and carries a DateTimeColumn describing the original column.
                var newDatasource = DateTimeDatasourceHelper.createDatetimeDatasource(db,
            string.Format("{0} | زمان | {1}", ds.Name, model.name),
            0,
            ds.ModelType,
            0, true, routeInfo, User.Identity.Name,
            new DateTimeColumn
            {
                datasource = id,
                column = model.column,
                showAllLeft = model.showAllLeft,
                showAllRight = model.showAllRight,
                timeColumn = model.timeColumn
            });

                // createRelation links the original column to the new companion source.
                DateTimeDatasourceHelper.createRelation(db, id, model, newDatasource,ds, model.timeColumn );

                // The column's entry in SchemaExtra is created if missing, and its systemType is
                // set to 1, the value deleteDatetimeType resets to 0.
                if (columnInfo == null)
                {
                    columnInfo = new SchemaExtraModel.ColumnInfo();
                    schemaExtra.columns.Add(columnInfo);
                }
                columnInfo.columnName = model.column;
                columnInfo.systemType = 1;
                ds.SchemaExtra = schemaExtra.Encode();
                db.SaveChanges();

            }
            return Ok(new
            {
                result = model.column,
                systemType = 1
            });
        }


        /// <summary>
        /// Returns the DateTimeColumn settings stored in the FormDetail of the companion source
        /// that GetExistedDatasource finds for this column.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult DatetimeInfo(DateTimeColumn model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                string colname = "";
                int id = 0;
                Regex.Replace(model.column,
                   @"\[id(?<id>\d+)\]\.\[(?<name>.*?)\u200E?\]",
                   m =>
                   {
                       id = int.Parse(m.Groups["id"].Value);
                       colname = m.Groups["name"].Value;
                       return "";
                   });

                var data = DateTimeDatasourceHelper.GetExistedDatasource(db, id, model.column);

                var detail = JsonConvert.DeserializeObject<DateTimeColumn>(data.FormDetail);
                return Ok(new
                {
                    result = detail
                });
            }
        }



        /// <summary>
        /// Reverses convertToDatetime. If the column's entry already has systemType 0, it returns
        /// at once. Otherwise the related companion source is deleted, and the entry, created if
        /// missing, is set back to systemType 0.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult deleteDatetimeType(DateTimeColumn model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Security.Permissions.HasFunctionalPermissionWithException(FunctionalPermissions.DataSourceManipulation, User.Identity.Name, routeInfo);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                string colname = "";
                int id = 0;
                Regex.Replace(model.column,
                   @"\[id(?<id>\d+)\]\.\[(?<name>.*?)\u200E?\]",
                   m =>
                   {
                       id = int.Parse(m.Groups["id"].Value);
                       colname = m.Groups["name"].Value;
                       return "";
                   });

                var ds = db.tbl_DataSources.Where(m => m.Id == id).FirstOrDefault();
                if (ds == null)
                {
                    return Ok(new
                    {
                        result = 0
                    });
                }
                var schemaExtra = SchemaExtraModel.Get(ds.SchemaExtra);
                var columnInfo = schemaExtra.columns.Where(m => m.columnName == model.column).FirstOrDefault();

                if (columnInfo?.systemType == 0)
                    return Ok(new
                    {
                        result = model.column,
                        systemType = 0
                    });

                DateTimeDatasourceHelper.deleteRelatedDatasource(db, model.column, id, routeInfo);

                if (columnInfo == null)
                {
                    columnInfo = new SchemaExtraModel.ColumnInfo();
                    schemaExtra.columns.Add(columnInfo);
                }
                columnInfo.columnName = model.column;
                columnInfo.systemType = 0;
                ds.SchemaExtra = schemaExtra.Encode();
                db.SaveChanges();

            }
            return Ok(new
            {
                result = model.column,
                systemType = 0
            });
        }

    }
}
