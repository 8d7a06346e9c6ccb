/*
 * Syncs a fixed list of dashboard tables from this application's own database into another SQL
 * Server database, and keeps the connection settings for that in one shared tbl_DataCompare row.
 * Every action first passes checkPermission. compare stores the settings and opens both databases,
 * each with its own transaction. It refuses to run unless ComparerUtils.getVersion returns the
 * same value for both. It then drops the destination's foreign keys for every listed table, syncs
 * each table, recreates the keys, runs deleteObject and commits the destination. get and Save only
 * read and write the stored settings.
 */
using BLL.Process;
using BLL.Process.DataCompare;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using static Web.WebApiConfig;

namespace Web.api
{
    public class DataCompareController : ApiController
    {
        /// <summary>
        /// Tables handled by compare, in this order on every pass. Each name is used with the dbo
        /// schema on the destination and as the key of droppedKeys, so foreign keys are dropped and
        /// recreated only for tables listed here.
        /// </summary>
        List<string> tables = new List<string>()
        {
            "security_PermissionsInRoles",
            "security_RoleAdmins",
            "security_Roles",
            "security_Users",
            "security_UsersInRoles",
            "tbl_Alerts",
            "tbl_Cache",
            "tbl_Cache_Datasource",
            "tbl_Charts",
            "tbl_Comments",
            "tbl_CustomCharts",
            "tbl_DataSource_Chart",
            "tbl_DatasourceInterRelation",
            "tbl_DatasourceInterRelationMeta",
            "tbl_DataSources",
            "tbl_FavoriteMenus",
            "tbl_FileCache",
            "tbl_Files",
            "tbl_Forms",
            "tbl_GlobalVariables",
            "tbl_IntervalFetchHistory",
            "tbl_MainMenus",
            "tbl_MapData",
            "tbl_Menu_Chart",
            "tbl_Menu_Form",
            "tbl_MenuCategories",
            "tbl_Menus",
            "tbl_Messages",
            "tbl_Packages",
            "tbl_Partitions",
            "tbl_PublishDashboard",
            "tbl_PublishForm",
            "tbl_SyncUserVariables",
            "tbl_Themes",
            "tbl_Versions",
        };
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> compare(CompareModel model, CancellationToken cancellationToken)
        {
            // Runs before anything is saved, so a caller without the module or the setting
            // permission changes nothing.
            checkPermission();

            string cnn = "";
            using (var db = new DashboardAppDataEntities())
            {

                // Only the first row is used, so compare, get and Save share one saved settings
                // record. The row is created on first use, and Date is set only then, not on later
                // updates.
                var item = db.tbl_DataCompare.FirstOrDefault();
                if (item == null)
                {
                    item = new tbl_DataCompare();
                    db.tbl_DataCompare.Add(item);
                    item.Date = DateTime.Now;
                }

                item.detail = JsonConvert.SerializeObject(model);
                // The connection string of this application's own Entity Framework context becomes
                // the source side of the sync.
                cnn = db.Database.Connection.ConnectionString;

                // Settings are saved before any connection is opened, so they persist even if the
                // destination can't be reached or the sync fails.
                db.SaveChanges();
            }

            // The destination connection string is built from the posted host, database and
            // credentials with SQL Server authentication, through the helper's sql connection
            // type.
            var destination = new DataSourceAddMsOlap()
            {
                Host = model.host,
                Database = model.database,
                Username = model.user,
                Password = model.pass,
                Authentication = DataSourceAddMsOlap.Authentication_SQLSERVER,
                Type = (int)DataSourceAddMsOlap.SsasType.Tabular
            };

            using (SqlConnection sConn = new SqlConnection(cnn))
            using (SqlConnection dConn = new SqlConnection(destination.GetConnectionString((int)DataSourceConnectionType.sql)))
            {

                // Only the two opens observe the cancellation token. The steps after them take no
                // token.
                await sConn.OpenAsync(cancellationToken).ConfigureAwait(false);
                await dConn.OpenAsync(cancellationToken).ConfigureAwait(false);

                // Every later query on each side runs under these transactions. Only dTrans is
                // committed or rolled back in this method.
                SqlTransaction sTrans = sConn.BeginTransaction();
                SqlTransaction dTrans = dConn.BeginTransaction();


                var version1 = ComparerUtils.getVersion(sConn, sTrans);
                var version2 = ComparerUtils.getVersion(dConn, dTrans);

                // A mismatch throws a user error before any destination change, and leaving the
                // using block disposes both connections.
                if (version1 != version2)
                {
                    throw new UserErrorException("ورژن دو پایگاه داده متفاوت است");
                }

                // Timing starts after the version check, so the reported time covers key handling,
                // syncing, deleteObject, commit and the shaping of the result.
                Stopwatch watch = Stopwatch.StartNew();

                List<ComparerUtils.ResultInfo> infos = new List<ComparerUtils.ResultInfo>();
                try
                {


                    // All foreign keys of all listed tables are dropped before any table is
                    // synced, so rows can be deleted and inserted table by table in list order
                    // without references between tables blocking them. The dropped definitions are
                    // kept per table so they can be recreated afterwards.
                    var droppedKeys = new Dictionary<string, List<ComparerUtils.ForeignKey>>();
                    tables.ForEach(table =>
                    {
                        var keys = droppedKeys[table] = ComparerUtils.getForiegnKey(table, dConn, dTrans);
                        ComparerUtils.deleteForeigKeys(table, "dbo", keys, dConn, dTrans);
                    });


                    tables.ForEach(m =>
                    {
                        ComparerUtils.ResultInfo info = ComparerUtils.syncTable("dbo", m, sConn, dConn, sTrans, dTrans);
                        infos.Add(info);
                    });



                    // Keys are restored only after every table is synced, and each table gets back
                    // exactly the keys read from it earlier.
                    tables.ForEach(table =>
                    {
                        var keys = droppedKeys[table];
                        ComparerUtils.createForeigKeys(table, "dbo", keys, dConn, dTrans);

                    });

                    // Runs with the posted model after the keys are recreated and before the
                    // commit, so its changes share the destination transaction.
                    ComparerUtils.deleteObject(dConn, dTrans, model);
                    dTrans.Commit();

                }
                catch (Exception)
                {
                    // A failure in the drop, sync, recreate or delete steps undoes every
                    // destination change, and the exception is rethrown to the caller.
                    dTrans.Rollback();
                    throw;
                }
                infos = infos.OrderBy(m => m.time).ToList();
                // Each table result is reduced to its counts and the first column value of every
                // deleted and inserted row. LINQ sorting is stable and the last OrderByDescending
                // re-sorts the whole list. The final order is therefore delete count descending,
                // then insert count descending, then time ascending. For example, a table with
                // delete 2, insert 0 comes before one with delete 0, insert 5.
                var final = infos.Select(m => new
                {
                    time = m.time,
                    delete = m.delete.Count,
                    deleteObj = m.delete.Select(d => d.ItemArray[0].ToString()),
                    insertObj = m.insert.Select(d => d.ItemArray[0].ToString()),
                    insert = m.insert.Count,
                    table = m.table
                }).OrderByDescending(m => m.insert).OrderByDescending(m => m.delete).ToList();

                return Ok(new
                {
                    success = true,
                    version1 = version1,
                    version2 = version2,
                    time = watch.ElapsedMilliseconds,
                    info = final
                });
            }
        }

