/*
 * Web API controller whose anti-forgery-protected POST actions delete, add and rename dashboard
 * navigation entries, save a page's chart order and layout, and detach charts from pages.
 * MenuModel uses -1 to mean "not supplied" for each id, and delete and edit choose their target by
 * testing menuId first, then menuCategory, then mainMenu. deleteMenu, editMenu and
 * removeChartFromPage get the route info first and pass it to a permission check that runs before
 * any data changes. Renames are also written to the language message store for the caller's
 * language, and deletions remove the matching messages.
 */
using  System;
using  System.Collections.Generic;
using  System.Linq;
using  System.Web;
using  System.Web.Http;
using  System.Web.Script.Serialization;
using  BLL.Log;
using  BLL.Process;
using  BLL.Process.NotificationMnagaer;
using  EDMs;
using  BLL.Security;
using  static Web.WebApiConfig;

namespace Web.api
{
    public class DashboardPageController : ApiController
    {
        #region Post
        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public async System.Threading.Tasks.Task<IHttpActionResult> deleteMenu(MenuModel model)
        {
            // One context per call; every branch below saves through it.
            DashboardAppDataEntities db = new DashboardAppDataEntities();

            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // menuId wins whenever it is set, so menuCategory is then read only as the category to
            // unlink from, and mainMenu is ignored.
            if (model.menuId != -1)//منو
            {
                Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.Menu, model.menuId, (int)Permissions.PermissionType.Delete, User.Identity.Name, route);
                // A permanent delete removes the menu row and its page messages. Otherwise only
                // the link between this menu and the given category is removed, and the menu row
                // stays.
                if (model.deletePermanent)
                {
                    tbl_Menus menu = db.tbl_Menus.Find(model.menuId);
                    db.tbl_Menus.Remove(menu);
                    db.SaveChanges();
                    BLL.Language.Messages.DeleteMessages((int)BLL.Language.Messages.Section.Page, model.menuId);
                    // The entity object keeps its values in memory after SaveChanges, so its name
                    // can still be logged and returned.
                    await LogManager.Instance.Log(this, "Menu", "Delete", "Ok", menu.Name, "Delete Permanent");

                    return Ok(menu);
                }
                else
                {
                    // The link row must match both ids. If none matches, control falls through to
                    // the result=false reply at the end.
                    tbl_Menu_MenuCategory item = db.tbl_Menu_MenuCategory.FirstOrDefault(m => m.MenuCategoryId == model.menuCategory && m.MenuId == model.menuId);
                    if (item != null)
                    {
                        db.tbl_Menu_MenuCategory.Remove(item);
                        db.SaveChanges();
                        return Ok(new { ID = item.MenuId, categoryId = item.MenuCategoryId });
                    }
                }
            }
            else //گروه منو
            {
                // If both ids are supplied, only the category is deleted and mainMenu is ignored.
                if (model.menuCategory != -1)//گروه منو
                {
                    Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.MenuCategory, model.menuCategory, (int)Permissions.PermissionType.Delete, User.Identity.Name, route);
                    tbl_MenuCategories item = db.tbl_MenuCategories.Find(model.menuCategory);
                    db.tbl_MenuCategories.Remove(item);
                    db.SaveChanges();
                    BLL.Language.Messages.DeleteMessages((int)BLL.Language.Messages.Section.Divider, model.menuCategory);
                    return Ok(item);
                }
                else if (model.mainMenu != -1)//منوی اصلی
                {
                    Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.MainMenu, model.mainMenu, (int)Permissions.PermissionType.Delete, User.Identity.Name, route);
                    tbl_MainMenus item = db.tbl_MainMenus.Find(model.mainMenu);
                    db.tbl_MainMenus.Remove(item);
                    db.SaveChanges();
                    BLL.Language.Messages.DeleteMessages((int)BLL.Language.Messages.Section.MainMenu, model.mainMenu);
                    return Ok(item);
                }


            }
            // Reached when all three ids are -1, or when an unlink finds no row. For example,
            // menuId=5, deletePermanent=false and menuCategory=3 with no such link gives
            // {result=false}.
            return Ok(new { result = false });


        }



        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult addMenu(MenuModel model)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // Menu.addMenu decides what kind of entry to create from which ids are set, so its
            // return type varies.
            object item = Menu.addMenu(model.menuName, model.menulink, model.menuCategory, model.mainMenu, model.isDashboardPage, User.Identity.Name, route);
            object addedItem = item;
            // When a category is given, the result is treated as a menu row and flattened with
            // IsReport=true. With menuCategory=-1, whatever addMenu returned is sent back
            // unchanged.
            if (model.menuCategory != -1)
            {
                tbl_Menus menu = (tbl_Menus)item;
                addedItem = new { ID = menu.Id, NAME = menu.Name, LINK = menu.Link, IsReport = true };
            }
            return Ok(new { ITEM = addedItem, result = true, ok = true, constant = true });
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult editMenu(MenuModel model)
        {
            // A null or empty name is rejected before any permission check. The trimmed name is
            // what goes into both the entity and the language message.
            if (string.IsNullOrEmpty(model.menuName))
            {
                throw new SolmerioException("خطا!", "نام منو نمی تواند خالی باشد");
            }
            else
            {
                model.menuName = model.menuName.Trim();
            }

            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // The user lookup and the decode are null-propagated. When the decoded detail is null,
            // language 0 is used.
            int lang = BLL.Security.Users.UsersDetail.Decode(BLL.Security.Users.getUserByUsername(User.Identity.Name)?.Detail)?.Language ?? 0;

            if (model.menuId != -1)//منو
            {
                Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.Menu, model.menuId, (int)Permissions.PermissionType.Edit, User.Identity.Name, route);

                // The message for the user's language is written only after the entity edit
                // returns. An exception in the edit therefore leaves the message untouched.
                var item = Menu.EditMenu(model.menuName, model.menuId, route);

                BLL.Language.Messages.SetMessage(lang, (int)BLL.Language.Messages.Section.Page, model.menuId, model.menuName);
                return Ok(item);
            }
            else //گروه منو
            {
                if (model.menuCategory != -1)//گروه منو
                {
                    Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.MenuCategory, model.menuCategory, (int)Permissions.PermissionType.Edit, User.Identity.Name, route);

                    var item = MenuCategory.Edit(model.menuName, model.menuCategory, route);

                    BLL.Language.Messages.SetMessage(lang, (int)BLL.Language.Messages.Section.Divider, model.menuCategory, model.menuName);
                    return Ok(item);
                }
                else if (model.mainMenu != -1)//منوی اصلی
                {
                    Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.MainMenu, model.mainMenu, (int)Permissions.PermissionType.Edit, User.Identity.Name, route);

                    var item = MainMenu.Edit(model.menuName, model.mainMenu);

                    BLL.Language.Messages.SetMessage(lang, (int)BLL.Language.Messages.Section.MainMenu, model.mainMenu, model.menuName);
                    return Ok(item);
                }
                // Reached only when all three ids are -1.
                return Ok(new { result = false });



            }
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult SetChartsOrder(OrderModel model)
        {
            // This uses the check that returns a bool, so a denied user gets the failure object at
            // the end rather than an exception.
            if (Permissions.HasPermissionForAction((int)BLL.Dashboard.ObjectType.Menu, model.pageId, (int)Permissions.PermissionType.Edit, User.Identity.Name))
            {
                try
                {
                    System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    DashboardAppDataEntities db = new DashboardAppDataEntities();

                    tbl_Menus menu = db.tbl_Menus.Find(model.pageId);

                    // Detail holds the page settings as JSON. A null Detail is parsed as "{}", so
                    // the settings start from their defaults.
                    Menu.PageInfo info = js.Deserialize<Menu.PageInfo>(menu.Detail ?? "{}");
                    // Each part is overwritten only when the request supplies it, so a request
                    // carrying only a layout keeps the stored chart order.
                    if (model.order != null)
                        info.chartsOrder = model.order;
                    // Layouts are kept per media value, and media=-1 means none was sent. For
                    // example, media=2 with an existing entry replaces its positions and maxCol;
                    // without an entry, a new one is appended. maxCol is 12 when omitted.
                    if (model.chartsPosition != null && model.media != -1)
                    {
                        if (info.layout == null)
                            info.layout = new List<Menu.PageInfo.PageLayout>();

                        // Only the first layout with this media is updated.
                        var pageLayout = info.layout.Where(n => n.media == model.media).FirstOrDefault();
                        if (pageLayout == null)
                        {
                            info.layout.Add(
                               new Menu.PageInfo.PageLayout()
                               {
                                   media = model.media,
                                   chartsPosition = model.chartsPosition,
                                   maxCol = model.maxCol
                               }
                            );
                        }
                        else
                        {
                            pageLayout.chartsPosition = model.chartsPosition;
                            pageLayout.maxCol = model.maxCol;
                        }
                    }
                    if (model.pageLayout != null)
                        info.pageLayout = model.pageLayout;
                    // The whole settings object is serialized again, so fields this request did
                    // not touch are kept.
                    menu.Detail = js.Serialize(info);

                    // The signature is computed after Detail changes, so it covers the new content
                    // before the save.
                    menu.Sign = Integrity.Instance.CalcSign(menu);
                    db.SaveChanges();
                    return Ok(new
                    {
                        result = true,
                    });
                }
                catch (Exception ex)
                {
                    // Failures still answer with HTTP 200 and success=false. The stack trace is
                    // included only when the "debug" app setting is "true", and a missing setting
                    // counts as false.
                    return Ok(new
                    {
                        success = false,
                        StackTrace = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["debug"] ?? "false") ? ex.StackTrace : null,
                        message = ex.Message
                    });
                }
            }
            return Ok(new { result = false, message = "شما مجوزهای لازم را ندارید" });
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult removeChartFromPage(RemoveModel model)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException((int)BLL.Dashboard.ObjectType.Menu, model.pageId, (int)Permissions.PermissionType.Edit, User.Identity.Name, route);
            // A returned id of 0 is reported to the caller as false.
            int removedId = Chart.removeChartToPage(model.ChartInPageId, model.pageId);
            // Two events go out for the page: a linked-chart event flagged as a removal, then a
            // general dashboard event. Both are sent even when removedId is 0.
            NotificationEventManager.Instance.notifyEvent(model.pageId, NotificationEventManager.EventType.LinkedChart, new NotificationEventManager.GetDashboardMessage(model.pageId, removedId) { IsAdd = false }, route);
            NotificationEventManager.Instance.notifyEvent(model.pageId, NotificationEventManager.EventType.Dashboard, new NotificationEventManager.GetDashboardMessage(model.pageId, removedId), route);
            return Ok(removedId != 0);
        }

        #endregion Post
        #region Models
        /// <summary>
        /// A field missing from the posted JSON keeps its default of -1, which the actions read as
        /// absent.
        /// </summary>
        public class MenuModel
        {
            public int menuId { get; set; } = -1;
            public bool deletePermanent { get; set; }
            public int menuCategory { get; set; } = -1;
            public int mainMenu { get; set; } = -1;

            public bool isDashboardPage { get; set; }
            public string menulink { get; set; }

            public string menuName { get; set; }
        }
        public class OrderModel
        {
            public int pageId { get; set; }
            /// <summary>
            /// Stored as-is in the page's chartsOrder when not null.
            /// </summary>
            public string[][] order { get; set; }
            public string pageLayout { get; set; }
            public List<Menu.PageInfo.ChartPositios> chartsPosition { get; set; }
            /// <summary>
            /// -1 skips the per-media layout update entirely.
            /// </summary>
            public int media { get; set; } = -1;
            public int maxCol { get; set; } = 12;

        }
        public class AddModel
        {
            public int chartId { get; set; }
            public int pageId { get; set; }
        }
        /// <summary>
        /// pageId drives the permission check, the removal and both notifications.
        /// </summary>
        public class RemoveModel
        {
            public int ChartInPageId { get; set; }
            public int pageId { get; set; }
        }
        #endregion
    }
}
