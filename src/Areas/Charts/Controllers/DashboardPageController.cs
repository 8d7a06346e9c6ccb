/*
 * Serves the MVC endpoints behind dashboard pages and the menu tree that links to them. Index
 * builds a page from its menu row and the charts linked to it, keeping only charts the user may
 * read, and passes everything to the view as JSON strings in ViewBag. The POST actions add, rename
 * and delete menus, categories and main menus, store chart order and layout in the page's Detail
 * JSON, and link or unlink charts. MenuCategories builds the permission-filtered menu tree, and
 * MasterPage embeds that tree for main menu 1. Each action opens its own DashboardAppDataEntities
 * context and checks permissions by module, item id and operation for User.Identity.Name.
 */
using BLL.Process;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using static BLL.Log.LogManager;
using static BLL.Process.Menu;
using Chart = BLL.Process.Chart;
using Menu = BLL.Process.Menu;
using BLL.Log;

namespace Web.Areas.Charts.Controllers
{
    public class DashboardPageController : Controller
    {
        /// <summary>
        /// Renders the page for menuId, or writes a plain message and returns null when no menu row
        /// exists. The load time is measured from entry to just after the chart list is filtered,
        /// and the view "indexv2" is always used.
        /// </summary>
        [Log]
        public ActionResult Index(int menuId)
        {
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            var begin = System.DateTime.Now.Ticks;
            var menu = Menu.GetMenu(menuId);
            if (menu == null)
            {
                Response.Write("منوی مورد نظر شما در سامانه وجود ندارد. لطفا با مدیر سیستم تماس بگیرید.");
                return null;
            }
            // Both tables are enumerated into memory, so the join and the menuId filter run in
            // process and not in the database.
            var db = new EDMs.DashboardAppDataEntities();
            var charts = (from a in
                          from n in db.tbl_Menu_Chart.AsEnumerable()
                          join m in db.tbl_Charts.AsEnumerable()
                          on n.ChartId equals m.Id
                          select new { n, m }
                          where a.n.MenuId == menuId
                          select new
                          {
                              id = a.n.tbl_Charts.Id,
                              type = a.n.tbl_Charts.Type,
                              pageId = a.n.Id,
                              detail = a.n.tbl_Charts.Detail,
                              title = a.m.Name
                          }).ToList();
            // One call checks Read on every chart id at once and returns the permitted ids, and
            // the next line keeps only charts whose id is in that set.
            var authIds = Permissions.HasPermissionForAction((int)Modules.Charts,
                 charts.Select(a => a.id).ToList(),
                 (int)Operations.Read,
                 User.Identity.Name);
            
            charts = charts.Where(m => authIds.Contains(m.id)).ToList();

            if (charts == null || charts.Count == 0)
                ViewBag.js = new HtmlString("[]");
            // Ticks are 100 ns units, so dividing by 10,000 gives milliseconds: 2,500,000 ticks
            // shows as "250 mili".
            var time = System.DateTime.Now.Ticks - begin;
            ViewBag.time = (time / 10000) + " mili";
            ViewBag.pageId = menu.Id;
            // A null Detail is read as "{}", and a missing layout becomes an empty list, so the
            // view always gets a layout array rather than null.
            PageInfo pageInfo = js.Deserialize<BLL.Process.Menu.PageInfo>(menu.Detail ?? "{}");
            pageInfo.layout = pageInfo.layout ?? new List<PageInfo.PageLayout>();
            ViewBag.pageInfo = new HtmlString(js.Serialize(pageInfo));
            // Shows whether the user may rearrange this page, which requires Update on the page
            // itself.
            ViewBag.arrangePer = Permissions.HasPermissionForAction((int)Modules.Pages, menuId, (int)Operations.Update, User.Identity.Name);
            Users.ResetGlobalVariables(User.Identity.Name);

           
            // Each chart's Detail JSON is cut down to four keys, and a missing key is sent as
            // null. For example, {"chartProp":{...},"other":1} becomes
            // {"chartProp":{...},"calculatedFields":null,"dataType":null,"combo":null}.
            charts = charts.Select(m =>
            {
                var detail = js.Deserialize<IDictionary<string, dynamic>>(m.detail);

                return new
                {
                    id = m.id,
                    type = m.type,
                    pageId = m.pageId,
                    detail = js.Serialize(new
                    {
                        chartProp = detail.ContainsKey("chartProp") ? detail["chartProp"] : null,
                        calculatedFields = detail.ContainsKey("calculatedFields") ? detail["calculatedFields"] : null,
                        dataType = detail.ContainsKey("dataType") ? detail["dataType"] : null,
                        combo = detail.ContainsKey("combo") ? detail["combo"] : null
                    }),
                    title = m.title
                };
            }).ToList();
            ViewBag.js = js.Serialize(charts);
             return View("indexv2");
        }

