/*
 * Serves chart design work over Web API: it reads and renames charts, lists charts and packages
 * (folders) for a browser view, loads the editor payload, and deletes, moves and clones charts and
 * packages. Export and import are a three-step round trip. exportByDashboard writes a page's
 * charts and data sources as encoded JSON in a .dat download. processFile stores an uploaded .dat
 * under ~/tmp and returns a preview plus the temp file name. import must come after processFile:
 * it reads that same file, adds the chosen data sources, re-creates the charts and builds a new
 * menu linking them. Bulk actions take item ids as strings of the form "ChartId-n" or
 * "PackageId-n", and most changes run a BLL.Security.Permissions check first, passing route info
 * taken from LogManager.GetRouteInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using System.Net.Http;
using System.Web.Http;

using System.Diagnostics;

using Microsoft.AnalysisServices.AdomdClient;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Text;
using static BLL.Security.Roles;
using BLL.ApplicationLicense;
using BLL.Log;
using System.Threading.Tasks;
using BLL.Process;
using System.Net.Http.Headers;

namespace Web.api
{
    public partial class ChartsController : ApiController
    {

        /// <summary>
        /// Checks View permission on the chart under Design access before any chart data is read,
        /// then returns only Id and Name, or null when no chart has that id.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                           id,
                                                           BLL.Security.Permissions.ActionType.View,
                                                           User.Identity.Name);

            return Ok(db.tbl_Charts.Where(r => r.Id == id).Select(r => new { r.Id, r.Name } ).FirstOrDefault());
        }

        /// <summary>
        /// Request body for update; update reads id and name from it.
        /// </summary>
        public class UpdateModel
        {
            public int id { get; set; }
            public string name { get; set; }
            public string command { get; set; }
        }
        /// <summary>
        /// Renames a chart. Chart.Update takes the full field set, so every other field is copied
        /// from the stored row and only the name changes; the new name is then also stored as the
        /// message for the caller's language.
        /// </summary>
        [HttpPost]
        public IHttpActionResult update(UpdateModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            
            BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                             model.id,
                                                             BLL.Security.Permissions.ActionType.Modify,
                                                             User.Identity.Name,routeInfo);

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {

                // A missing chart is reported with a user-facing UserErrorException instead of a
                // null reference further down.
                var chart = db.tbl_Charts.FirstOrDefault(m => m.Id == model.id);
                if (chart == null)
                    throw new BLL.Process.UserErrorException("نموداری برای تغییر وجود ندارد");


                // Holds the stored row's current values except name, which comes from the request;
                // dataSourceId is the first linked data source's id, or null when none is linked.
                var oldChart = new {
                    id = chart.Id,
                    name=model.name,
                    Description=chart.Description,
                    Type= chart.Type,
                    IsCustom = chart.IsCustom,
                    Measurs = chart.Measurs,
                    SeriesLevel = chart.SeriesLevel,
                    Kpis =chart.Kpis,
                    Hierarchies = chart.Hierarchies,
                    Provisions = chart.Provisions,
                    CubeName=chart.CubeName,
                    Detail = chart.Detail,
                    userId=chart.UserId,
                    dataSourceId=chart.tbl_DataSources.FirstOrDefault()?.Id,
                    ExportApi = chart.ExportApi
                   

                };



                BLL.Process.Chart.Update(
                    oldChart.id,
                      oldChart.name,
                      oldChart.Description,
                      oldChart.Type,
                      oldChart.IsCustom,
                      oldChart.Measurs,
                      oldChart.SeriesLevel,
                      oldChart.Kpis,
                      oldChart.Hierarchies,
                      oldChart.Provisions,
                      oldChart.CubeName,
                      oldChart.Detail,
                      oldChart.userId,
                      (int?)oldChart.dataSourceId,
                      ExportApi : oldChart.ExportApi
                    );
                // The caller's language comes from the user's encoded Detail and falls back to 0
                // when the user, the detail or its Language is missing.
                int language = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name)?.Detail)?.Language ?? 0;
                // Stores the new name as the chart's message for that language, because GetList
                // and GetEditor show the translated message in place of the stored name when one
                // exists.
                BLL.Language.Messages.SetMessage(language, BLL.Process.Messages.ObjectType.Chart, model.id, model.name);
            }



            return Ok();
        }



        /// <summary>
        /// Builds the folder browser list: package rows (type 1) followed by chart rows (type 2) in
        /// a single list. A packageId of 0 is treated like null (the top level). When q is given,
        /// both charts and packages are searched across all packages and packageId only affects the
        /// breadcrumb path.
        /// </summary>
        public IHttpActionResult GetList(int? packageId = null, string q = null, int parentRole = 0)
        {
            // Each t entry records "mark=elapsed whole seconds" (integer division by 1000, so 1500
            // ms gives 1); the joined marks are returned as t.
            Stopwatch sw = Stopwatch.StartNew();
            List<string> t = new List<string>();
            if (packageId == 0)
                packageId = null;

            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);

            // Creates an empty list with the same anonymous element shape (int pageId, string
            // pageName) that chart rows use for pages, so package rows and chart rows project to
            // one anonymous type and packageList.AddRange(res) compiles.
            var pages = new[] { new { pageId = 0, pageName = "" } }.ToList();
            pages.Clear();

            List<EDMs.tbl_Packages> packages;
            List<BLL.Process.Chart.ChartPermission> charts;
            if (string.IsNullOrEmpty(q))
            {

                // Charts the user may edit, together with their permissions; the search branch
                // below drops the package filter.
                charts = BLL.Process.Chart.GetChartWithEditPermission(packageId, User.Identity.Name, q, parentRole);
            }
            else
            {
                charts = BLL.Process.Chart.GetChartWithEditPermission(null, User.Identity.Name, q, parentRole);

            }
            t.Add($"1={sw.ElapsedMilliseconds / 1000}");
            // Non-trashed scope-1 packages whose Parent equals packageId; a null packageId selects
            // the top-level packages.
            packages = db.tbl_Packages.Where(m => m.Scope == 1 && m.Parent == packageId && !m.Trash).ToList();
            if (!String.IsNullOrEmpty(q))
            {
                // With a search term this replaces the child list with a case-insensitive name
                // search over all non-trashed scope-1 packages.
                packages = db.tbl_Packages.Where(m => m.Scope == 1 && !m.Trash && m.Name.ToLower().Contains(q.ToLower())).ToList();
            }


            t.Add($"2={sw.ElapsedMilliseconds / 1000}");

            var userDetail = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name).Detail);
            t.Add($"3={sw.ElapsedMilliseconds / 1000}");
            var lang = userDetail.GetLanguage();


            // Both message queries are deferred and only run when the joins below enumerate them.
            var packageMessages = db.tbl_Messages.Where(m =>
                                       m.Lang == lang
                                       && m.ObjectType == (byte)BLL.Process.Messages.ObjectType.Package
                                 );
            t.Add($"4={sw.ElapsedMilliseconds / 1000}");
            var chartMessages = db.tbl_Messages.Where(m =>
                                       m.Lang == lang
                                       && m.ObjectType == (byte)BLL.Process.Messages.ObjectType.Chart
                                 );
            t.Add($"5={sw.ElapsedMilliseconds / 1000}");




            var userDetail2 = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name).Detail);
            t.Add($"6={sw.ElapsedMilliseconds / 1000}");


            // Left-joins each chart to its translated message and its owner user. DefaultIfEmpty
            // keeps charts that have neither, and a null OwnerUser becomes 0. Because charts is an
            // in-memory list, these joins run in memory against the message and user queries. In
            // the result, uu is the user, a.a.f the message and a.a.a.c the chart with its
            // permissions. Rows come out newest id first.
            var chartList = charts.
                                GroupJoin(
                                    chartMessages,
                                    c => new { Id = c.chart.Id, type = (int)BLL.Process.Messages.ObjectType.Chart, lang = lang },
                                    m => new { Id = m.ObjectId, type = (int)m.ObjectType, lang = (int)m.Lang },
                                    (c, cm) => new { c = c, cm = cm }
                                )
                                .SelectMany(a => a.cm.DefaultIfEmpty(), (a, f) => new { a = a, f = f })
                                .GroupJoin(
                                    db.security_Users,
                                    a => new { user = a.a.c.chart.OwnerUser.GetValueOrDefault() },
                                    u => new { user = u.Id },
                                    (a, us) => new { a = a, us = us }
                                )
                                .SelectMany(a => a.us.DefaultIfEmpty(), (a, uu) => new { a = a, uu = uu })
                                .OrderByDescending(m=>m.a.a.a.c.chart.Id)
                                    ;


            // Projects chart rows. The name prefers the translation, and timestamp is seconds
            // since 1970-01-01 (a change at 1970-01-02 00:00 gives 86400), with a null
            // LastModifiedTime read as DateTime.MinValue. pages lists the menus the chart is
            // placed on.
            var res = chartList
                        .Select(m =>
                            new
                            {
                                pages = m.a.a.a.c.chart.tbl_Menu_Chart
                                            .Where(n => n.tbl_Menus != null)
                                            .Select(n => new { pageId = n.tbl_Menus.Id, pageName = n.tbl_Menus.Name }).ToList(),

                                id = m.a.a.a.c.chart.Id,
                                type = 2,
                                name = m.a.a.f?.Message ?? m.a.a.a.c.chart.Name,
                                chartType = m.a.a.a.c.chart.Type + "",
                                isCustom = m.a.a.a.c.chart.IsCustom,
                                user = m.uu?.Username,
                                time = CommonUtils.getTimeDiff(m.a.a.a.c.chart.LastModifiedTime, null, userDetail2.GetLanguage()),
                                timestamp = (int)((m.a.a.a.c.chart.LastModifiedTime ?? DateTime.MinValue).Subtract(new DateTime(1970, 1, 1)).TotalSeconds),
                                permissions = m.a.a.a.c.permissions,
                                sign = true,
                                PackageId = m.a.a.a.c?.chart?.PackageId ?? 0,
                                path = new List<BLL.Process.KeyValue>()
                            })
                        .Select(m =>
                            new
                            {
                                pages = m.pages,
                                id = m.id,
                                type = m.type,
                                name = m.name,
                                chartType = m.chartType,
                                isCustom = m.isCustom,
                                user = m.user,
                                time = m.time,
                                timestamp = m.timestamp,
                                permissions = m.permissions,
                                sign = m.sign,
                                PackageId = m.PackageId,
                                path = m.path
                            })
                        .ToList();

            t.Add($"7={sw.ElapsedMilliseconds / 1000}");
            // Package rows get the same shape with empty chart-only fields. PackageId holds the
            // parent, 0 at the top level, and the name prefers the translation for the user's
            // language.
            var packageList =
                        packages
                            .GroupJoin(
                        packageMessages,
                        c => new { Id = c.Id, type = (int)BLL.Process.Messages.ObjectType.Package, lang = userDetail.GetLanguage() },
                        m => new { Id = m.ObjectId, type = (int)m.ObjectType, lang = (int)m.Lang },
                        (c, cm) => new { c = c, cm = cm }
                    ).SelectMany(a => a.cm.DefaultIfEmpty(), (a, f) => new { cm = a.cm, c = a.c, f = f })
                    .Select(m =>
                        new
                        {
                            pages = pages,
                            id = m.c.Id,
                            type = 1,
                            name = m.f?.Message ?? m.c.Name,
                            chartType = "",
                            isCustom = false,
                            user = "",
                            time = "",
                            timestamp = 0,
                            permissions = new BLL.Security.Permissions.ObjectPemission(),
                            sign = true,
                            PackageId = m.c?.Parent ?? 0,
                            path = new List<BLL.Process.KeyValue>()
                        })
                    .Select(m =>
                        new
                        {
                            pages = m.pages,
                            id = m.id,
                            type = m.type,
                            name = m.name,
                            chartType = m.chartType,
                            isCustom = m.isCustom,
                            user = m.user,
                            time = m.time,
                            timestamp = m.timestamp,
                            permissions = m.permissions,
                            sign = m.sign,
                            PackageId = m.PackageId,
                            path = m.path
                        })
                    .ToList();

            t.Add($"8={sw.ElapsedMilliseconds / 1000}");

            // Looks up the ancestors of every chart's package and groups them per package id,
            // ordered by level descending, into breadcrumb entries of key = parent id and value =
            // name.
            var paths = BLL.Process.Packages.getParents(res.Select(m => m.PackageId).ToList())
                        .GroupBy(m => m.id)
                        .Select(m => new { id = m.Key, path = m.OrderByDescending(k => k.level).Select(k => new BLL.Process.KeyValue() { key = k.parent + "", value = k.name }).ToList() })
                        .ToList();

            t.Add($"9={sw.ElapsedMilliseconds / 1000}");

            // Attaches each chart's breadcrumb; a package with no ancestor entries gets an empty
            // path.
            res = res.Select(m => new
            {
                pages = m.pages,
                id = m.id,
                type = m.type,
                name = m.name,
                chartType = m.chartType,
                isCustom = m.isCustom,
                user = m.user,
                time = m.time,
                timestamp = m.timestamp,
                permissions = m.permissions,
                sign = m.sign,
                PackageId = m.PackageId,
                path = paths.FirstOrDefault(k => m.PackageId == k.id)?.path ?? new List<BLL.Process.KeyValue>()
            }).ToList();

            // Chart rows are appended after package rows, so the client receives folders first.
            packageList.AddRange(res);

            t.Add($"10={sw.ElapsedMilliseconds / 1000}");

            // Breadcrumb for the folder being viewed; empty at the top level.
            var path = !packageId.HasValue ? new List<EDMs.tbl_Packages>() : BLL.Process.Packages.getParentsPath(packageId);

            sw.Stop();

            // t carries the timing marks, d the combined rows, and sign the license SecurityCert.
            return Ok(new
            {
                t = String.Join(", ", t),
                d = packageList,
                path = path.Select(m => new { pageId = m.Id, pageName = m.Name }).ToList(),
                sign = ClientLicenseManager.GetInstance(false).License.SecurityCert
            });
        }


        /// <summary>
        /// Loads everything the chart editor needs, and demands Modify permission even to open it.
        /// It returns the first data source's id and type, the dataType entry from the chart's
        /// Detail JSON, the chart with a translated name, cube names for SSAS sources,
        /// notifications, and whether the stored row matches its integrity sign.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetEditor(int id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                                         id,
                                                                         BLL.Security.Permissions.ActionType.Modify,
                                                                         User.Identity.Name,routeInfo
                                                                         );

            var db = new EDMs.DashboardAppDataEntities();
            var model = db.tbl_Charts.Find(id);
            var ds = model.tbl_DataSources.FirstOrDefault();
            var chart = BLL.Process.Chart.GetChart(id);

            //chart message
            var translatedName = BLL.Language.Messages.GetTraslate((int?)BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name).Detail).GetLanguage(), BLL.Process.Messages.ObjectType.Chart, chart.Id);
            if (!String.IsNullOrEmpty(translatedName))
                chart.Name = translatedName;




            // Detail is parsed as a JSON object; a JSON null gives a null dictionary, which the
            // dataType lookup below allows for.
            var detail = JsonConvert.DeserializeObject<IDictionary<string, object>>(chart.Detail);
            // -1 stands for "no data source" in both id and type.
            var dsId = ds?.Id ?? -1;
            var dsType = ds?.Type ?? -1;
            var dataType = detail != null && detail.ContainsKey("dataType") ? detail["dataType"]?.ToString() : null;

            List<string> cubes = null;
            // Cube names are listed only for SSAS sources that have no custom query; in every
            // other case cubeNames is returned as null.
            if (dsType == (int)BLL.Process.Datasource.Type.SSAS)
            {
                BLL.Process.DataSource.DataSourceAddMsOlap dataSource = new BLL.Process.DataSource.DataSourceAddMsOlap(ds, routeInfo);

                if (string.IsNullOrEmpty(dataSource.Query))
                {
                    // The impersonated connection for the source's stored credentials is set up
                    // before the ADOMD connection is opened.
                    BLL.Process.DataSources.GetImpersonateConnection(dataSource.Username, dataSource.Password);
                    var account = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                    var user = new BLL.Security.Users.EditUserModel(account);
                    // The connection string is built for the user's language, so cube names come
                    // back in that language.
                    using (var connection = new AdomdConnection(dataSource.GetConnectionString(user.Lang)))
                    {
                        // Any failure while opening or listing is swallowed, leaving cubes null,
                        // so the editor still loads without a cube list.
                        try
                        {
                            connection.Open();
                            cubes = BLL.Process.DataProvider.OlapForm.CubeCacher.Instance.getCubeList(connection, ds.Id, account.Username,routeInfo).Select(m => m.name).ToList();
                        }
                        catch(Exception)
                        {
                            

                        }
                    }
                }
            }

            BLL.Security.Users.ResetGlobalVariables(User.Identity.Name);

            var management = new BLL.Process.ManagementOnly()
            {
                notifications=BLL.Process.NotificationData.getFromDb(id,db)
            };


            // The sign result is returned to the client as sign instead of stopping the request.
            bool signMatch = BLL.Security.Integrity.Instance.CheckSign(model, routeInfo);

            return Ok(new
            {
                dataSourceId = dsId,
                dataSourceType = dsType,
                dataSourceDataType = dataType,
                chart = chart,
                cubeNames = cubes,
                management=management,
                sign = signMatch,
                guid = chart.ApiKey,
                api = ClientLicenseManager.GetInstance(false).License.Api
            });
        }

        /// <summary>
        /// Returns the ids of every menu the chart is placed on; the list is empty when it is on
        /// none.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetChartMenus(int id)
        {
            var db = new EDMs.DashboardAppDataEntities();


            var menus = db.tbl_Menu_Chart.Where(r => r.ChartId == id).Select(r=>r.MenuId);
            return Ok(menus.ToList());
           
        }

        /// <summary>
        /// Reports two functional permissions so the client can show or hide the add-chart and
        /// import-chart actions.
        /// </summary>
        [HttpGet]
        public IHttpActionResult checkPerrmission()
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            var canAccessAddChart = BLL.Security.Permissions.HasFunctionalPermission(BLL.Security.Permissions.BaseAccess.Design,
                                                            User.Identity.Name,routeInfo);
            var canAccessImportChart = BLL.Security.Permissions.HasFunctionalPermission(BLL.Security.Permissions.BaseAccess.ImportChart,
                                                                      User.Identity.Name, routeInfo);

            return Ok(new { canAccessAddChart, canAccessImportChart });

        }

        [HttpGet]
        public HttpResponseMessage exportByDashboard(int id)
        {

            BLL.Security.Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.Menu,
                                                                   id,
                                                                   BLL.Security.Permissions.ActionType.Modify,
                                                                   User.Identity.Name);
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {



                var mcList = db.tbl_Menu_Chart.Where(m => m.MenuId == id)
                            .Select(m => new
                            {
                                chart = m.tbl_Charts,
                                chartInPageId = m.Id
                            }).ToList();
                var authIds = BLL.Security.Permissions.getObjectPemissions(BLL.Security.Permissions.BaseAccess.ExportChart,
                                                                            mcList.Select(m => m.chart.Id).ToList(),
                                                                            User.Identity.Name);
                // Charts without a matching ExportChart entry that has ViewPermission set are
                // dropped from the export.
                mcList = mcList.Where(m => authIds.Any(a => a.Id == m.chart.Id && a.ViewPermission)).ToList();





                var chartList = mcList.Select(m => new ChartExportModel(m.chart ,m.chartInPageId)).ToList();
                
                


                // Distinct so a shared data source is exported once: charts using sources 3, 3 and
                // 5 give [3, 5].
                var datasource = chartList.SelectMany(m => m.Datasources).Select(m => m.id).Distinct().ToList();
                // Only these columns are exported; Id is kept so import can map old data source
                // ids to newly inserted ones.
                var datasources = db.tbl_DataSources.Where(m => datasource.Contains((int)m.Id))
                .Select(m => new {
                    m.Id,
                    m.Name,
                    m.Type,
                    m.Detail,
                    m.AutoReresh,
                    m.FormDetail,
                    m.ModelType,
                    m.Schedule,
                    m.Schema,
                    m.SystemType
                }).ToList();
                var menu = db.tbl_Menus.Find(id);
            

                // The keys name, detail, charts and datasources are the ones processFile and
                // import deserialize; renaming any of them breaks reading exported files.
                var model = JsonConvert.SerializeObject(new { name = menu.Name,detail=menu.Detail, charts = chartList,datasources }) ;

                var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
                var buffer = BLL.Security.Obfuscator.Obfuscate(Encoding.UTF8.GetBytes(model), routeInfo);


                var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(buffer)
                };
                httpResponseMessage.Content.Headers.ContentLength = buffer.Length;
                // The download is named after the menu with the .dat extension that processFile
                // requires.
                httpResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline")
                {
                    // set the file name
                    FileName = menu.Name + ".dat"
                };
                httpResponseMessage.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");

                return httpResponseMessage;




            }
        }




        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult processFile()
        {
            var httpRequest = HttpContext.Current.Request;
            if(Path.GetExtension(httpRequest.Files[0].FileName)?.ToLower()!=".dat")
                throw new BLL.Process.UserErrorException("فرمت فایل انتخابی صحیح نیست");
            var newName = getFileName();
            
            



            using (var st = File.Create(newName))
            {
                // Rewinds the upload stream so the copy starts from byte 0 even if the stream was
                // read before.
                httpRequest.Files[0].InputStream.Seek(0, SeekOrigin.Begin);
                httpRequest.Files[0].InputStream.CopyTo(st);
            }
            var allBytes = File.ReadAllBytes(newName);
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            allBytes = BLL.Security.Obfuscator.DeObfuscate(allBytes, routeInfo);
            string model= System.Text.Encoding.UTF8.GetString(allBytes);
            var export = JsonConvert.DeserializeAnonymousType(model, new { name="", detail="",charts=new List<ChartExportModel>(),datasources=new List<EDMs.tbl_DataSources>()});
            var charts = export.charts.Select(m => new
            {
                m.Name,
                m.Datasources,
                m.Id,
                m.Type,
                m.IsCustom,
                m.customChartName
            }).ToList();
            // The file may carry no datasources entry, in which case the preview sends null.
            var datasource = export.datasources?.Select(m => new { m.Name, m.Id, m.Type }).ToList();
            // Only the bare file name is returned; import rebuilds the full ~/tmp path through
            // getFileName.
            return Ok(new {charts = charts, name = export.name,datasource=datasource,file=Path.GetFileName(newName) });
        }

        /// <summary>
        /// Reads the upload as a plain JSON array of ChartExportModel, with no decoding step and
        /// not the object format that exportByDashboard writes, and returns a chart summary list;
        /// the saved file stays in ~/tmp.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult processFileOld()
        {
            var httpRequest = HttpContext.Current.Request;
            var fileName = getFileName();
            using (var st = File.Create(fileName))
            {
                httpRequest.Files[0].InputStream.Seek(0, SeekOrigin.Begin);
                httpRequest.Files[0].InputStream.CopyTo(st);
            }
            var allBytes = File.ReadAllBytes(fileName);
            var charts = JsonConvert.DeserializeObject<List<ChartExportModel>>(Encoding.UTF8.GetString(allBytes));
            var list = charts.Select(m => new
            {
                
                    name= m.Name,
                    datasources = m.Datasources,
                    id = m.Id,
                    type = m.Type,
                    isCustom = m.IsCustom
            }).ToList();
            return Ok(new { data =list});
        }

        /// <summary>
        /// Without a name it makes "&lt;user&gt;-chart-import-&lt;guid&gt;". It creates ~/tmp on
        /// demand, and Path.GetFileName keeps only the last path segment, so a name such as
        /// "a/b/x.dat" resolves to x.dat inside ~/tmp.
        /// </summary>
        private string getFileName(string name = null)
        {
            if (name == null)
                name = $"{User.Identity.Name}-chart-import-{Guid.NewGuid()}";
            if (!Directory.Exists(System.Web.Hosting.HostingEnvironment.MapPath("~/tmp")))
                Directory.CreateDirectory(System.Web.Hosting.HostingEnvironment.MapPath("~/tmp"));
            return Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("~/tmp"), Path.GetFileName(name));


        }
        /// <summary>
        /// The client's choices after processFile: charts with check flags and rerouted data
        /// sources, permissions applied to every imported chart, the menu categories (dashboards)
        /// and name for the new page, the temp file name, and which data sources to add.
        /// </summary>
        public class ImportModel
        {
            public List<ChartExportModel> charts { get; set; }
            public List<ExtraPermission> extraPermissions { get; set; }
            public List<FormPermission> permissions { get; set; }
            public List<int> dashboards { get; set; }
            public string dashboardName { get; set; }
            public string filename { get; set; }
            public List<DatasourceImportInfo> datasources { get; set; }
        }

        /// <summary>
        /// check true means the file's data source with this Id is inserted as a new data source.
        /// </summary>
        public class DatasourceImportInfo
        {
            public bool check { get; set; }
            public string Name { get; set; }
            public int Id { get; set; }
        }

        /// <summary>
        /// Second step of importing. It requires the temp file and functional Design and
        /// ImportChart permissions, then decodes the file. It inserts the checked data sources and
        /// maps old ids to new ones, rewrites chart data source references, and saves each checked
        /// chart as a new chart. Finally it creates the menu, links it to categories and charts,
        /// rewrites placement ids in the menu detail and deletes the temp file.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public async Task<IHttpActionResult> import(ImportModel model)
        { 
            
            string fileName = getFileName(model.filename);
            // A missing temp file, for example when the upload step was skipped, is reported with
            // a message asking to upload again.
            if (!File.Exists(fileName))
                throw new Exception("فایل نمودارها را دوباره آپلود کنید");

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);

            BLL.Security.Permissions.HasFunctionalPermissionWithException(
                                                                BLL.Security.Permissions.BaseAccess.Design,
                                                                User.Identity.Name,
                                                                routeInfo);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(
                                                                BLL.Security.Permissions.BaseAccess.ImportChart,
                                                                User.Identity.Name,
                                                                routeInfo);

            var allBytes = File.ReadAllBytes(fileName);
            allBytes = BLL.Security.Obfuscator.DeObfuscate(allBytes, routeInfo);
            string exportsStr = System.Text.Encoding.UTF8.GetString(allBytes);
            var exportList = JsonConvert.DeserializeAnonymousType(exportsStr, new { name="",detail="", charts = new List<ChartExportModel>(),datasources=new List<EDMs.tbl_DataSources>() });


            using (var db = new EDMs.DashboardAppDataEntities())
            {

                //-------------- insert datasource start

                    var addDatasources = model.datasources?.Where(m => m.check).ToList();
                    // Only the file's data sources whose Id the client checked are added; when the
                    // file has none, the list is empty and nothing is inserted.
                    var addingDatasources = exportList.datasources?.Where(m => addDatasources.Any(x => x.Id == m.Id)).ToList() ?? new List<EDMs.tbl_DataSources>();

                addingDatasources.ForEach(ds => {
                        // Each added data source gets a fresh 32-character random UniqueId.
                        ds.UniqueId = CommonUtils.RandomString(32, true, true, false);
                    });

                    
                    db.tbl_DataSources.AddRange(addingDatasources);
                    // Old ids are captured before SaveChanges, because the code reads m.Id
                    // afterwards as the newly stored id.
                    var addIds = addingDatasources.Select(m => new DatasourceInfo() { oldId = (int)m.Id }).ToList();
                    
                    //save datasources
                    db.SaveChanges();
                    // Pairs by position: addIds[t] belongs to addingDatasources[t]. The Select
                    // runs only for its side effects, forced by ToList. File sources 7 and 9 saved
                    // as 40 and 41 give {7→40, 9→41}.
                    addingDatasources.Select((m, t) => {
                        addIds[t].id = (int)m.Id;
                        addIds[t].isChanged = true;
                        return 0;
                    }).ToList();
                    //insert datasource end



                    //fix datasource ids start
                    model.charts.ForEach(chart=> {
                        // A reference the client already rerouted (isChanged true) is kept;
                        // otherwise an old id that was inserted is swapped for its new id, so a
                        // reference to 7 becomes 40 and is marked changed.
                        chart.Datasources.ForEach(dsItem => {
                            var ds = addIds.FirstOrDefault(m => m.oldId == dsItem.id);
                            if (!dsItem.isChanged && ds != null) {
                                dsItem.id = ds.id;
                                dsItem.isChanged = true;
                            }
                        });
                    });
                //fix datasource ids end

                //export list = charts that user wants ... we could changed datasource ids that user route them to other datasource ids 
                var chartList = exportList.charts.Join(model.charts, e => e.Id, m => m.Id, (e, m) => new { e = e, m = m })
                                     .Where(d => d.m.check)
                                     .Select(d => {
                                         // The chart definition comes from the file; only the data
                                         // source list and, for custom charts, the Type are taken
                                         // from the client. Charts that are unchecked, or absent
                                         // from either side of the Id join, are not imported.
                                         d.e.Datasources = d.m.Datasources;
                                         if (d.e.IsCustom)
                                             d.e.Type = d.m.Type;
                                         return d.e;
                                     }).ToList();



                //register charts in database
                var ids = new[] { new { id = 0, oldChartInPageId = 0 } }.ToList();
                // Pairs each newly saved chart id with its placement id from the exporting system,
                // used to rewrite the menu detail.
                ids.Clear();
                for (int i = 0; i < chartList.Count; i++)
                {
                    var chart = chartList[i];
                    replace(chart);
                    // The chart's first data source id, or 0 when it lists none.
                    var dsId = chart.Datasources.FirstOrDefault()?.id ?? 0;


                    bool isNew = false;
                    int action = -1;
                    var type = chart.Type;
                    var isCustom = chart.IsCustom;
                    var chartName = chart.Name;
                    var chartDescription = "";
                    var cubeName = chart.CubeName;
                    // The stored JSON strings are parsed into the list shapes saveChartImpl takes;
                    // a JSON null yields a null list.
                    var hierarchies = JsonConvert.DeserializeObject<List<BLL.Process.HierarchyInfo>>(chart.Hierarchies);
                    var measures = JsonConvert.DeserializeObject<List<string>>(chart.Measurs);
                    var kpis = JsonConvert.DeserializeObject<List<string>>(chart.Kpis);
                    var provisions = JsonConvert.DeserializeObject<List<BLL.Process.HierarchyInfo>>(chart.Provisions);
                    var seriesLevels = JsonConvert.DeserializeObject<List<BLL.Process.HierarchyInfo>>(chart.SeriesLevel);
                    // Permission strings have the form "action-id", e.g. action 2 on id 15 gives
                    // "2-15"; the same set is applied to every imported chart.
                    var permissions = model.permissions?.Select(m => m.action + "-" + m.id).ToList();
                    var extraPermissions = model.extraPermissions;
                    var fileTItle = new List<string>();
                    var chartDetail = chart.Detail;
                    var description = chart.Description;
                    var packageId = (int?)null;
                    var compress = "";
                    byte[] file = null;
                    // Charts are saved one at a time and awaited in order, so ids lines up with
                    // chartList; the call returns the stored chart id.
                    int chartId = await OlapChartDesignController.saveChartImpl(dsId, isNew, action, type, isCustom, chartName, chartDescription, cubeName, hierarchies, measures, kpis, provisions, seriesLevels, permissions, extraPermissions, fileTItle, chartDetail, description, packageId, compress, null, routeInfo,User.Identity.Name, null,null);

                    ids.Add(new { id = chartId, oldChartInPageId = chart.ChartInPageId });
                }

                //register menu in database
                EDMs.tbl_Menus menu = new EDMs.tbl_Menus();

                // The menu is saved before any link rows, so menu.Id is available to them.
                menu.Active = true;
                menu.Name = model.dashboardName;
                menu.Type = (int)MenuType.Chart;

                menu.Link = "#";
                menu.Detail = exportList.detail;
                db.tbl_Menus.Add(menu);
                db.SaveChanges();

                
                // Each value in dashboards becomes a link between the new menu and that menu
                // category.
                model.dashboards.ForEach(cat => {
                    var mcat = new EDMs.tbl_Menu_MenuCategory();
                    mcat.MenuId = menu.Id;
                    mcat.MenuCategoryId = cat;
                    db.tbl_Menu_MenuCategory.Add(mcat);
                });


                
                // ToList forces the Add calls and keeps the entities, so their Ids can be read
                // after the SaveChanges that follows.
                var mcs = ids.Select(item => { 
                    var m = new EDMs.tbl_Menu_Chart();
                    m.ChartId = item.id;
                    m.MenuId = menu.Id;
                    db.tbl_Menu_Chart.Add(m);
                    return m;
                }).ToList();
                db.SaveChanges();

                
                var detail = exportList.detail;
                //udpate menu json
                detail = Regex.Replace(detail, "\"chartIdPageId\":(\\d+)", key => {
                    var mc = mcs.FirstOrDefault(c => ids.FirstOrDefault(m => m.id == c.ChartId)?.oldChartInPageId.ToString() == key.Groups[1].Value);
                    return mc == null ? key.Value : $"\"chartIdPageId\":{mc.Id}";
                });

                menu.Detail = detail;
                db.SaveChanges();

                
                // The temp file is deleted only after every step succeeded; when any step throws,
                // it remains in ~/tmp.
                File.Delete(fileName);
                return Ok(new { data = chartList });
            }


         
        }

        /// <summary>
        /// Ids use the "ChartId-n" / "PackageId-n" string form.
        /// </summary>
        public class ChartsModel
        {
            public List<string> Ids { get; set; }
        }

        /// <summary>
        /// Deletes one chart after a Delete permission check, then removes the role permission
        /// grants recorded for that chart object.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult Delete(int Id)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasPermissionForActionWithException(
                                                                BLL.Security.Permissions.BaseAccess.Design,
                                                                 Id,
                                                                 BLL.Security.Permissions.ActionType.Delete,
                                                                 User.Identity.Name,
                                                                 routeInfo
                                                                );
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                EDMs.tbl_Charts chart = db.tbl_Charts.Find(Id);
                db.tbl_Charts.Remove(chart);
                try
                {
                    db.SaveChanges();
                }
                catch (System.Data.Entity.Validation.DbEntityValidationException e)
                {
                    string errorString = "";

                    // Collects the validation details and then rethrows the original exception
                    // unchanged.
                    foreach (var eve in e.EntityValidationErrors)
                    {
                        errorString += $"Entity of type \"{eve.Entry.Entity.GetType().Name}\" in state \"{eve.Entry.State}\" has the following validation errors:";
                        foreach (var ve in eve.ValidationErrors)
                        {
                            errorString += $"- Property: \"{ve.PropertyName}\", Error: \"{ve.ErrorMessage}\"";
                        }
                    }
                    throw;
                }


                // Grants are removed only after the chart delete has saved successfully.
                var grants = db.security_PermissionsInRoles.Where(r => r.ObjectId == Id && r.ObjectType == (int)BLL.Security.Permissions.ObjectTable.Chart).ToList();

                if (grants != null)
                {
                    foreach (var grant in grants)
                    {
                        db.security_PermissionsInRoles.Remove(grant);
                    }

                    db.SaveChanges();
                }

                return Ok(new { success = true });
            }
        }



        /// <summary>
        /// Bulk delete of charts and packages. Each chart is checked for Delete permission just
        /// before Chart.Delete, and packages go through DeletePackages. It returns an HTML summary
        /// and the deleted item ids, and writes one log entry.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public async Task<IHttpActionResult> DeleteCharts(ChartsModel model)
        {

            BLL.Log.LogManager.RouteInfo routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            var mess = new List<string>();
            var alMessage = "";
            var msg = "";
            List<string> deletedIds = new List<string>();
            List<string> charts = new List<string>();
            List<int> chartIds = new List<int>();
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                if (model.Ids != null)
                {
                    // Keeps ids matching "ChartId-\d+" and parses what remains after removing the
                    // prefix: "ChartId-12" gives 12.
                    chartIds = model.Ids.Where(m => Regex.IsMatch(m, "ChartId-\\d+")).Select(m=> int.Parse(m.Replace("ChartId-",""))).ToList();
                    // Chart names are read before any deletion, for the log entry.
                    charts = db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).Select(m => m.Name).ToList();

                    foreach (var chartId in chartIds)
                    {
                        BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                                         chartId,
                                                                         BLL.Security.Permissions.ActionType.Delete, User.Identity.Name, routeInfo);
                        BLL.Process.Chart.Delete(chartId,User.Identity.Name, true,routeInfo);

                        // Rebuilt on each pass from the chart rows the query still finds for the
                        // requested ids, with each name HTML-encoded inside a list item.
                        alMessage = String.Join("", db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).Select(m => m.Name).ToList().Select(n => "<li>نمودار <b>" + HttpUtility.HtmlEncode(n) + "</b></li>").ToList());
                        deletedIds.Add($"ChartId-{chartId}");
                    }


              

                    var packageIds = model.Ids.Where(m => Regex.IsMatch(m, "PackageId-\\d+")).Select(m => int.Parse(m.Replace("PackageId-", ""))).ToList();  
                    BLL.Process.Packages.DeletePackages(packageIds, User.Identity.Name, db, true, routeInfo);
                    // Package names are HTML-encoded the same way before going into the HTML
                    // message.
                    msg = String.Join("", db.tbl_Packages.Where(m => packageIds.Contains(m.Id)).Select(m => m.Name).ToList().Select(n => "<li>پوشه <b>" + HttpUtility.HtmlEncode(n) + "</b></li>").ToList());
                    deletedIds.AddRange(model.Ids.Where(m => Regex.IsMatch(m, "PackageId-\\d+")));

                }


                    db.SaveChanges(); 
                // The error section is added only when mess has entries.
                string message = $"موارد زیر با موفقیت حذف شدند <ul>{alMessage}{msg}</ul>" + (mess.Count == 0 ? "" : $"اشکالات زیر در حین حذف بوجود آمد<ul><li>{String.Join("</li><li>", mess)}</li></ul>");

                await LogManager.Instance.Log(this, "Charts", "Delete", "Ok", String.Join(", ",charts),Newtonsoft.Json.JsonConvert.SerializeObject(new { charts,model}));
                return Ok(new { success = true, message = message, ids = deletedIds });
            }



        }


        /// <summary>
        /// A null packageId means the top level.
        /// </summary>
        public class MoveModel
        {
            public List<string> Ids { get; set; }
            public int? packageId { get; set; }
        }


        /// <summary>
        /// Moves charts and packages into another package. It checks edit permission on each
        /// package and Modify on all charts. CanMove may refuse the target (null is passed as -1).
        /// Charts get their Sign recomputed from the changed row; packages only get a new Parent.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult MoveToPackage(MoveModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                if (model.Ids != null)
                {
                    List<int> chartIds = model.Ids.Where(m => Regex.IsMatch(m, "ChartId-\\d+")).Select(m => int.Parse(m.Replace("ChartId-", ""))).ToList();
                    List<int> packageIds = model.Ids.Where(m => Regex.IsMatch(m, "PackageId-\\d+")).Select(m => int.Parse(m.Replace("PackageId-", ""))).ToList();
                    packageIds.ForEach(m => BLL.Process.Packages.hasEditPermission(m, 1, User.Identity.Name));
                        BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                          chartIds,
                                                          BLL.Security.Permissions.ActionType.Modify, User.Identity.Name, routeInfo);



                    // A refused move returns success false with a message instead of an error
                    // status.
                    if (!BLL.Process.Packages.CanMove(packageIds, model.packageId ?? -1))
                        return Ok(new { success = false, message = "امکان انتقال وجود ندارد" });

                    db.tbl_Charts.Where(m => chartIds.Contains(m.Id)).ToList().ForEach(m=> {
                        m.PackageId = model.packageId;
                        m.Sign = BLL.Security.Integrity.Instance.CalcSign(m);
                    });

                    db.tbl_Packages.Where(m => packageIds.Contains(m.Id)).ToList().ForEach(m => m.Parent = model.packageId);

                    db.SaveChanges();
                    
                }

                return Ok(new { success = true,ids=model.Ids });
            }
        }




        /// <summary>
        /// Clones the listed charts and packages. Each chart clone is signed, and the new items
        /// come back in the same row shape GetList uses so the client can insert them directly.
        /// success is false only when Ids is null.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult CloneCharts(List<string> Ids)
        {


            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                                 User.Identity.Name, routeInfo);

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                var addedCharts = new List<EDMs.tbl_Charts>();
                if (Ids != null)
                {
                    var chartIds = Ids.Where(m => Regex.IsMatch(m, "ChartId-\\d+")).Select(m => int.Parse(m.Replace("ChartId-", ""))).ToList();
                    foreach (var chartId in chartIds)
                    {
                        BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                                           chartIds,
                                                                           BLL.Security.Permissions.ActionType.Modify, User.Identity.Name, routeInfo);

                        // Clones the chart and then recomputes the clone's sign by id.
                        var chart = BLL.Process.Chart.Clone(chartId,true);
                        BLL.Process.Chart.setSign(chart.Id);
                        addedCharts.Add(chart);
                        db.SaveChanges();
                    }

                    var packageIds = Ids.Where(m => Regex.IsMatch(m, "PackageId-\\d+")).Select(m => int.Parse(m.Replace("PackageId-", ""))).ToList();
                    // Typed empty pages list for cloned package rows, matching the pages shape of
                    // chart rows.
                    var pages = new[] { new { pageId = 0, pageName = "" } }.ToList();
                    pages.Clear();
                    // Each package is cloned under its own parent, with the chart scope and
                    // makeCopy set.
                    var addedPackages = packageIds.Select(m => {
                        var package = db.tbl_Packages.Find(m);
                        return BLL.Process.Packages.ClonePackage(package.Id, package.Parent,(int)ScopeList.CHART,User.Identity.Name, makeCopy: true);
                    }).Select(m=> new { pages=pages,id=m.Id,type=1,name=m.Name,chartType="",isCustom="",user="",time="" }).ToList();
                    db.SaveChanges();

                    return Ok(new { success = true,
                        data = 
                          addedCharts.Select(m => new
                         
                          
                        {
                            pages = m.tbl_Menu_Chart.Where(n=> n.tbl_Menus != null).Select(n => new { pageId = n.tbl_Menus.Id, pageName = n.tbl_Menus.Name }).ToList(),
                            id = m.Id,
                            type = 2,
                            name = m.Name,
                            chartType = m.Type + "",
                            isCustom = m.IsCustom ,
                            user = m.UserId == null ? "" : db.security_Users.FirstOrDefault(x=>x.Id==m.UserId)?.Username,
                            time = CommonUtils.getTimeDiff(m.LastModifiedTime,null, 0),
                            sign = true
                        }).ToList(),
                        addedPackages });
                }

                return Ok(new { success = false });

            }
        }




       
        /// <summary>
        /// Clones one chart onto a page. The clone is owned by the caller and stamped with the
        /// current time. Its menu links are replaced by a single link to PageId, and it is signed
        /// after all changes are saved. It returns the new chart id and its placement id.
        /// </summary>
        [WebApiConfig.ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult CloneChart(CloneModel model)
        {
            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                                 User.Identity.Name, routeInfo);
            BLL.Security.Permissions.HasPermissionForActionWithException(BLL.Security.Permissions.BaseAccess.Design,
                                                                            model.Id,
                                                                            BLL.Security.Permissions.ActionType.Modify, User.Identity.Name, routeInfo);

            using (EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities())
            {
                var clonedChart = BLL.Process.Chart.Clone(model.Id, true);
                db.SaveChanges();


                var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                // The clone is loaded through this context so the owner and time changes are
                // tracked and saved here.
                var c = db.tbl_Charts.Find(clonedChart.Id);
                c.OwnerUser = user.Id;
                c.UserId = user.Id;
                c.LastModifiedTime = DateTime.Now;


                //remove parent menu
                var mcs = db.tbl_Menu_Chart.Where(m => m.ChartId == clonedChart.Id).ToList();
                db.tbl_Menu_Chart.RemoveRange(mcs);

                //add parent menu
                EDMs.tbl_Menu_Chart menuChart = new EDMs.tbl_Menu_Chart();
                menuChart.ChartId = clonedChart.Id;
                menuChart.MenuId = model.PageId;
                db.tbl_Menu_Chart.Add(menuChart);
                db.SaveChanges();

                // Signing runs after the final save, so the sign is computed from the finished
                // row.
                BLL.Process.Chart.setSign(clonedChart.Id);
                

                return Ok(new { success = true, chartId= clonedChart.Id, chartInPageId = db.tbl_Menu_Chart.FirstOrDefault(m => m.ChartId == clonedChart.Id && m.MenuId == model.PageId)?.Id });

            }
            
        }


        /// <summary>
        /// Id is the chart to clone; PageId is the menu the clone is placed on.
        /// </summary>
        public class CloneModel
        {
            public int Id { get; set; }
            public int PageId { get; set; }
        }

    }
}
