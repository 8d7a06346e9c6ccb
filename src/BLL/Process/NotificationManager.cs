using System;
using System.Collections.Generic;
using System.Linq;
using EDMs;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// Notifications (tbl_Notifications) of a given kind (Type) about an item; for a workflow
    /// comment the item's id is kept in the notification's Data (JSON, its "id").
    /// </summary>
    public static class NotificationManager
    {
        /// <summary>
        /// An alert of a chart that fired.
        /// </summary>
        public const int TYPE_CHART_ALERT = 2;

        /// <summary>
        /// A comment on a workflow instance.
        /// </summary>
        public const int TYPE_WORKFLOW_COMMENT = 10;

        /// <summary>
        /// Marks read the user's notifications of the kind about the item.
        /// </summary>
        public static void SetReadAllNotification(DashboardAppDataEntities db, int type, long objectId, int userId)
        {
            var unread = db.tbl_Notifications.Where(m => m.UserId == userId && m.Type == type && !m.Readed).ToList();
            foreach (var n in unread)
            {
                var data = string.IsNullOrEmpty(n.Data) ? null : JToken.Parse(n.Data) as JObject;
                if (data?["id"]?.Type == JTokenType.Integer && (long)data["id"] == objectId)
                    n.Readed = true;
            }
            db.SaveChanges();
        }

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
