using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Menu categories (tbl_MenuCategories): the groups of menus under a main menu.
    /// </summary>
    public static class MenuCategory
    {
        /// <summary>
        /// The categories of a main menu in their order.
        /// </summary>
        public static List<tbl_MenuCategories> List(int mainMenuId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.Configuration.ProxyCreationEnabled = false;
                return db.tbl_MenuCategories.AsNoTracking().Where(m => m.MainMenuId == mainMenuId)
                    .OrderBy(m => m.Order).ThenBy(m => m.Id).ToList();
            }
        }

        /// <summary>
        /// Renames a category; returns it.
        /// </summary>
        public static tbl_MenuCategories Edit(string name, int id, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.Configuration.ProxyCreationEnabled = false;
                var category = db.tbl_MenuCategories.Find(id);
                if (category == null)
                    throw new SolmerioException("منو وجود ندارد", "گروه منوی مورد نظر در سیستم وجود ندارد");
                var old = category.Name;
                category.Name = name;
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "MenuCategories", "Edit", "Ok", category.Name, new { category.Id, category.Name }, new { Name = old });
                return category;
            }
        }
    }
}
