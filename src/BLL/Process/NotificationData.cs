using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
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
        /// The rules registered on an item (enable when there is one): on a dashboard page for
        /// a page's model (MenusController.Model, built in its constructor), else on a chart.
        /// </summary>
        public static NotificationData getFromDb(int id, DashboardAppDataEntities db, [CallerMemberName] string caller = null)
        {
            var type = (int)(caller == ".ctor" ? NotificationMnagaer.NotificationEventManager.NotifyIdsEnum.Menu : NotificationMnagaer.NotificationEventManager.NotifyIdsEnum.Chart);
            var items = db.tbl_NotificationEvents.Where(m => m.ObjectType == type && m.ObjectId == id).ToList()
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
