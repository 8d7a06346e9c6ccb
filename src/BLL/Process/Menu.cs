using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Menus (tbl_Menus): dashboard pages (Type 4) and links to other pages, each listed in one or
    /// more menu categories (tbl_Menu_MenuCategory, ordered by its Order).
    /// </summary>
    public static class Menu
    {
        /// <summary>
        /// A dashboard page's layout, kept as JSON in tbl_Menus.Detail.
        /// </summary>
        public class PageInfo
        {
            /// <summary>
            /// The charts in rows, each chart as "ID" and its tbl_Menu_Chart id.
            /// </summary>
            public string[][] chartsOrder { get; set; }

            /// <summary>
            /// Where each chart stands, one entry per screen size (media).
            /// </summary>
            public List<PageLayout> layout { get; set; }

            /// <summary>
            /// The page's own layout settings, as the page editor sends them.
            /// </summary>
            public string pageLayout { get; set; }

            public class PageLayout
            {
                public int media { get; set; }
                public List<ChartPositios> chartsPosition { get; set; }
                public int maxCol { get; set; }
            }

            /// <summary>
            /// A chart's place on the page grid: its tbl_Menu_Chart id, column, row, width and
            /// height.
            /// </summary>
            public class ChartPositios
            {
                public int chartIdPageId { get; set; }
                public int x { get; set; }
                public int y { get; set; }
                public int w { get; set; }
                public int h { get; set; }
            }
        }

        /// <summary>
        /// The dashboard pages (id, name) on which the user holds the edit right on items of the
        /// given kind, by name.
        /// </summary>
        public static List<KeyValuePair<int, string>> GetDashboardMenus(string username, int objectType)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var pages = db.tbl_Menus.Where(m => m.Type == 4).Select(m => new { m.Id, m.Name }).ToList();
                var allowed = Permissions.HasPermissionForAction(objectType, pages.Select(m => m.Id).ToList(), (int)Permissions.PermissionType.Edit, username);
                return pages.Where(m => allowed.Contains(m.Id)).OrderBy(m => m.Name).Select(m => new KeyValuePair<int, string>(m.Id, m.Name)).ToList();
            }
        }

        /// <summary>
        /// The menu, or null when there is none.
        /// </summary>
        public static tbl_Menus GetMenu(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.Configuration.ProxyCreationEnabled = false;
                return db.tbl_Menus.AsNoTracking().FirstOrDefault(m => m.Id == id);
            }
        }

        /// <summary>
        /// The menus of a category in their order there; each carries the category as its
        /// MenuCategoryId.
        /// </summary>
        public static List<tbl_Menus> List(int categoryId)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.Configuration.ProxyCreationEnabled = false;
                var menus = (from l in db.tbl_Menu_MenuCategory
                             join m in db.tbl_Menus on l.MenuId equals m.Id
                             where l.MenuCategoryId == categoryId
                             orderby l.Order, m.Id
                             select m).AsNoTracking().ToList();
                menus.ForEach(m => m.MenuCategoryId = categoryId);
                return menus;
            }
        }

        /// <summary>
        /// Adds a menu to a category (a dashboard page, or a link to another page), a category to
        /// a main menu, or, when neither is given (-1), a main menu. The user needs the edit right
        /// on the category or main menu it goes in, or the main menu function. The user owns a new
        /// menu or main menu; a new category (which has no owner) gives the user's roles every
        /// right on it. Returns the new row.
        /// </summary>
        public static object addMenu(string name, string link, int menuCategory, int mainMenu, bool isDashboardPage, string username, LogManager.RouteInfo routeInfo)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new SolmerioException("خطا!", "نام منو نمی تواند خالی باشد");
            name = name.Trim();
            var user = Users.getUserByUsername(username);
            using (var db = new DashboardAppDataEntities())
            {
                db.Configuration.ProxyCreationEnabled = false;
                if (menuCategory != -1)
                {
                    if (db.tbl_MenuCategories.Find(menuCategory) == null)
                        throw new SolmerioException("منو وجود ندارد", "گروه منوی مورد نظر در سیستم وجود ندارد");
                    Permissions.HasPermissionForActionWithException((int)Dashboard.ObjectType.MenuCategory, menuCategory, (int)Permissions.PermissionType.Edit, username, routeInfo);
                    var order = db.tbl_Menu_MenuCategory.Where(m => m.MenuCategoryId == menuCategory).Select(m => (int?)m.Order).Max() ?? -1;
                    var menu = new tbl_Menus
                    {
                        Name = name,
                        Link = link,
                        Type = isDashboardPage ? 4 : 3,
                        Detail = isDashboardPage ? "{}" : null,
                        MenuCategoryId = menuCategory,
                        Order = order + 1,
                        Active = true,
                        showTitle = true,
                        Owner = user?.Id,
                        CreateDate = DateTime.Now,
                        UpdateDate = DateTime.Now
                    };
                    db.tbl_Menus.Add(menu);
                    db.SaveChanges();
                    db.tbl_Menu_MenuCategory.Add(new tbl_Menu_MenuCategory { MenuId = menu.Id, MenuCategoryId = menuCategory, Order = order + 1 });
                    menu.Sign = Integrity.Instance.CalcSign(menu);
                    db.SaveChanges();
                    LogManager.Instance.Log(routeInfo, "Menu", "New", "Ok", menu.Name, new { menu.Id, menu.Name, menuCategory });
                    return menu;
                }
                if (mainMenu != -1)
                {
                    if (db.tbl_MainMenus.Find(mainMenu) == null)
                        throw new SolmerioException("منو وجود ندارد", "منوی اصلی مورد نظر در سیستم وجود ندارد");
                    Permissions.HasPermissionForActionWithException((int)Dashboard.ObjectType.MainMenu, mainMenu, (int)Permissions.PermissionType.Edit, username, routeInfo);
                    var order = db.tbl_MenuCategories.Where(m => m.MainMenuId == mainMenu).Select(m => (int?)m.Order).Max() ?? -1;
                    var category = new tbl_MenuCategories { Name = name, Type = 3, MainMenuId = mainMenu, Order = order + 1 };
                    db.tbl_MenuCategories.Add(category);
                    db.SaveChanges();
                    Permissions.GrantCreator(username, category.Id, (int)Dashboard.ObjectType.MenuCategory);
                    LogManager.Instance.Log(routeInfo, "MenuCategories", "New", "Ok", category.Name, new { category.Id, category.Name, mainMenu });
                    return category;
                }
                Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.MainMenu, username, routeInfo);
                var main = new tbl_MainMenus { Name = name, Type = 2, Parent = 0, Owner = user?.Id, CreateDate = DateTime.Now };
                db.tbl_MainMenus.Add(main);
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "MainMenu", "New", "Ok", main.Name, new { main.Id, main.Name });
                return main;
            }
        }

        /// <summary>
        /// Renames a menu (and signs it again); returns it.
        /// </summary>
        public static tbl_Menus EditMenu(string name, int id, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.Configuration.ProxyCreationEnabled = false;
                var menu = db.tbl_Menus.Find(id);
                if (menu == null)
                    throw new SolmerioException("منو وجود ندارد", "منوی مورد نظر در سیستم وجود ندارد");
                var old = menu.Name;
                menu.Name = name;
                menu.UpdateDate = DateTime.Now;
                menu.Sign = Integrity.Instance.CalcSign(menu);
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "Menu", "Edit", "Ok", menu.Name, new { menu.Id, menu.Name }, new { Name = old });
                return menu;
            }
        }

        /// <summary>
        /// Deletes the menus the user holds the delete right on, with their places in categories,
        /// their charts' places on them, their names in other languages and the users'
        /// favourites, visits and publications of them. The others are listed as errors.
        /// </summary>
        public static DeleteItemInfo Delete(List<int> ids, LogManager.RouteInfo routeInfo)
        {
            var info = new DeleteItemInfo();
            ids = ids ?? new List<int>();
            var allowed = Permissions.HasPermissionForAction((int)Dashboard.ObjectType.Menu, ids, (int)Permissions.PermissionType.Delete, routeInfo?.username);
            using (var db = new DashboardAppDataEntities())
            {
                foreach (var id in ids.Distinct())
                {
                    var menu = db.tbl_Menus.Find(id);
                    if (menu == null)
                    {
                        info.errors.Add("منوی " + id + " وجود ندارد");
                        continue;
                    }
                    if (!allowed.Contains(id))
                    {
                        info.errors.Add("شما اجازه حذف منوی «" + menu.Name + "» را ندارید");
                        LogManager.Instance.Log(routeInfo, "Menu", "Delete", "Failed", menu.Name, "Access Denied");
                        continue;
                    }
                    db.tbl_Menu_MenuCategory.RemoveRange(db.tbl_Menu_MenuCategory.Where(m => m.MenuId == id));
                    db.tbl_Menu_Chart.RemoveRange(db.tbl_Menu_Chart.Where(m => m.MenuId == id));
                    db.tbl_Menu_Form.RemoveRange(db.tbl_Menu_Form.Where(m => m.MenuId == id));
                    db.tbl_FavoriteMenus.RemoveRange(db.tbl_FavoriteMenus.Where(m => m.MenuId == id));
                    db.tbl_MostRecentMenus.RemoveRange(db.tbl_MostRecentMenus.Where(m => m.MenuId == id));
                    db.tbl_PublishDashboard.RemoveRange(db.tbl_PublishDashboard.Where(m => m.MenuId == id));
                    db.tbl_Messages.RemoveRange(db.tbl_Messages.Where(m => m.ObjectType == (int)Language.Messages.Section.Page && m.ObjectId == id));
                    db.tbl_Menus.Remove(menu);
                    db.SaveChanges();
                    info.deleted.Add(menu.Name);
                    LogManager.Instance.Log(routeInfo, "Menu", "Delete", "Ok", menu.Name, new { menu.Id, menu.Name });
                }
            }
            return info;
        }
    }
}
