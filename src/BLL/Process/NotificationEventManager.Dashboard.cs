using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using BLL.Log;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process.NotificationMnagaer
{
    /// <summary>
    /// Event notifications of dashboard pages: rules registered on a page, the events of a page
    /// (a chart changed on it, a chart put on or taken off it, the page switched on or off) and
    /// messages sent by hand.
    /// </summary>
    public partial class NotificationEventManager
    {
        /// <summary>
        /// Kinds of item a rule is registered on (the same numbers as NotifyIdsEnum).
        /// </summary>
        public enum ObjectType
        {
            Dasboard = NotifyIdsEnum.Menu,
            Chart = NotifyIdsEnum.Chart
        }

        /// <summary>
        /// The events of a dashboard page.
        /// </summary>
        public enum EventType
        {
            Dashboard = 1,
            LinkedChart = 2,
            Activated = 3,
            Deactivated = 4
        }

        /// <summary>
        /// The message of an event of a dashboard page, about one of its charts (0: the page
        /// itself).
        /// </summary>
        public class GetDashboardMessage : IGetMesssage
        {
            private readonly int menuId;
            private readonly int chartId;

            /// <summary>
            /// For a linked-chart event: whether the chart was put on the page or taken off
            /// (neither given: the page changed).
            /// </summary>
            public bool? IsAdd { get; set; }

            public GetDashboardMessage(int menuId, int chartId)
            {
                this.menuId = menuId;
                this.chartId = chartId;
            }

            public MessageInfo GetMessage(int alertType)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var menu = db.tbl_Menus.Find(menuId)?.Name;
                    var chart = chartId == 0 ? null : db.tbl_Charts.Find(chartId)?.Name;
                    string content;
                    if (chart == null || IsAdd == null)
                        content = $"داشبورد «{menu}» تغییر کرد";
                    else
                        content = IsAdd == true ? $"نمودار «{chart}» در داشبورد «{menu}» قرار گرفت" : $"نمودار «{chart}» از داشبورد «{menu}» برداشته شد";
                    return new MessageInfo { title = "تغییر داشبورد", content = content, menuId = menuId, chartId = chartId };
                }
            }
        }

        /// <summary>
        /// A message written by hand.
        /// </summary>
        public class SendModel
        {
            public string title { get; set; }
            public string content { get; set; }
        }

        /// <summary>
        /// The same title and content for every alert type.
        /// </summary>
        public class GetManualMessage : IGetMesssage
        {
            private readonly SendModel model;

            public GetManualMessage(SendModel model)
            {
                this.model = model;
            }

            public MessageInfo GetMessage(int alertType) => new MessageInfo { title = model?.title, content = model?.content };
        }

        /// <summary>
        /// Removes the rules registered on a dashboard page.
        /// </summary>
        public void ClearEvents(int menuId)
        {
            ClearEvents(menuId, ObjectType.Dasboard);
        }

        /// <summary>
        /// Removes the rules registered on an item (a dashboard page or a chart).
        /// </summary>
        public void ClearEvents(int objectId, ObjectType objectType)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var type = (int)objectType;
                var events = db.tbl_NotificationEvents.Include(m => m.tbl_NotificationEvents_AlertTypes).Include(m => m.tbl_NotificationEvents_EventsTypes)
                    .Include(m => m.security_Users).Include(m => m.security_Roles)
                    .Where(m => m.ObjectType == type && m.ObjectId == objectId).ToList();
                foreach (var ev in events)
                {
                    ev.security_Users.Clear();
                    ev.security_Roles.Clear();
                    db.Set<tbl_NotificationEvents_AlertTypes>().RemoveRange(ev.tbl_NotificationEvents_AlertTypes.ToList());
                    db.Set<tbl_NotificationEvents_EventsTypes>().RemoveRange(ev.tbl_NotificationEvents_EventsTypes.ToList());
                    db.tbl_NotificationEvents.Remove(ev);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Registers a rule on an item: its events tell its users and the members of its roles
        /// by its alert types, in its colour.
        /// </summary>
        public void RegisterNotify(ObjectType objectType, int objectId, NotificationItem item)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ev = new tbl_NotificationEvents { ObjectType = (int)objectType, ObjectId = objectId, color = item.color, Date = DateTime.Now };
                item.types?.Distinct().ToList().ForEach(t => ev.tbl_NotificationEvents_AlertTypes.Add(new tbl_NotificationEvents_AlertTypes { AlertType = t }));
                item.events?.Distinct().ToList().ForEach(t => ev.tbl_NotificationEvents_EventsTypes.Add(new tbl_NotificationEvents_EventsTypes { EventType = t }));
                var users = item.users ?? new List<int>();
                var roles = item.roles ?? new List<int>();
                db.security_Users.Where(u => users.Contains(u.Id)).ToList().ForEach(ev.security_Users.Add);
                db.security_Roles.Where(r => roles.Contains(r.Id)).ToList().ForEach(ev.security_Roles.Add);
                db.tbl_NotificationEvents.Add(ev);
                db.SaveChanges();
            }
        }

        public void notifyEvent(int menuId, EventType eventType, IGetMesssage message, LogManager.RouteInfo routeInfo)
        {
            notifyEvent(menuId, (int)eventType, message, routeInfo);
        }

        /// <summary>
        /// Tells, by the rules registered on the dashboard page (or on every page, ObjectId 0)
        /// that watch the event, their users and the members of their roles.
        /// </summary>
        public void notifyEvent(int menuId, int eventType, IGetMesssage message, LogManager.RouteInfo routeInfo)
        {
            notifyEvent(ObjectType.Dasboard, menuId, eventType, message, routeInfo);
        }

        /// <summary>
        /// Tells, by the rules registered on the item of the kind (or on every item of it,
        /// ObjectId 0) that watch the event, their users and the members of their roles.
        /// </summary>
        private void notifyEvent(ObjectType objectType, int objectId, int eventType, IGetMesssage message, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var type = (int)objectType;
                var events = db.tbl_NotificationEvents.Where(m => m.ObjectType == type && (m.ObjectId == objectId || m.ObjectId == 0)
                    && m.tbl_NotificationEvents_EventsTypes.Any(e => e.EventType == eventType)).ToList();
                foreach (var ev in events)
                {
                    var users = ev.security_Users.Select(u => u.Id)
                        .Union(ev.security_Roles.SelectMany(r => r.security_Users).Select(u => u.Id)).ToList();
                    sendNotify(message, users, ev.tbl_NotificationEvents_AlertTypes.Select(a => a.AlertType).ToList(), ev.color, routeInfo);
                }
            }
        }

        /// <summary>
        /// Tells the users the message as notifications of a given kind about an item (data,
        /// kept as JSON; see NotificationManager), or by SMS for the SMS alert type.
        /// </summary>
        public void sendNotify(IGetMesssage message, List<int> users, List<int> alertTypes, string color, LogManager.RouteInfo routeInfo, int type, object data)
        {
            var notifications = (alertTypes ?? new List<int>()).Where(t => t != (int)AlertTypes.Sms).ToList();
            var others = (alertTypes ?? new List<int>()).Where(t => t == (int)AlertTypes.Sms).ToList();
            if (others.Count > 0)
                sendNotify(message, users, others, color, routeInfo);
            if (notifications.Count == 0)
                return;
            using (var db = new DashboardAppDataEntities())
            {
                var info = message.GetMessage(notifications[0]);
                var json = JsonConvert.SerializeObject(data);
                db.tbl_Notifications.AddRange(users.Distinct().Select(u => new tbl_Notifications
                {
                    UserId = u,
                    Type = type,
                    AlertTitle = info.title,
                    Content = info.content,
                    Color = color,
                    MenuId = info.menuId,
                    ChartId = info.chartId,
                    Data = json,
                    DateTime = DateTime.Now
                }));
                db.SaveChanges();
            }
        }
    }
}