        /// <summary>
        /// Deletes one kind of item per call, chosen by which id is not -1: menuId first, then
        /// menuCategory, then mainMenu. If no branch returns a row, it answers {result:false}.
        /// </summary>
        [HttpPost, Log]
        public JsonResult deleteMenu(int menuId = -1, int menuCategory = -1, int mainMenu = -1, bool deletePermanent = false)
        {
            var db = new EDMs.DashboardAppDataEntities();
            var routeInfo = GetRouteInfo(this);
            if (menuId != -1)
            {
                // Delete on the page is checked before anything is read or changed.
                Permissions.HasPermissionForActionWithException((int)Modules.Pages, menuId, (int)Operations.Delete, User.Identity.Name, routeInfo);
                // A permanent delete removes the menu row, its stored messages and logs it.
                // Otherwise only the link between the menu and the given category is removed, and
                // the menu row stays.
                if (deletePermanent)
                {
                    var menu = db.tbl_Menus.Find(menuId);
                    db.tbl_Menus.Remove(menu);
                    db.SaveChanges();

                    BLL.Language.Messages.DeleteMessages((int)BLL.Language.Messages.Section.Page, menuId);

                    BLL.Log.LogManager.Instance.Log(this, "Menu", "Delete", "Ok", menu.Name, "Delete Permanent");
                    return Json(menu);
                }
                else
                {
                    // With menuCategory left at -1 no link can match, so this path falls through
                    // to {result:false}.
                    var deleteMenuCategory = db.tbl_Menu_MenuCategory.FirstOrDefault(m => m.MenuCategoryId == menuCategory && m.MenuId == menuId);
                    if (deleteMenuCategory != null)
                    {
                        db.tbl_Menu_MenuCategory.Remove(deleteMenuCategory);
                        db.SaveChanges();
                        return Json(new
                        {
                            MenuId = deleteMenuCategory.MenuId,
                            MenuCategoryId = deleteMenuCategory.MenuCategoryId
                        });
                    }
                }
            }
            else
            {
                if (menuCategory != -1)
                {
                    // Removing a category uses the Divider module, and removing a main menu uses
                    // the MainMenu module, each checked for Delete on that id.
                    Permissions.HasPermissionForActionWithException((int)Modules.Divider, menuCategory, (int)Operations.Delete, User.Identity.Name, routeInfo);
                    var menuCate = db.tbl_MenuCategories.Find(menuCategory);
                    db.tbl_MenuCategories.Remove(menuCate);
                    db.SaveChanges();

                    BLL.Language.Messages.DeleteMessages((int)BLL.Language.Messages.Section.Divider, menuCategory);

                    return Json(menuCate);
                }
                else if (mainMenu != -1)
                {
                    Permissions.HasPermissionForActionWithException((int)Modules.MainMenu, mainMenu, (int)Operations.Delete, User.Identity.Name, routeInfo);
                    var mainMenuTbl = db.tbl_MainMenus.Find(mainMenu);
                    db.tbl_MainMenus.Remove(mainMenuTbl);
                    db.SaveChanges();

                    BLL.Language.Messages.DeleteMessages((int)BLL.Language.Messages.Section.MainMenu, mainMenu);

                    return Json(mainMenuTbl);
                }
            }

            return Json(new { result = false });
        }

        /// <summary>
        /// Creation and permission handling are left to Menu.addMenu. When menuCategory is given,
        /// the returned object is treated as a tbl_Menus row and cut down to Id, Name, link and
        /// child=true. Otherwise it is returned as it came back, and the page/divide/menu flags are
        /// always true.
        /// </summary>
        [HttpPost, Log]
        public JsonResult addMenu(string menuName, string menulink, int menuCategory = -1, int mainMenu = -1, bool isDashboardPage = false)
        {
            var routeInfo = GetRouteInfo(this);
            var resultObj = BLL.Process.Menu.addMenu(menuName, menulink, menuCategory, mainMenu, isDashboardPage, User.Identity.Name, routeInfo);
            dynamic obj = resultObj;
            if (menuCategory != -1)
            {
                var menu = ((EDMs.tbl_Menus)resultObj);
                obj = new
                {
                    Id = menu.Id,
                    Name = menu.Name,
                    link = menu.Link,
                    child = true
                };
            }

            return Json(new
            {
                result = obj,
                page = true,
                divide = true,
                menu = true
            });
        }

