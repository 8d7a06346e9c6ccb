using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using EDMs;

namespace BLL.Process.NotificationMnagaer
{
    /// <summary>
    /// Event notifications: a tbl_NotificationEvents row names an item (ObjectType, ObjectId; an
    /// ObjectId of 0 is any item of the type), the events of it to watch, who is told (its users
    /// and the members of its roles) and how (its alert types).
    /// </summary>
    public partial class NotificationEventManager
    {
        public static NotificationEventManager Instance { get; } = new NotificationEventManager();

        /// <summary>
        /// The kinds of item an event notification watches (1 is a dashboard page, 2 a chart).
        /// </summary>
        public enum NotifyIdsEnum
        {
            Menu = 1,
            Chart = 2,
            User = 3,
            Role = 4
        }

        public enum NotificationUserDataEvents
        {
            ChangeUserData = 1
        }

        /// <summary>
        /// How a notification reaches a user.
        /// </summary>
        public enum AlertTypes
        {
            Notification = 0,
            Sms = 1
        }

        public class MessageInfo
        {
            public string title { get; set; }
            public string content { get; set; }

            /// <summary>
            /// The dashboard page and chart the message is about (0: none).
            /// </summary>
            public int menuId { get; set; }
            public int chartId { get; set; }
        }

        public interface IGetMesssage
        {
            MessageInfo GetMessage(int alertType);
        }

        public class GetRoleMessage : IGetMesssage
        {
            private readonly security_Roles role;

            public GetRoleMessage(security_Roles role) { this.role = role; }

            public MessageInfo GetMessage(int alertType) => new MessageInfo { title = "تغییر نقش", content = $"نقش «{role?.RoleName}» تغییر کرد" };
        }

        public class GetUserMessage : IGetMesssage
        {
            private readonly security_Users user;

            public GetUserMessage(security_Users user) { this.user = user; }

            public MessageInfo GetMessage(int alertType) => new MessageInfo { title = "تغییر کاربر", content = $"اطلاعات کاربر «{user?.Username}» تغییر کرد" };
        }

        public void notifyEventRoleChange(int objectType, GetRoleMessage message, LogManager.RouteInfo routeInfo)
        {
            notify(objectType, null, message, routeInfo);
        }

        public void notifyUserEvent(NotificationUserDataEvents eventType, GetUserMessage message, LogManager.RouteInfo routeInfo)
        {
            notify((int)NotifyIdsEnum.User, (int)eventType, message, routeInfo);
        }

        private void notify(int objectType, int? eventType, IGetMesssage message, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var events = db.tbl_NotificationEvents.Where(m => m.ObjectType == objectType
                    && (eventType == null || m.tbl_NotificationEvents_EventsTypes.Any(e => e.EventType == eventType))).ToList();
                foreach (var ev in events)
                {
                    var users = ev.security_Users.Select(u => u.Id)
                        .Union(ev.security_Roles.SelectMany(r => r.security_Users).Select(u => u.Id)).ToList();
                    sendNotify(message, users, ev.tbl_NotificationEvents_AlertTypes.Select(a => a.AlertType).ToList(), ev.color, routeInfo);
                }
            }
        }

        /// <summary>
        /// Tells the users (each once) the message by each alert type.
        /// </summary>
        public void sendNotify(IGetMesssage message, List<security_Users> users, List<int> alertTypes, string color, LogManager.RouteInfo routeInfo)
        {
            sendNotify(message, users.Where(u => u != null).Select(u => u.Id).Distinct().ToList(), alertTypes, color, routeInfo);
        }

        /// <summary>
        /// Tells the users the message by each alert type: a tbl_Notifications row, or an SMS to
        /// their mobile numbers.
        /// </summary>
        public void sendNotify(IGetMesssage message, List<int> users, List<int> alertTypes, string color, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                foreach (var type in alertTypes ?? new List<int>())
                {
                    var info = message.GetMessage(type);
                    if (type == (int)AlertTypes.Sms)
                    {
                        var mobiles = db.security_Users.Where(u => users.Contains(u.Id) && u.Mobile != null && u.Mobile != "").Select(u => u.Mobile).ToList();
                        if (mobiles.Count > 0)
                            SmsUtils.SendSms(mobiles, info.title + "\n" + info.content, routeInfo);
                        continue;
                    }
                    db.tbl_Notifications.AddRange(users.Select(u => new tbl_Notifications
                    {
                        UserId = u,
                        Type = type,
                        AlertTitle = info.title,
                        Content = info.content,
                        Color = color,
                        MenuId = info.menuId,
                        ChartId = info.chartId,
                        DateTime = DateTime.Now
                    }));
                }
                db.SaveChanges();
            }
        }
    }
}
