using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The notification rules of an item as its editor shows and posts them.
    /// </summary>
    public class NotificationData
    {
        public bool enable { get; set; }
        public List<NotificationItem> items { get; set; } = new List<NotificationItem>();

        /// <summary>
        /// The rules registered on a chart (enable when there is one).
        /// </summary>
        public static NotificationData getFromDb(int chartId, DashboardAppDataEntities db)
        {
            var type = (int)NotificationMnagaer.NotificationEventManager.NotifyIdsEnum.Chart;
            var items = db.tbl_NotificationEvents.Where(m => m.ObjectType == type && m.ObjectId == chartId).ToList()
                .Select(m => new NotificationItem
                {
                    color = m.color,
                    types = m.tbl_NotificationEvents_AlertTypes.Select(a => a.AlertType).ToList(),
                    events = m.tbl_NotificationEvents_EventsTypes.Select(e => e.EventType).ToList(),
                    users = m.security_Users.Select(u => u.Id).ToList(),
                    roles = m.security_Roles.Select(r => r.Id).ToList()
                }).ToList();
            return new NotificationData { enable = items.Count > 0, items = items };
        }
    }
}