        /// <summary>
        /// Renames a page, category or main menu, chosen in that order by the first id that is not
        /// -1. It also stores the new name as a message in the user's language.
        /// </summary>
        [HttpPost, Log]
        public JsonResult editMenu(string menuName, int menuId = -1, int menuCategory = -1, int mainMenu = -1)
        {
            if (string.IsNullOrEmpty(menuName))
            {
                throw new SolmerioException("خطا!", "نام منو نمی تواند خالی باشد");
            }
            // Trimming happens after the empty check, so " Sales " is stored as "Sales".
            menuName = menuName.Trim();
            var routeInfo = GetRouteInfo(this);
            // The language comes from the user's Detail. It falls back to 0 when the user, the
            // detail or its Language is null.
            int language = Users.UsersDetail.Decode(Users.getUserByUsername(User.Identity.Name)?.Detail)?.Language ?? 0;
            if (menuId != -1)
            {
                Permissions.HasPermissionForActionWithException((int)Modules.Pages, menuId, (int)Operations.Update, User.Identity.Name, routeInfo);
                var result = BLL.Process.Menu.EditMenu(menuName, menuId, routeInfo);
                BLL.Language.Messages.SetMessage(language, (int)BLL.Language.Messages.Section.Page, menuId, menuName);
                return Json(result);
            }
            else if (menuCategory != -1)
            {
                Permissions.HasPermissionForActionWithException((int)Modules.Divider, menuCategory, (int)Operations.Update, User.Identity.Name, routeInfo);
                var result = BLL.Process.MenuCategory.Edit(menuName, menuCategory, routeInfo);
                BLL.Language.Messages.SetMessage(language, (int)BLL.Language.Messages.Section.Divider, menuCategory, menuName);
                return Json(result);
            }
            else if (mainMenu != -1)
            {
                Permissions.HasPermissionForActionWithException((int)Modules.MainMenu, mainMenu, (int)Operations.Update, User.Identity.Name, routeInfo);
                // Unlike the page and category edits, the main menu edit is not given routeInfo.
                var result = BLL.Process.MainMenu.Edit(menuName, mainMenu);
                BLL.Language.Messages.SetMessage(language, (int)BLL.Language.Messages.Section.MainMenu, mainMenu, menuName);
                return Json(result);
            }
            return Json(new { result = false });

        }

        /// <summary>
        /// Saves order and layout into the page's Detail JSON and overwrites only the parts that
        /// were sent. order replaces chartsOrder, pageLayout replaces pageLayout, and
        /// chartsPosition only counts together with a media value other than -1.
        /// </summary>
        [HttpPost, Log]
        public JsonResult SetChartsOrder(int pageId, string[][] order = null, string pageLayout = null, int media = -1, int maxCol = 12, List<PageInfo.ChartPositios> chartsPosition = null)
        {
            // Without Update on the page nothing is read or written, and a permission message is
            // returned.
            if (Permissions.HasPermissionForAction((int)Modules.Pages, pageId, (int)Operations.Update, User.Identity.Name))
            {
                try
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var db = new EDMs.DashboardAppDataEntities();
                    var page = db.tbl_Menus.Find(pageId);
                    var detail = js.Deserialize<PageInfo>(page.Detail ?? "{}");
                    if (order != null)
                        detail.chartsOrder = order;
                    if (chartsPosition != null && media != -1)
                    {
                        if (detail.layout == null)
                            detail.layout = new List<PageInfo.PageLayout>();
                        // A layout entry is kept per media value. If media 2 has no entry, one is
                        // added with the given positions and maxCol (12 by default). If it exists,
                        // its positions and maxCol are replaced and other media entries are
                        // untouched.
                        var existingLayout = detail.layout.Where(n => n.media == media).FirstOrDefault();
                        if (existingLayout == null)
                            detail.layout.Add(new PageInfo.PageLayout
                            {
                                media = media,
                                chartsPosition = chartsPosition,
                                maxCol = maxCol
                            });
                        else
                        {
                            existingLayout.chartsPosition = chartsPosition;
                            existingLayout.maxCol = maxCol;
                        }
                    }

                    if (pageLayout != null)
                        detail.pageLayout = pageLayout;

                    page.Detail = js.Serialize(detail);

                    // The sign is computed after Detail is replaced, so it comes from the entity
                    // as it will be saved.
                    page.Sign = BLL.Security.Integrity.Instance.CalcSign(page);

                    db.SaveChanges();
                    return Json(new { result = true });
                }
                catch (Exception e)
                {
                    // Any failure is returned as JSON with the exception message. The stack trace
                    // is included only when the "debug" app setting parses as true, and a missing
                    // setting counts as false.
                    return Json(new
                    {
                        result = false,
                        stack = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["debug"] ?? "false") ? e.StackTrace : null,
                        message = e.Message
                    });
                }
            }

