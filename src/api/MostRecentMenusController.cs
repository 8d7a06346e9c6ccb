/*
 * Lists the signed-in user's ten most visited menus of type 4 from the visit history, each with
 * its localized name, category, main menu, visit count and latest visit time. Menus the user may
 * not view are then dropped, so fewer than ten can be returned.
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
    public class MostRecentMenusController : ApiController
    {
        /// <summary>
        /// SqlQuery fills these properties from the query's matching column aliases. count is the
        /// number of history rows in the group.
        /// </summary>
        public class Model
        {
            public int id { get; set; }
            public string name { get; set; }
            public long time { get; set; }
            public int categoryId { get; set; }
            public string categoryName { get; set; }
            public int mainmenuId { get; set; }
            public string mainmenuName { get; set; }
            public int count { get; set; }
        }
        [HttpGet]
        public IHttpActionResult get()
        {
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);


            using (var db = new DashboardAppDataEntities())
            {
                // Rows are grouped per menu and category. time is the latest visit in Unix
                // milliseconds, and count is the number of visits. ORDER BY 8 sorts by the eighth
                // column, count, before TOP 10 is taken. A menu linked to two categories forms two
                // groups, each carrying its full count, and the inner joins exclude menus without
                // a category. The name falls back to the menu name when no message with object
                // type 0 and language 0 exists.
                var result = db.Database.SqlQuery<Model>(@"
                                                        SELECT top 10 m.Id AS id, 
                                                                ISNULL(ms.Message, m.Name) name, 
                                                                max(CAST(DATEDIFF(SECOND, {d '1970-01-01'}, r.[date]) AS BIGINT) * 1000 )AS time, 
                                                                mc.Id categoryId, 
                                                                mc.Name categoryName, 
                                                                mm.Id AS mainmenuId, 
                                                                mm.Name AS mainmenuName, 
                                                                COUNT(*) as count
                                                        FROM dbo.tbl_MostRecentMenus r
                                                                INNER JOIN dbo.tbl_Menus m ON r.menuId = m.Id
                                                                INNER JOIN tbl_Menu_MenuCategory mmc ON mmc.MenuId = m.Id
                                                                INNER JOIN tbl_MenuCategories mc ON mmc.MenuCategoryId = mc.Id
                                                                INNER JOIN tbl_MainMenus mm ON mm.Id = mc.MainMenuId
                                                                LEFT JOIN dbo.tbl_Messages ms ON ms.ObjectType = 0
                                                                                                AND ms.Lang = 0
                                                                                                AND ms.ObjectId = m.Id
                                                        Where r.UserId = @u and m.Type = 4
                                                        GROUP BY m.Id, 
                                                                    ISNULL(ms.Message, m.Name), 
                                                                    mc.Id, 
                                                                    mc.Name, 
                                                                    mm.Id, 
                                                                    mm.Name
                                                        ORDER BY 8 desc;
                                                    ", new SqlParameter("u", user.Id)).ToList();

                var routeInfo = LogManager.GetRouteInfo(this);

                // Only ids returned by the permission check are kept, and the count order from the
                // query is preserved.
                var auth = Permissions.HasPermissionForAction((int)BLL.Dashboard.ObjectType.Menu, result.Select(m => m.id).ToList(), (int)Permissions.PermissionType.View, User.Identity.Name, routeInfo);
                result = result.Where(m => auth.Contains(m.id)).ToList();

                return Ok(new { data = result });
            }
        }
    }
}
