using System.Linq;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Public publication of pages and forms: a published item is opened without signing in, as
    /// a system user of its own that may only view that item.
    /// </summary>
    public static partial class DashboardPublishHelper
    {
        /// <summary>
        /// The system user (Type 2, no password to sign in with) an item (id, of the kind type,
        /// a PackageType) published by userId is opened as: a role of its own holds the view right
        /// on the item.
        /// </summary>
        public static security_Users createAlternateuser(int id, int userId, int type)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var name = "public_" + type + "_" + id + "_" + CommonUtils.RandomString(8, true, false, true);
                var role = new security_Roles { RoleName = name };
                var user = new security_Users
                {
                    Username = name,
                    Password = CommonUtils.RandomString(32),
                    PAsswordSalt = CommonUtils.RandomString(16),
                    Type = 2,
                    FirstName = "public",
                    LastName = userId.ToString()
                };
                user.security_Roles.Add(role);
                db.security_Users.Add(user);
                db.SaveChanges();
                var objectType = type == (int)PackageType.Forms ? (int)Dashboard.ObjectType.Form : (int)Dashboard.ObjectType.Menu;
                db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = role.Id, ObjectType = objectType, ObjectId = id, Action = (int)Permissions.PermissionType.View });
                user.Sign = Integrity.Instance.CalcSign(user);
                db.SaveChanges();
                return user;
            }
        }

        /// <summary>
        /// Removes a publication's system user (if still there) and its own role.
        /// </summary>
        public static void removeAlternateUser(int? userId)
        {
            if (userId == null)
                return;
            using (var db = new DashboardAppDataEntities())
            {
                var user = db.security_Users.Find(userId.Value);
                if (user == null)
                    return;
                var roles = user.security_Roles.Where(r => r.RoleName == user.Username).ToList();
                var roleIds = roles.Select(r => r.Id).ToList();
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => roleIds.Contains(m.RoleId)));
                db.security_Roles.RemoveRange(roles);
                db.security_Users.Remove(user);
                db.SaveChanges();
            }
        }
    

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
        /// After a chart's rights were cleared: gives back the view right on it to the roles of
        /// the guest users of the enabled dashboards the user published that show the chart.
        /// </summary>
        public static void resetPersmissions(int chartId, int userId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var type = (int)Dashboard.ObjectType.DashboardObject;
                var view = (int)Permissions.PermissionType.View;
                var pages = db.tbl_Menu_Chart.Where(m => m.ChartId == chartId).Select(m => m.MenuId).ToList();
                var guests = db.tbl_PublishDashboard.Where(m => m.UserId == userId && m.Enable && pages.Contains(m.MenuId) && m.AlternateSystemUser != null)
                    .Select(m => m.AlternateSystemUser.Value).ToList();
                var roles = db.security_Users.Where(m => guests.Contains(m.Id)).SelectMany(m => m.security_Roles).Select(m => m.Id).Distinct().ToList();
                foreach (var role in roles.Where(r => !db.security_PermissionsInRoles.Any(m => m.RoleId == r && m.ObjectType == type && m.ObjectId == chartId && m.Action == view)))
                    db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = role, ObjectType = type, ObjectId = chartId, Action = view });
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
