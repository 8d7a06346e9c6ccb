/*
 * Exposes HTTP endpoints that store, read, delete and manually trigger notification rules, each
 * tied to an object id and object type, with alert types, event types, a color and the users and
 * roles to notify. Every action first calls checkPermission. Each action opens its own
 * DashboardAppDataEntities context and disposes it before returning. Rules travel in the SaveModel
 * shape, whose NotificationData holds a list of NotificationItem entries. save rebuilds a rule
 * from the first item. sendSingle resolves the first item's users and roles to user entities and
 * hands them to NotificationEventManager with a message built by GetManualMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.Security;
using BLL.Log;
using BLL.Process;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Web.api
{
    public class EventNotificationController : ApiController
    {
        /// <summary>
        /// Shape of a stored rule: the controller reads and writes the rule settings through
        /// data.items[0], and neither Get nor save uses the top-level color.
        /// </summary>
        public class SaveModel
        {
            public int id { get; set; }
            public int objectId { get; set; }
            public int objectType { get; set; }

            public string color { get; set; }

            public NotificationData data { get; set; }
        }

        /// <summary>
        /// Payload for sendSingle: title and content become the message text, while recipients,
        /// alert types and color come from data.items[0].
        /// </summary>
        public class SendModel
        {
            public string title { get; set; }
            public string content { get; set; }

            public string color { get; set; }

            public NotificationData data { get; set; }
        }

        #region functions

        [HttpGet]
        public IHttpActionResult Get()
        {
            checkPermission();

            using (var context = new DashboardAppDataEntities())
            {
                // The list form fills only alert types and event types; color, users and roles are
                // left out, and enable is always true rather than read from the row.
                var notifications = context.tbl_NotificationEvents.Select(m => new SaveModel()
                {
                    id = m.Id,
                    objectType = m.ObjectType,
                    objectId = m.ObjectId,
                    data = new NotificationData()
                    {
                        enable = true,
                        items = new List<NotificationItem>()
                        {
                            new NotificationItem()
                            {
                                types = m.tbl_NotificationEvents_AlertTypes.Select(r => r.AlertType).ToList(),
                                events = m.tbl_NotificationEvents_EventsTypes.Select(r => r.EventType).ToList()
                            }
                        }
                    }
                }).ToList();

                return Ok(new
                {
                    data = notifications
                });
            }
        }

        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            checkPermission();

            using (var context = new DashboardAppDataEntities())
            {
                var m = context.tbl_NotificationEvents.Find(id);

                // Unlike the list form, this result also carries the color and the ids of linked
                // users and roles.
                return Ok(new SaveModel()
                {
                    id = m.Id,
                    objectType = m.ObjectType,
                    objectId = m.ObjectId,
                    data = new NotificationData()
                    {
                        enable = true,
                        items = new List<NotificationItem>()
                        {
                            new NotificationItem()
                            {
                                color = m.color,

                                types = m.tbl_NotificationEvents_AlertTypes.Select(r => r.AlertType).ToList(),
                                events = m.tbl_NotificationEvents_EventsTypes.Select(r => r.EventType).ToList(),
                                users = m.security_Users.Select(u => u.Id).ToList(),
                                roles = m.security_Roles.Select(u => u.Id).ToList()
                            }
                        }
                    }
                });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult save(int id, SaveModel model)
        {
            checkPermission();

            using (var db = new DashboardAppDataEntities())
            {
                tbl_NotificationEvents notification;
                // Object types below 3 need a concrete object: objectType 1 with objectId 0 is
                // rejected, while objectType 3 with objectId 0 passes; the message wording depends
                // on whether the type equals ObjectType.Dasboard.
                if (model.objectType < 3 && model.objectId == 0)
                {
                    throw new UserErrorException((model.objectType == (int)NotificationEventManager.ObjectType.Dasboard ? "صفحه داشبورد" : "نمودار") + " را انتخاب کنید");
                }

                if (id == 0)
                {
                    // ObjectId, ObjectType and Date are set only here, so an edit keeps the values
                    // the rule was created with.
                    notification = new tbl_NotificationEvents()
                    {
                        ObjectId = model.objectId,
                        ObjectType = model.objectType,
                        Date = DateTime.Now
                    };
                    
                    db.tbl_NotificationEvents.Add(notification);
                }
                else
                {
                    notification = db.tbl_NotificationEvents.Find(id);
                }

                // All four link collections are emptied before being refilled, so the saved rule
                // matches the submitted item exactly; a null list in the item leaves that link set
                // empty.
                notification.tbl_NotificationEvents_AlertTypes.Clear();
                notification.tbl_NotificationEvents_EventsTypes.Clear();
                notification.security_Users.Clear();
                notification.security_Roles.Clear();

                // Only the first item is stored; any further items in model.data.items are
                // ignored.
                var item = model.data.items.FirstOrDefault();

                notification.color = item.color;

                item.types?.ForEach(t =>
               {
                   notification.tbl_NotificationEvents_AlertTypes.Add(new tbl_NotificationEvents_AlertTypes()
                   {
                       AlertType = t
                   });
               });

                item.events?.ForEach(t =>
                {
                    notification.tbl_NotificationEvents_EventsTypes.Add(new tbl_NotificationEvents_EventsTypes()
                    {
                        EventType = t
                    });
                });

                item.users?.ForEach(t =>
                {
                    notification.security_Users.Add(db.security_Users.Find(t));
                });

                item.roles?.ForEach(t =>
                {
                    notification.security_Roles.Add(db.security_Roles.Find(t));
                });

                db.SaveChanges();

                // The Id is read after SaveChanges because a new row gets its key on save; the
                // submitted model is echoed back with that id.
                model.id = notification.Id;

                return Ok(new
                {
                    data = model
                });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult sendSingle(SendModel model)
        {
            checkPermission();

            using (var context = new DashboardAppDataEntities())
            {
                // Recipients are the directly chosen user ids plus members of the chosen roles; a
                // missing list falls back to empty.
                var mUser = model?.data?.items[0]?.users?.ToList() ?? new List<int>();
                var mRoles = model?.data?.items[0]?.roles?.ToList() ?? new List<int>();

                var users = context.security_Users.Where(m => mUser.Contains(m.Id)).ToList();

                var roleUsers = context.security_Roles.Where(m => mRoles.Contains(m.Id))
                    .SelectMany(m => m.security_Users).ToList();

                users.AddRange(roleUsers);

                // Both queries run in one context, so a user chosen directly and also reached
                // through a role is the same tracked instance and Distinct keeps one copy: user 5
                // chosen alone and via role 2 is notified once.
                users = users.Distinct().ToList();

                var routeInfo = LogManager.GetRouteInfo(this);
                NotificationEventManager.Instance.sendNotify(new GetManualMessage(model), users, model?.data?.items[0]?.types, model?.data?.items[0]?.color, routeInfo);

                return Ok(new
                {
                    data = model
                });
            }
        }

        /// <summary>
        /// Gives the same title and content for every alert type, and Init does nothing, so a
        /// manual send carries fixed text.
        /// </summary>
        private class GetManualMessage : NotificationEventManager.IGetMesssage
        {
            SendModel model;

            public GetManualMessage(SendModel model)
            {
                this.model = model;
            }

            public NotificationEventManager.MessageInfo GetMessage(int alertType)
            {
                return new NotificationEventManager.MessageInfo()
                {
                    title = model.title,
                    content = model.content
                };
            }

            public void Init(int eventType)
            {
                
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void delete(int id)
        {
            checkPermission();

            using (var context = new DashboardAppDataEntities())
            {
                var notif = context.tbl_NotificationEvents.Find(id);

                context.tbl_NotificationEvents.Remove(notif);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Called first by every action. The permission check runs before the module setting check,
        /// so a caller without Users_ChangeData gets the permission failure even when the module is
        /// off.
        /// </summary>
        private void checkPermission()
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, User.Identity.Name, routeInfo);

            if (!CommonUtils.AppSettings.eventNotification())
                throw new UserErrorException("ماژول اعلان‌ها در دسترس نیست");
        }
        #endregion
    }
}
