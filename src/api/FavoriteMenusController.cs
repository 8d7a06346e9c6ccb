/*
 * Lets the signed-in user mark menus as favorites and lists the ten most recently favorited ones.
 * get looks up the user's id and reads at most ten favorites, newest first, each with a localized
 * name, category and main menu. It then keeps only the menus the user may view, so fewer than ten
 * can come back. favorite removes any existing row for that user and menu, and adds a fresh dated
 * one when fav is true.
 */
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using static Web.WebApiConfig;

namespace Web.api
{
    public class FavoriteMenusController : ApiController
    {
        /// <summary>
        /// id is the menu id. fav true adds or refreshes the favorite; false only removes it.
        /// </summary>
        public class FavModel
        {
            public int id { get; set; }
            public bool fav { get; set; }
        }
        public class Model
        {
            public int id { get; set; }
            public string name { get; set; }
            public long time { get; set; }
            public int categoryId { get; set; }
            public string categoryName { get; set; }
            public int mainmenuId { get; set; }
            public string mainmenuName { get; set; }
        }
        [HttpGet]
        public IHttpActionResult get()
        {
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);


            using (var db = new DashboardAppDataEntities())
            {
                // The name falls back to the menu's own name when no message exists for object
                // type 0 and language 0. time is the favorite date in Unix milliseconds; for
                // example, 1970-01-02 00:00:00 gives 86400 seconds, so 86400000. A menu without a
                // category row is dropped by the inner join that follows the left join. A menu in
                // two categories yields two rows, and both count toward the ten.
                var result = db.Database.SqlQuery<Model>(@"
                                        SELECT m.Id AS id, 
                                               ISNULL(ms.Message, m.Name) name, 
                                               CAST(DATEDIFF(SECOND, {d '1970-01-01'}, r.[date]) AS BIGINT) * 1000 AS time, 
                                               mc.Id categoryId, 
                                               mc.Name categoryName, 
                                               mm.Id AS mainmenuId,
                                               mm.Name AS mainmenuName
                                        FROM dbo.tbl_favoriteMenus r
                                             INNER JOIN dbo.tbl_Menus m ON r.menuId = m.Id
                                             LEFT JOIN dbo.tbl_Menu_MenuCategory m_mc ON m.Id = m_mc.MenuId
                                             INNER JOIN tbl_MenuCategories mc ON mc.Id = m_mc.MenuCategoryId
                                             INNER JOIN tbl_MainMenus mm ON mm.Id = mc.MainMenuId
                                             LEFT JOIN dbo.tbl_Messages ms ON ms.ObjectType = 0
                                                                              AND ms.Lang = 0
                                                                              AND ms.ObjectId = m.Id
                                        where r.Userid = @u
                                        ORDER BY r.[date] DESC
                                        OFFSET 0 ROWS FETCH NEXT 10 ROWS ONLY;; 
                                        ", new SqlParameter("u", user.Id)).ToList();

                var routeInfo = LogManager.GetRouteInfo(this);

                // The ids returned by the permission check act as a filter. Kept rows stay in date
                // order.
                var auth = Permissions.HasPermissionForAction((int)BLL.Dashboard.ObjectType.Menu, result.Select(m => m.id).ToList(), (int)Permissions.PermissionType.View, User.Identity.Name, routeInfo);
                result = result.Where(m => auth.Contains(m.id)).ToList();

                return Ok(new { data = result });
            }

        }



        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult favorite(FavModel model)
        {

            var routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            var user = Users.getUserByUsername(User.Identity.Name);
            using (var db = new DashboardAppDataEntities())
            {
                // Removing every match first leaves at most one row per user and menu. Favoriting
                // again moves the menu to the top with a new date.
                var existing = db.tbl_FavoriteMenus.Where(m => m.MenuId == model.id && m.userId == user.Id).ToList();
                db.tbl_FavoriteMenus.RemoveRange(existing);
                if (model.fav)
                {
                    var favorite = new tbl_FavoriteMenus();
                    favorite.date = DateTime.Now;
                    favorite.MenuId = model.id;
                    favorite.userId = user.Id;
                    db.tbl_FavoriteMenus.Add(favorite);
                }
                db.SaveChanges();

                return Ok(new { result = model.fav });
            }
        }


    }
}
