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
