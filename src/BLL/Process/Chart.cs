/*
 * Keeps dashboard charts in the database: it adds, changes, copies and deletes tbl_Charts rows,
 * places charts on pages and takes them off, and lists the charts a user may edit. Every method
 * opens its own DashboardAppDataEntities context and saves before it returns, so no state is
 * shared between calls. Insert, Update, Clone and setSign work out the row's Sign with Integrity
 * after the other fields are set. From turns a row into the Chart view that callers get back.
 * Delete removes a chart's placements, source links, rights, messages and cache rows itself before
 * removing the chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Dashboard;
using BLL.Log;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// A chart (tbl_Charts) as its editor shows it, and the keeping of charts: adding,
    /// changing, copying, deleting and listing them with the user's rights. A chart's rights are
    /// rows of ObjectType.DashboardObject. Each place of a chart on a page is a tbl_Menu_Chart row,
    /// named in the page's layout as "ID" and the row's id.
    /// </summary>
    public partial class Chart
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Uniquename { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public bool IsCustom { get; set; }
        public string Detail { get; set; }
        public string Hierarchies { get; set; }
        public string SeriesLevel { get; set; }
        public string Provisions { get; set; }
        public string Kpis { get; set; }
        public string Measurs { get; set; }
        public string CubeName { get; set; }
        /// <summary>
        /// Filled by From from the first linked source, or from the DatasourceId column when no
        /// source is linked.
        /// </summary>
        public int? DatasourceId { get; set; }
        public int? PackageId { get; set; }
        /// <summary>
        /// Starts at 1 on Insert and Clone, and each Update adds 1.
        /// </summary>
        public int Version { get; set; }
        public bool ExportApi { get; set; }
        /// <summary>
        /// The key of the chart's public export (tbl_Charts.PublicId).
        /// </summary>
        public Guid? ApiKey { get; set; }

        /// <summary>
        /// A chart and the user's rights on it.
        /// </summary>
        public class ChartPermission
        {
            /// <summary>
            /// Rows from GetChartWithEditPermission have their placements and those placements'
            /// pages loaded through Include, because the context is disposed before the caller sees
            /// them.
            /// </summary>
            public tbl_Charts chart { get; set; }
            public Permissions.ObjectPemission permissions { get; set; }
        }

        /// <summary>
        /// A linked tbl_DataSources row takes priority over the DatasourceId column. A PublicId
        /// that does not parse as a GUID, such as an empty one, gives a null ApiKey.
        /// </summary>
        private static Chart From(tbl_Charts m)
        {
            return new Chart
            {
                Id = m.Id,
                Name = m.Name,
                Uniquename = m.Uniquename,
                Description = m.Description,
                Type = m.Type,
                IsCustom = m.IsCustom,
                Detail = m.Detail,
                Hierarchies = m.Hierarchies,
                SeriesLevel = m.SeriesLevel,
                Provisions = m.Provisions,
                Kpis = m.Kpis,
                Measurs = m.Measurs,
                CubeName = m.CubeName,
                DatasourceId = (int?)m.tbl_DataSources.FirstOrDefault()?.Id ?? m.DatasourceId,
                PackageId = m.PackageId,
                Version = m.Version,
                ExportApi = m.ExportApi,
                ApiKey = Guid.TryParse(m.PublicId, out var key) ? key : (Guid?)null
            };
        }

        /// <summary>
        /// The chart (throws when there is none); null for an id below 1 (a chart not yet saved).
        /// </summary>
        public static Chart GetChart(int id)
        {
            // Ids of 0 or less never reach the database. The caller gets null here, and an
            // exception only for a positive id with no row.
            if (id <= 0)
                return null;
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.Find(id);
                if (chart == null)
                    throw new UserErrorException("نمودار مورد نظر در سیستم وجود ندارد");
                return From(chart);
            }
        }

        /// <summary>
        /// Adds a chart on a source; its public export key is made with it.
        /// </summary>
        public static Chart Insert(int type, bool isCustom, string name, string measures, string seriesLevel, string kpis, string hierarchies,
            string where, string cubeName, string detail, int dataSourceId, string description, int? userId, string uniquename, int? packageId, bool exportApi)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // An empty uniquename gets a fresh GUID. The creator is stored as both UserId and
                // OwnerUser, and Version starts at 1.
                var chart = new tbl_Charts
                {
                    Type = type,
                    IsCustom = isCustom,
                    Name = name,
                    Measurs = measures,
                    SeriesLevel = seriesLevel,
                    Kpis = kpis,
                    Hierarchies = hierarchies,
                    Provisions = where,
                    CubeName = cubeName,
                    Detail = detail,
                    Description = description,
                    UserId = userId,
                    OwnerUser = userId,
                    Uniquename = string.IsNullOrEmpty(uniquename) ? Guid.NewGuid().ToString() : uniquename,
                    PackageId = packageId,
                    ExportApi = exportApi,
                    PublicId = Guid.NewGuid().ToString(),
                    Version = 1,
                    LastModifiedTime = DateTime.Now
                };
                // The table key is a long, so the int id is cast. An id with no row leaves the
                // chart without a source link, and DatasourceId stays unset.
                var ds = db.tbl_DataSources.Find((long)dataSourceId);
                if (ds != null)
                {
                    chart.tbl_DataSources.Add(ds);
                    chart.DatasourceId = dataSourceId;
                }
                // The sign is computed last, once every field and the source link are set.
                chart.Sign = Integrity.Instance.CalcSign(chart);
                db.tbl_Charts.Add(chart);
                db.SaveChanges();
                // From runs after SaveChanges, so the returned Id is the one the save assigned.
                return From(chart);
            }
        }

        /// <summary>
        /// Changes a chart (its version goes up); a source given replaces the chart's source.
        /// </summary>
        public static Chart Update(int id, string name, string description, int type, bool isCustom, string measurs, string seriesLevel, string kpis,
            string hierarchies, string provisions, string cubeName, string detail, int? userId, int? dataSourceId, bool ExportApi = false)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.Find(id);
                if (chart == null)
                    throw new UserErrorException("نمودار مورد نظر در سیستم وجود ندارد");
                // Every field is overwritten, so callers must pass the current values of the
                // fields they leave alone. UserId becomes the editor, while OwnerUser keeps the
                // creator. Leaving out ExportApi stores false.
                chart.Name = name;
                chart.Description = description;
                chart.Type = type;
                chart.IsCustom = isCustom;
                chart.Measurs = measurs;
                chart.SeriesLevel = seriesLevel;
                chart.Kpis = kpis;
                chart.Hierarchies = hierarchies;
                chart.Provisions = provisions;
                chart.CubeName = cubeName;
                chart.Detail = detail;
                chart.UserId = userId;
                chart.ExportApi = ExportApi;
                // A chart with no key gets one on its first update; an existing key is kept.
                if (string.IsNullOrEmpty(chart.PublicId))
                    chart.PublicId = Guid.NewGuid().ToString();
                // The source changes only when a different id is given and found. For example,
                // with source 5 linked: passing 5 or null changes nothing, passing an existing 7
                // replaces the link with 7, and passing a missing 7 leaves 5.
                if (dataSourceId.HasValue && chart.tbl_DataSources.FirstOrDefault()?.Id != dataSourceId)
                {
                    var ds = db.tbl_DataSources.Find((long)dataSourceId.Value);
                    if (ds != null)
                    {
                        chart.tbl_DataSources.Clear();
                        chart.tbl_DataSources.Add(ds);
                        chart.DatasourceId = dataSourceId;
                    }
                }
                // Version goes up on every call, even when no value differs.
                chart.Version++;
                chart.LastModifiedTime = DateTime.Now;
                chart.Sign = Integrity.Instance.CalcSign(chart);
                db.SaveChanges();
                return From(chart);
            }
        }

        /// <summary>
        /// Puts a chart on a dashboard page; subscribers of the page are told. Returns the new
        /// place with its chart.
        /// </summary>
        public static tbl_Menu_Chart addChartToPage(int chartId, int pageId, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Trashed charts cannot be placed, and only tbl_Menus rows with Type 4 are
                // accepted as the page.
                var chart = db.tbl_Charts.FirstOrDefault(m => m.Id == chartId && !m.Trash);
                if (chart == null)
                    throw new SolmerioException("خطا!", "نمودار مورد نظر در سیستم وجود ندارد");
                var page = db.tbl_Menus.FirstOrDefault(m => m.Id == pageId && m.Type == 4);
                if (page == null)
                    throw new SolmerioException("خطا!", "داشبورد مورد نظر در سیستم وجود ندارد");
                // No check for an existing placement of this chart on the page is made here, so
                // each call adds a new row.
                var item = new tbl_Menu_Chart { ChartId = chartId, MenuId = pageId, tbl_Charts = chart };
                db.tbl_Menu_Chart.Add(item);
                page.UpdateDate = DateTime.Now;
                // The save comes before logging and notifying so that item.Id holds the new row's
                // id.
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "Menu", "AddChart", "Ok", page.Name + " / " + chart.Name, new { pageId, chartId, chartInPageId = item.Id });
                // Two events go to the page's subscribers: a LinkedChart event marked as an add,
                // then a Dashboard event.
                NotificationEventManager.Instance.notifyEvent(pageId, NotificationEventManager.EventType.LinkedChart,
                    new NotificationEventManager.GetDashboardMessage(pageId, chartId) { IsAdd = true }, routeInfo);
                NotificationEventManager.Instance.notifyEvent(pageId, NotificationEventManager.EventType.Dashboard,
                    new NotificationEventManager.GetDashboardMessage(pageId, chartId), routeInfo);
                return item;
            }
        }

        /// <summary>
        /// Takes a chart's place off a dashboard page, and out of the page's layout. Returns the
        /// chart's id, or 0 when the page has no such place.
        /// </summary>
        public static int removeChartToPage(int chartInPageId, int pageId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Both ids must match, so a placement cannot be removed through a different page.
                // A mismatch returns 0 and changes nothing.
                var item = db.tbl_Menu_Chart.FirstOrDefault(m => m.Id == chartInPageId && m.MenuId == pageId);
                if (item == null)
                    return 0;
                // The chart id is read before the row is removed, so it can be returned.
                var chartId = item.ChartId;
                db.tbl_Menu_Chart.Remove(item);
                var page = db.tbl_Menus.Find(pageId);
                // The layout is cleaned only when the page has a Detail; otherwise only the
                // placement row goes.
                if (!string.IsNullOrEmpty(page?.Detail))
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var info = js.Deserialize<Menu.PageInfo>(page.Detail);
                    // For example, chartInPageId 12 gives "ID12". The order
                    // [["ID3","ID12"],["ID12"]] becomes [["ID3"]], because rows left empty are
                    // dropped.
                    var name = "ID" + chartInPageId;
                    info.chartsOrder = info.chartsOrder?.Select(row => row.Where(c => c != name).ToArray()).Where(row => row.Length > 0).ToArray();
                    // Positions pointing at this placement are dropped from every layout entry.
                    info.layout?.ForEach(l => l.chartsPosition = l.chartsPosition?.Where(p => p.chartIdPageId != chartInPageId).ToList());
                    page.Detail = js.Serialize(info);
                    // The page's sign is redone because its Detail was rewritten.
                    page.Sign = Integrity.Instance.CalcSign(page);
                }
                db.SaveChanges();
                return chartId;
            }
        }

        /// <summary>
        /// A new chart with the same contents, source and rights as the given one (on no page);
        /// as a copy its name says so. It gets its own public export key, and is put in the given
        /// package (none: the one of the chart).
        /// </summary>
        public static tbl_Charts Clone(int chartId, bool asCopy = false, int? packageId = null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Find applies no Trash filter, so trashed charts can be cloned too.
                var chart = db.tbl_Charts.Find(chartId);
                if (chart == null)
                    throw new UserErrorException("نمودار مورد نظر در سیستم وجود ندارد");
                // The copy gets its own Uniquename and PublicId, and its Version restarts at 1.
                // Page placements are not copied.
                var copy = new tbl_Charts
                {
                    Name = asCopy ? chart.Name + " - copy" : chart.Name,
                    Uniquename = Guid.NewGuid().ToString(),
                    Description = chart.Description,
                    Type = chart.Type,
                    IsCustom = chart.IsCustom,
                    Detail = chart.Detail,
                    Hierarchies = chart.Hierarchies,
                    SeriesLevel = chart.SeriesLevel,
                    Provisions = chart.Provisions,
                    Kpis = chart.Kpis,
                    Measurs = chart.Measurs,
                    CubeName = chart.CubeName,
                    DatasourceId = chart.DatasourceId,
                    PackageId = packageId ?? chart.PackageId,
                    UserId = chart.UserId,
                    OwnerUser = chart.OwnerUser,
                    PublicId = Guid.NewGuid().ToString(),
                    Version = 1,
                    LastModifiedTime = DateTime.Now,
                    ExportApi = chart.ExportApi
                };
                foreach (var ds in chart.tbl_DataSources)
                    copy.tbl_DataSources.Add(ds);
                copy.Sign = Integrity.Instance.CalcSign(copy);
                db.tbl_Charts.Add(copy);
                // This first save gives copy.Id, which the copied rights rows need, so two saves
                // are required.
                db.SaveChanges();
                var type = (int)ObjectType.DashboardObject;
                // ToList reads the original rights before new rows are added. Each right is
                // repeated with the copy's id as ObjectId.
                db.security_PermissionsInRoles.AddRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == type && m.ObjectId == chartId).ToList()
                    .Select(m => new security_PermissionsInRoles { RoleId = m.RoleId, ObjectType = type, ObjectId = copy.Id, Action = m.Action }));
                db.SaveChanges();
                return copy;
            }
        }

        /// <summary>
        /// Stores the chart's sign again (after a change made outside Insert/Update).
        /// </summary>
        public static void setSign(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // An unknown id is ignored without an error.
                var chart = db.tbl_Charts.Find(id);
                if (chart == null)
                    return;
                chart.Sign = Integrity.Instance.CalcSign(chart);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Same as the overload with route info, logging with a null route.
        /// </summary>
        public static void Delete(int id, string username, bool saveVersion)
        {
            Delete(id, username, saveVersion, null);
        }

        /// <summary>
        /// Removes a chart with its places on pages, its names, cached results and rights; with
        /// saveVersion, its last state is kept in tbl_Versions.
        /// </summary>
        public static void Delete(int id, string username, bool saveVersion, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // A missing chart returns quietly and writes no log entry.
                var chart = db.tbl_Charts.Find(id);
                if (chart == null)
                    return;
                // The snapshot holds name, type, custom flag, detail, hierarchies, series level,
                // provisions, cube name and package. An unknown username is stored as user 0.
                if (saveVersion)
                    db.tbl_Versions.Add(new tbl_Versions
                    {
                        Type = (int)VersionObjectType.Chart,
                        ObjectId = id,
                        Action = (int)VersionActionType.Delete,
                        user = Users.getUserByUsername(username)?.Id ?? 0,
                        date = DateTime.Now,
                        Content = JsonConvert.SerializeObject(new { chart.Name, chart.Type, chart.IsCustom, chart.Detail, chart.Hierarchies, chart.SeriesLevel, chart.Provisions, chart.CubeName, chart.PackageId })
                    });
                // Placements, source links, rights, messages and cache rows are removed along with
                // the chart, all in one SaveChanges.
                db.tbl_Menu_Chart.RemoveRange(chart.tbl_Menu_Chart.ToList());
                chart.tbl_DataSources.Clear();
                var type = (int)ObjectType.DashboardObject;
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == type && m.ObjectId == id));
                var messageType = (int)Messages.ObjectType.Chart;
                db.tbl_Messages.RemoveRange(db.tbl_Messages.Where(m => m.ObjectType == messageType && m.ObjectId == id));
                db.tbl_Cache.RemoveRange(db.tbl_Cache.Where(m => m.ChartId == id));
                db.tbl_Charts.Remove(chart);
                db.SaveChanges();
                // chart.Name is still readable here, because the removed entity object keeps its
                // values.
                LogManager.Instance.Log(routeInfo, "Charts", "Delete", "Ok", chart.Name, username);
            }
        }

        /// <summary>
        /// The charts of a folder (all folders when q is given: those whose name holds q) that
        /// the user (or, with parentRole, that role) may edit, with the rights on each.
        /// </summary>
        public static List<ChartPermission> GetChartWithEditPermission(int? packageId, string username, string q, int parentRole)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Trashed charts are left out, and placements are loaded with their pages for the
                // caller.
                var query = db.tbl_Charts.Include("tbl_Menu_Chart.tbl_Menus").Where(m => !m.Trash);
                // With q, the folder is ignored and names holding q match from any folder; without
                // q, only the given folder's charts are listed.
                query = string.IsNullOrEmpty(q) ? query.Where(m => m.PackageId == packageId) : query.Where(m => m.Name.Contains(q));
                var charts = query.ToList();
                // A positive parentRole replaces the user's own roles. An unknown username gives
                // an empty role list.
                var roles = parentRole > 0 ? new List<int> { parentRole } : Users.getUserByUsername(username)?.security_Roles.Select(m => m.Id).ToList() ?? new List<int>();
                var rights = Permissions.getObjectPemissions((int)ObjectType.DashboardObject, charts.Select(m => m.Id).ToList(), roles, 0);
                // Only charts with a rights entry that grants edit are kept. For example, with
                // charts 1, 2 and 3 where only chart 2 has EditPermission, one ChartPermission for
                // chart 2 is returned.
                return charts.Join(rights.Where(m => m.EditPermission), c => c.Id, r => r.Id, (c, r) => new ChartPermission { chart = c, permissions = r }).ToList();
            }
        }
    }
}
