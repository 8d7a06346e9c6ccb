using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// The notification rules of an item as its editor shows and posts them.
    /// </summary>
    public class NotificationData
    {
        public bool enable { get; set; }
        public List<NotificationItem> items { get; set; } = new List<NotificationItem>();
    }
}
