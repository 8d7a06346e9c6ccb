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