        private void checkPermission()
        {
            // The module flag from the app settings is checked before the functional permission;
            // each check throws when it fails.
            var isCompareDataAdded = CommonUtils.AppSettings.CompareData();
            if (!isCompareDataAdded)
            {
                throw new UserErrorException("ماژول مقایسه داده باید به برنامه اضافه شود");
            }

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)PermissionDefinition.setting, User.Identity.Name, routeInfo);
        }

        [HttpGet]
        public CompareModel get()
        {
            checkPermission();
            using (var db = new DashboardAppDataEntities())
            {
                // Throws a user error when no settings were ever saved. Otherwise the stored JSON
                // is deserialized back into the model.
                var item = db.tbl_DataCompare.FirstOrDefault();
                if (item == null)
                {
                    throw new UserErrorException("چیزی برای دریافت وجود ندارد");
                }
                return JsonConvert.DeserializeObject<CompareModel>(item.detail);
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public CompareModel Save(CompareModel model)
        {
            checkPermission();
            using (var db = new DashboardAppDataEntities())
            {
                // Performs the same upsert as the start of compare, but no sync runs, and the
                // posted model is returned as given.
                var item = db.tbl_DataCompare.FirstOrDefault();
                if (item == null)
                {
                    item = new tbl_DataCompare();
                    db.tbl_DataCompare.Add(item);
                    item.Date = DateTime.Now;
                }

                item.detail = JsonConvert.SerializeObject(model);
                db.SaveChanges();
            }

            return model;

        }

    }
}
