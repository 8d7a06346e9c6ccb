using System.Linq;
using EDMs;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// Notifications of a given kind (tbl_Notifications.Type) about an item, whose id is kept in
    /// the notification's Data (JSON, its "id").
    /// </summary>
    public static class NotificationManager
    {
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
    }
}
