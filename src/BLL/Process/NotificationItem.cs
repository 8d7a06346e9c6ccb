using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// One rule: the events it watches, how it tells (alert types), whom (users and roles) and
    /// in what colour.
    /// </summary>
    public class NotificationItem
    {
        public string color { get; set; }
        public List<int> types { get; set; }
        public List<int> events { get; set; }
        public List<int> users { get; set; }
        public List<int> roles { get; set; }
    }
}
