using System;
using System.Linq;
using BLL.Log;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Charts (tbl_Charts) as dashboard pages hold them: each place of a chart on a page is a
    /// tbl_Menu_Chart row, named in the page's layout as "ID" and the row's id.
    /// </summary>
    public static partial class Chart
    {
        /// <summary>
        /// Puts a chart on a dashboard page; subscribers of the page are told. Returns the new
        /// place with its chart.
        /// </summary>
        public static tbl_Menu_Chart addChartToPage(int chartId, int pageId, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.FirstOrDefault(m => m.Id == chartId && !m.Trash);
                if (chart == null)
                    throw new SolmerioException("خطا!", "نمودار مورد نظر در سیستم وجود ندارد");
                var page = db.tbl_Menus.FirstOrDefault(m => m.Id == pageId && m.Type == 4);
                if (page == null)
                    throw new SolmerioException("خطا!", "داشبورد مورد نظر در سیستم وجود ندارد");
                var item = new tbl_Menu_Chart { ChartId = chartId, MenuId = pageId, tbl_Charts = chart };
                db.tbl_Menu_Chart.Add(item);
                page.UpdateDate = DateTime.Now;
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "Menu", "AddChart", "Ok", page.Name + " / " + chart.Name, new { pageId, chartId, chartInPageId = item.Id });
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
                var item = db.tbl_Menu_Chart.FirstOrDefault(m => m.Id == chartInPageId && m.MenuId == pageId);
                if (item == null)
                    return 0;
                var chartId = item.ChartId;
                db.tbl_Menu_Chart.Remove(item);
                var page = db.tbl_Menus.Find(pageId);
                if (!string.IsNullOrEmpty(page?.Detail))
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var info = js.Deserialize<Menu.PageInfo>(page.Detail);
                    var name = "ID" + chartInPageId;
                    info.chartsOrder = info.chartsOrder?.Select(row => row.Where(c => c != name).ToArray()).Where(row => row.Length > 0).ToArray();
                    info.layout?.ForEach(l => l.chartsPosition = l.chartsPosition?.Where(p => p.chartIdPageId != chartInPageId).ToList());
                    page.Detail = js.Serialize(info);
                    page.Sign = Integrity.Instance.CalcSign(page);
                }
                db.SaveChanges();
                return chartId;
            }
        }

        /// <summary>
        /// A new chart with the same contents, data sources and rights as the given one; as a
        /// copy its name says so.
        /// </summary>
        public static tbl_Charts Clone(int chartId, bool asCopy = true)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var chart = db.tbl_Charts.Find(chartId);
                if (chart == null)
                    throw new SolmerioException("خطا!", "نمودار مورد نظر در سیستم وجود ندارد");
                var copy = new tbl_Charts
                {
                    Name = asCopy ? chart.Name + " (کپی)" : chart.Name,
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
                    PackageId = chart.PackageId,
                    UserId = chart.UserId,
                    OwnerUser = chart.OwnerUser,
                    Version = 1,
                    LastModifiedTime = DateTime.Now,
                    ExportApi = chart.ExportApi
                };
                foreach (var ds in chart.tbl_DataSources)
                    copy.tbl_DataSources.Add(ds);
                db.tbl_Charts.Add(copy);
                db.SaveChanges();
                var type = (int)Dashboard.ObjectType.DashboardObject;
                db.security_PermissionsInRoles.AddRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == type && m.ObjectId == chartId).ToList()
                    .Select(m => new security_PermissionsInRoles { RoleId = m.RoleId, ObjectType = type, ObjectId = copy.Id, Action = m.Action }));
                db.SaveChanges();
                return copy;
            }
        }
    }
}
