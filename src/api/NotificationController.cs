/*
 * Serves the signed-in user's notifications over Web API: a paged listing, and POST actions that
 * mark one or all as read or delete one or all. Each action opens its own DashboardAppDataEntities
 * context, finds the current user from User.Identity.Name through Users.getUserByUsername, and
 * works only on rows whose UserId matches that user. Single-row actions look the row up by id,
 * return quietly if it is missing, and call checkPermission before changing anything.
 */
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace Web.api
{
    public class NotificationController : ApiController
    {
        [HttpGet]
        public IHttpActionResult Get(int offset = 0)
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);

                // GroupJoin followed by SelectMany over DefaultIfEmpty forms a left outer join, so
                // notifications with no matching chart are still returned.
                var result = context.tbl_Notifications
                    .Where(m => m.UserId == user.Id)
                    .GroupJoin(context.tbl_Charts, n => n.ChartId, c => c.Id, (n, c) => new { notif = n, chart = c })
                    .SelectMany(x => x.chart.DefaultIfEmpty(), (x, y) => new { notif = x.notif, chart = y })
                    .Select(x => new
                    {
                        AlertTitle = x.notif.AlertTitle,
                        ChartId = x.notif.ChartId,
                        Content = x.notif.Content,
                        DateTime = x.notif.DateTime,
                        Id = x.notif.Id,
                        MenuId = x.notif.MenuId,
                        Readed = x.notif.Readed,
                        UserId = x.notif.UserId,
                        Type = x.notif.Type,
                        Color = x.notif.Color,
                        ChartName = x.chart.Name
                    })
                    .OrderByDescending(m => m.DateTime)
                    .Skip(offset)
                    .Take(10)
                    .ToList();
                // The list is wrapped in an object under the property name notification.
                return Ok(new
                {
                    notification = result
                });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public void Read(int id, bool read)
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var item = context.tbl_Notifications.Find(id);
                var user = Users.getUserByUsername(User.Identity.Name);
                // An unknown id ends the call without an error and without saving.
                if (item == null) return;
                // The check runs before Readed is set, so a notification owned by another user is
                // never changed.
                checkPermission(item, user);

                item.Readed = read;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Throws UserErrorException when the notification's UserId differs from the user's Id, and
        /// returns normally otherwise.
        /// </summary>
        private void checkPermission(tbl_Notifications notif, security_Users user)
        {
            if (notif.UserId != user.Id)
                throw new BLL.Process.UserErrorException("رد دسترسی");

        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public void delete(int id)
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var item = context.tbl_Notifications.Find(id);
                if (item == null) return;

                var user = Users.getUserByUsername(User.Identity.Name);
                // As in Read, the ownership check comes before Remove, so a failed check deletes
                // nothing.
                checkPermission(item, user);
                context.tbl_Notifications.Remove(item);
                context.SaveChanges();
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public void deleteAll()
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                // All of the user's rows are loaded into memory, and a single SaveChanges then
                // deletes them together; with no rows nothing is removed.
                var items = context.tbl_Notifications.Where(m => m.UserId == user.Id).ToList();
                context.tbl_Notifications.RemoveRange(items);
                context.SaveChanges();
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public void readAll()
        {
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name);
                // Each loaded entity gets Readed set to true, and the context saves these changes
                // in the SaveChanges call that follows.
                context.tbl_Notifications.Where(m => m.UserId == user.Id).ToList()
                    .ForEach(m => m.Readed = true);
                context.SaveChanges();
            }
        }
    }
}
