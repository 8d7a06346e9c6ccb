using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Notifications (tbl_Notifications) of a given kind (Type) about an item.
    /// </summary>
    public static class NotificationManager
    {
        /// <summary>
        /// An alert of a chart that fired.
        /// </summary>
        public const int TYPE_CHART_ALERT = 2;

        /// <summary>
        /// Tells the users (each once) that an alert of the chart (on the dashboard page menuId,
        /// 0 for none) fired: the alert's title and what it found (content, JSON).
        /// </summary>
        public static void notifyChartAlert(List<int> userIds, string title, int chartId, int menuId, string content)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_Notifications.AddRange(userIds.Distinct().Select(u => new tbl_Notifications
                {
                    UserId = u,
                    Type = TYPE_CHART_ALERT,
                    ChartId = chartId,
                    MenuId = menuId,
                    AlertTitle = title,
                    Content = content,
                    DateTime = DateTime.Now
                }));
                db.SaveChanges();
            }
        }
    }
}