            return Json(new
            {
                result = false,
                msg = "شما مجوزهای لازم را ندارید"
            });
        }

        /// <summary>
        /// Lists charts of one type, or of all types when type is -1. Only charts the user may read
        /// are returned, checked in one call over all ids.
        /// </summary>
        [HttpPost, Log]
        public JsonResult getChartList(int type = -1)
        {
            var db = new EDMs.DashboardAppDataEntities();
            var charts = (from c in db.tbl_Charts.AsEnumerable()
                          where type == -1 || c.Type == type
                          select new
                          {
                              Id = c.Id,
                              Name = c.Name,
                              Type = c.Type,
                              UniqueName = c.Uniquename
                          }).ToList();


            var authCharts = Permissions.HasPermissionForAction((int)Modules.Charts,
                   charts.Select(m => m.Id).ToList(),
                   (int)Operations.Read, User.Identity.Name);

            var authChartslist = charts.Where(m => authCharts.Contains(m.Id)).ToList();

            return Json(authChartslist);
        }

        /// <summary>
        /// The user needs the Charts functional permission and Update on the target page. The
        /// response carries both the new link row id (ChartInPageId) and the chart's own id, type
        /// and detail.
        /// </summary>
        [HttpPost, Log]
        public JsonResult addChartToPage(int chartId, int pageId)
        {
            BLL.Log.LogManager.RouteInfo routeInfo = BLL.Log.LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)Modules.Charts, User.Identity.Name, routeInfo);
            Permissions.HasPermissionForActionWithException((int)Modules.Pages, pageId, (int)Operations.Update, User.Identity.Name, routeInfo);
            var data = Chart.addChartToPage(chartId, pageId, routeInfo);
            return Json(new
            {
                ChartId = data.ChartId,
                type = data.tbl_Charts.Type,
                isCustom = data.tbl_Charts.IsCustom,
                ChartInPageId = data.Id,
                detail = data.tbl_Charts.Detail,
                Title = data.tbl_Charts.Name
            });
        }

        /// <summary>
        /// Returns a chart's fields only when the user has the Pages functional permission and Read
        /// on that chart. Otherwise it answers AccessDenied without reading the chart.
        /// </summary>
        [HttpPost, Log]
        public JsonResult getChartDetails(int chartId)
        {
            bool hasFun = Permissions.HasFunctionalPermission((int)Modules.Pages, User.Identity.Name);
            bool hasPerm = Permissions.HasPermissionForAction((int)Modules.Charts, chartId, (int)Operations.Read, User.Identity.Name);
            if (hasFun && hasPerm)
            {
                var chart = new EDMs.DashboardAppDataEntities().tbl_Charts.Find(chartId);
                return Json(new
                {
                    Id = chart.Id,
                    Type = chart.Type,
                    IsCustom = chart.IsCustom,
                    Detail = chart.Detail,
                    Name = chart.Name
                });
            }
            else
                return Json(new
                {
                    result = false,
                    msg = "AccessDenied!"
                });
        }

        /// <summary>
        /// Unlinks a chart from the page after an Update check and sends two notifications for the
        /// page. The first is a LinkedChart event marked IsAdd = false, and the second is a
        /// Dashboard event. Both carry the result of the removal, and the response is true when
        /// that result is not 0.
        /// </summary>
        [HttpPost, Log]
        public JsonResult removeChartFromPage(int ChartInPageId, int pageId)
        {
            var routeInfo = GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException((int)Modules.Pages, pageId, (int)Operations.Update, User.Identity.Name, routeInfo);
            var result = Chart.removeChartToPage(ChartInPageId, pageId);
            NotificationEventManager.Instance.notifyEvent(pageId,
                NotificationEventManager.EventType.LinkedChart,
                new NotificationEventManager.GetDashboardMessage(pageId, result) { IsAdd = false }, routeInfo);
            NotificationEventManager.Instance.notifyEvent(pageId,
                NotificationEventManager.EventType.Dashboard,
                new NotificationEventManager.GetDashboardMessage(pageId, result), routeInfo);
            return Json(result != 0);
        }

        /// <summary>
        /// Builds the menu tree for main menu id as a JSON string. The top-level editable flag is
        /// true only for a main menu of Type 2 when the user has MenuManagement. An empty category
        /// list gives result:false with that flag.
        /// </summary>
        public string MenuCategories(int id)
        {
            var js = new System.Web.Script.Serialization.JavaScriptSerializer();
            var menuCategories = MenuCategory.List(id);
            var type = new EDMs.DashboardAppDataEntities().tbl_MainMenus.Find(id).Type;
            bool Editable = (type == 2 && Permissions.HasFunctionalPermission((int)Modules.MenuManagement, User.Identity.Name));
            if (menuCategories == null || menuCategories.Count == 0)
                return js.Serialize(new
                {
                    result = false,
                    editable = Editable
                });
            // This one-element list only fixes the anonymous element type so rows can be added
            // later, and it is cleared right away.
            var data = new[]
            {
                new
                {
                    mbox = menuCategories[0],
                    editable = false,
                    divide = false,
                    page = false,
                    menus = new[]
                    {
                        new
                        {
                            menu = new EDMs.tbl_Menus(),
                            edit = false,
                            delete = false
                        }
                    }.ToList()
                }
            }.ToList();
            data.Clear();
            foreach (var mc in menuCategories)
            {
                var page = false;
                var edit = false;
                var delete = false;
                bool editable = false;
                // Category Type 2 is shown when the user has PagesManagement and Type 1 when the
                // user has Charts. Type 3 is checked per item for Read, Delete and Update on the
                // Divider module, and only Type 3 can set edit, delete or editable. Any other type
                // is never shown.
                if (mc.Type == 2)
                    page = Permissions.HasFunctionalPermission((int)Modules.PagesManagement, User.Identity.Name);
                else if (mc.Type == 1)
                    page = Permissions.HasFunctionalPermission((int)Modules.Charts, User.Identity.Name);
                else if (mc.Type == 3)
                {
                    page = Permissions.HasPermissionForAction((int)Modules.Divider, mc.Id, (int)Operations.Read, User.Identity.Name);
                    delete = Permissions.HasPermissionForAction((int)Modules.Divider, mc.Id, (int)Operations.Delete, User.Identity.Name);
                    edit = Permissions.HasPermissionForAction((int)Modules.Divider, mc.Id, (int)Operations.Update, User.Identity.Name);
                    editable = Permissions.HasFunctionalPermission((int)Modules.MenuManagement, User.Identity.Name);
                }

                // Categories that pass are expanded. A category with no visible menus is still
                // added, with an empty menus list.
                if (page)
                {
                    var rows = Menu.List(mc.Id);
                    // Same typed-then-cleared pattern as above, for the inner menu rows.
                    var innerRows = new[]
                        {
                            new
                            {
                                menu = new EDMs.tbl_Menus(),
                                edit = false,
                                delete = false
                            }
                        }.ToList();
                    innerRows.Clear();
                    foreach (var menu in rows)
                    {
                        // page is reused for each menu, so every menu is decided on its own
                        // permissions and not on its category's.
                        page = false;
                        var menuEdit = false;
                        var menuDelete = false;
                        // Menu Types 2 and 3 need PagesManagement and Type 1 needs Charts. Type 4
                        // needs Read on the page and takes edit and delete from Update and Delete
                        // on that page. Only Type 4 rows can have edit or delete set to true.
                        if (menu.Type == 3 || menu.Type == 2)
                            page = Permissions.HasFunctionalPermission((int)Modules.PagesManagement, User.Identity.Name);
                        else if (menu.Type == 1)
                            page = Permissions.HasFunctionalPermission((int)Modules.Charts, User.Identity.Name);
                        else if (menu.Type == 4)
                        {
                            page = Permissions.HasPermissionForAction((int)Modules.Pages, menu.Id, (int)Operations.Read, User.Identity.Name);
                            menuEdit = Permissions.HasPermissionForAction((int)Modules.Pages, menu.Id, (int)Operations.Update, User.Identity.Name);
                            menuDelete = Permissions.HasPermissionForAction((int)Modules.Pages, menu.Id, (int)Operations.Delete, User.Identity.Name);
                        }

                        if (page)
                            innerRows.Add(new
                            {
                                menu = menu,
                                edit = menuEdit,
                                delete = menuDelete
                            });
                    }

                    // divide is filled from the category's Update result and page from its Delete
                    // result.
                    data.Add(new
                    {
                        mbox = mc,
                        editable = editable,
                        divide = edit,
                        page = delete,
                        menus = innerRows
                    });
                }
            }

            return js.Serialize(new
            {
                result = true,
                data = data,
                editable = Editable
            });
        }

        /// <summary>
        /// Always selects main menu 1 and embeds its tree JSON as raw HTML for the view.
        /// </summary>
        public ActionResult MasterPage()
        {
            ViewBag.SelectedId = 1;
            ViewBag.MenuCategories = new HtmlString(MenuCategories(1));
            return View();
        }
    }
}
