using System.Linq;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Public publication of dashboard pages (tbl_PublishDashboard): a page published by a user
    /// gets an address of its own that opens it without signing in.
    /// </summary>
    public static class DashboardPublishHelper
    {
        /// <summary>
        /// A page (id) to publish, or a chart (chartId) to put on a page (pageId).
        /// </summary>
        public class SaveModel
        {
            public int id { get; set; }
            public int pageId { get; set; }
            public int chartId { get; set; }
        }

        /// <summary>
        /// Gives the roles of the chart's owner (else of the given user) every right on the chart
        /// (view, edit, delete, change rights), after its rights were cleared.
        /// </summary>
        public static void resetPersmissions(int chartId, int userId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var ownerId = db.tbl_Charts.Where(m => m.Id == chartId).Select(m => m.OwnerUser).FirstOrDefault() ?? userId;
                var type = (int)Dashboard.ObjectType.DashboardObject;
                var roles = db.security_Users.Where(m => m.Id == ownerId).SelectMany(m => m.security_Roles).Select(m => m.Id).ToList();
                var held = db.security_PermissionsInRoles.Where(m => m.ObjectType == type && m.ObjectId == chartId).ToList();
                foreach (var role in roles)
                    foreach (var action in new[] { 1, 2, 4, 8 })
                        if (!held.Any(m => m.RoleId == role && m.Action == action))
                            db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = role, ObjectType = type, ObjectId = chartId, Action = action });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Publishes the page for the user (again, if it was) and returns its public address.
        /// </summary>
        public static string publishDashboard(SaveModel model, string username)
        {
            var user = Users.getUserByUsername(username);
            using (var db = new DashboardAppDataEntities())
            {
                if (!db.tbl_Menus.Any(m => m.Id == model.id && m.Type == 4))
                    throw new SolmerioException("خطا!", "داشبورد مورد نظر در سیستم وجود ندارد");
                var row = db.tbl_PublishDashboard.FirstOrDefault(m => m.MenuId == model.id && m.UserId == user.Id);
                if (row == null)
                    db.tbl_PublishDashboard.Add(row = new tbl_PublishDashboard { MenuId = model.id, UserId = user.Id, Url = CommonUtils.RandomString(32) });
                row.Enable = true;
                db.SaveChanges();
                return row.Url;
            }
        }
    }
}
