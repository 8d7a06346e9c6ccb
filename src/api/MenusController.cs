/*
 * Serves the dashboard menu API for menus of Type 4. It lists them filtered by the caller's
 * per-object permissions, loads one for editing, and saves, deletes, duplicates and reorders them.
 * It also builds the main-menu navigation tree with add, edit and delete flags. Each action opens
 * its own DashboardAppDataEntities context and identifies the caller only through
 * User.Identity.Name, which it passes to Permissions for every check. Listing actions filter in
 * two passes: first on menu permission, then on permission for the parent category. The nested
 * Model carries a menu from GetMenu to the client and back into save, and validates its own fields
 * before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Process.NotificationMnagaer;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using static Web.WebApiConfig;
using static BLL.Security.Permissions;
using static BLL.Security.Users;

namespace Web.api
{
    /// <summary>
    /// The controller holds no instance state, so nothing is cached between requests and each
    /// action reloads what it needs.
    /// </summary>
    public class MenusController : ApiController
    {
        /// <summary>
        /// Returns Type 4 menus the caller may view, or may edit when JustEdit is true, each with
        /// its category, main menu and permission entry. A menu linked to several categories comes
        /// back once per link, because the left joins give one row per tbl_Menu_MenuCategory row.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(bool JustEdit = false)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // The left joins keep menus that have no category link, and for those rows parent,
                // parentId, app and appId come back null. The column aliases must match QueryModel
                // property names for SqlQuery to map them.
                var menus = db.Database.SqlQuery<QueryModel>(@"SELECT m.Id id, m.Name name, mc.Name parent, mc.Id parentId, m.[Order] [order]
	                                                                  ,mc.[Order] parentOrder, mm.Id appId, mm.Name app, m.UpdateDate updateDate
                                                                FROM dbo.tbl_Menus  m 
                                                                     LEFT JOIN dbo.tbl_Menu_MenuCategory m_mc ON m.Id = m_mc.MenuId
                                                                     LEFT JOIN dbo.tbl_MenuCategories mc ON m_mc.MenuCategoryId = mc.Id
                                                                     LEFT JOIN dbo.tbl_MainMenus mm ON mc.MainMenuId = mm.Id
                                                                where m.[Type] = 4 
                                                                order by mm.id, mc.[Order], m_mc.[Order]").ToList();

                // One bulk permission lookup covers every menu id, and the filters below search
                // this list by Id. A menu with no entry counts as not permitted, because the
                // null-conditional comparison with true gives false.
                var auth = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.menu, menus.Select(m => m.id).ToList(), User.Identity.Name);

                // Example: a menu whose entry has ViewPermission true and EditPermission false is
                // kept when JustEdit is false and dropped when JustEdit is true.
                var menusWithPer =
                   menus.Where(m => !JustEdit ?
                                     auth.FirstOrDefault(p => p.Id == m.id)?.ViewPermission == true :
                                     auth.FirstOrDefault(p => p.Id == m.id)?.EditPermission == true)
                        .Select(m => new
                        {
                            m.id,
                            m.name,
                            m.parent,
                            m.parentId,
                            m.order,
                            m.parentOrder,
                            per = auth.FirstOrDefault(p => p.Id == m.id),
                            updateDate = CommonUtils.getTimeStamp(m.updateDate),
                            m.app,
                            m.appId
                        }).ToList();

                // Only positive category ids go to the category check, and an id repeats when
                // several menus share that category.
                var parentIds = menusWithPer
                      .Where(m => m.parentId != null && m.parentId > 0)
                      .Select(m => m.parentId.Value).ToList();

                // Gets back the categories from parentIds on which the caller holds View, or Edit
                // when JustEdit is set.
                var cat = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.category, parentIds, JustEdit ? (int)PermissionType.Edit : (int)PermissionType.View, User.Identity.Name);

                // Rows without a category pass this filter; rows whose category is missing from
                // cat are removed.
                menusWithPer = menusWithPer.Where(m => (m.parentId == null || cat.Contains(m.parentId.Value))).ToList();

                return Ok(menusWithPer);
            }
        }

        /// <summary>
        /// Loads one Type 4 menu for the editor. A missing id and a caller without EditPermission
        /// both end in a plain Exception, not in a not-found or forbidden result.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetMenu(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var menu = db.tbl_Menus.FirstOrDefault(m => m.Type == 4 && m.Id == id);
                if (menu == null)
                    throw new Exception("invalid id");

                // Only one id is asked for, so the first entry is read. An empty result fails the
                // check in the same way as EditPermission false.
                var per = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.menu, new List<int>() { menu.Id }, User.Identity.Name);
                if (per.FirstOrDefault()?.EditPermission != true)
                    throw new Exception("Access Denied");

                // The Model constructor opens its own context to read role actions and
                // notification settings.
                var model = new Model(menu);

                // Tells the editor whether the metadata fields that Model.validate enforces are
                // required under the current license.
                var dataSourceMetadata = ClientLicenseManager.GetInstance(false).License.DatasourceMetadata;

                var routeInfo = LogManager.GetRouteInfo(this);

                // Reports whether the stored Sign matches the menu as loaded; save recomputes Sign
                // with CalcSign every time it writes.
                var signed = BLL.Security.Integrity.Instance.CheckSign(menu, routeInfo);

                return Ok(new
                {
                    menu = model,
                    dataSourceMetadata,
                    signed
                });
            }
        }


        /// <summary>
        /// Listing for mobile clients. It reads menus through entity navigation instead of raw SQL
        /// and keeps only the first category link of each menu. The response also carries the app
        /// version, the custom chart version and CDN data.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetMobile(bool JustEdit = false)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Loads every Type 4 row; the projection below walks navigation properties on each
                // loaded entity.
                var menus = db.tbl_Menus.Where(m => m.Type == 4).ToList();

                var auth = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.menu, menus.Select(m => m.Id).ToList(), User.Identity.Name);

                // Uses the same view-or-edit choice as Get. parent, parentId and parentOrder come
                // from the first category link only and are null when the menu has no link.
                var menusWithPer =
                   menus.Where(m => !JustEdit ?
                                     auth.FirstOrDefault(p => p.Id == m.Id)?.ViewPermission == true :
                                     auth.FirstOrDefault(p => p.Id == m.Id)?.EditPermission == true)
                        .Select(m => new
                        {
                            m.Id,
                            m.Name,
                            parent = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Name,
                            parentId = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Id,
                            m.Order,
                            parentOrder = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Order,
                            per = auth.FirstOrDefault(p => p.Id == m.Id)
                        }).ToList();

                var parentIds = menusWithPer.Where(m => m.parentId != null)
                      .Select(m => m.parentId.Value).ToList();

                var cat = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.category, parentIds, JustEdit ? (int)PermissionType.Edit : (int)PermissionType.View, User.Identity.Name);

                // A menu without a category maps to 0 here, so it is kept only when cat contains
                // 0.
                menusWithPer = menusWithPer.Where(m => cat.Contains(m.parentId ?? 0)).ToList();

                var version = CommonUtils.getVersion();
                var customChart = CommonUtils.getCustomChartVersion();
                var cdn = CommonUtils.getCdn();

                return Ok(new
                {
                    menus = menusWithPer,
                    customChart,
                    version,
                    cdn
                });
            }
        }

        /// <summary>
        /// This overload passes ParentId and 0 to getObjectPemissions instead of the caller's name.
        /// It keeps every Type 4 menu whose id appears in the returned list, with parent data taken
        /// from the first category link.
        /// </summary>
        public IHttpActionResult Get(int ParentId)
        {
            var db = new DashboardAppDataEntities();

            var menus = db.tbl_Menus.Where(m => m.Type == 4).ToList();

            var auth = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.menu, menus.Select(m => m.Id).ToList(),
                 new List<int>() { ParentId }, 0);

            var menusWithPer =
               menus.Where(m => auth.Select(n => n.Id).Contains(m.Id)).Select(m => new
               {
                   m.Id,
                   m.Name,
                   parent = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Name,
                   parentId = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Id,
                   m.Order,
                   parentOrder = m.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Order,
                   per = auth.FirstOrDefault(p => p.Id == m.Id)
               }).ToList();

            return Ok(menusWithPer);
        }

        /// <summary>
        /// Creates a menu when model.id is 0 and otherwise updates the existing one. It then syncs
        /// category links, signature, localised name, role actions and notification rules, and
        /// returns the model with id filled in. A failing validate throws its message before the
        /// database is touched.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public Model save(Model model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            if (!model.validate())
                throw new Exception(model.message());

            using (var db = new DashboardAppDataEntities())
            {
                var user = Users.getUserByUsername(User.Identity.Name, db);

                tbl_Menus menu;

                // For a new menu this stays a default Model whose active is false. So the check at
                // the end fires Activated when a new menu is saved as active.
                var oldModel = new Model();

                if (model.id == 0)
                {
                    menu = new tbl_Menus();
                    menu.Type = 4;
                    db.tbl_Menus.Add(menu);

                    // The check runs after the new entity is added to the context but before any
                    // SaveChanges, so a denied caller throws and nothing is written.
                    Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Dashboard, User.Identity.Name, routeInfo);
                }
                else
                {
                    // Find returns null for an unknown id, and the Model constructor on the next
                    // line then throws.
                    menu = db.tbl_Menus.Find(model.id);

                    // Snapshot of the stored state taken before any field is overwritten; the end
                    // of save uses it to detect a change of active.
                    oldModel = new Model(menu);

                    // Adds a tbl_Versions row with Action 0 that holds the pre-edit menu as JSON.
                    // It is stored by the first SaveChanges below together with the updated
                    // fields.
                    var createVersion = new tbl_Versions();
                    db.tbl_Versions.Add(createVersion);
                    createVersion.Action = 0;
                    createVersion.Type = (int)OBJECTPERMISIION_OBJECTTYPE.menu;
                    createVersion.ObjectId = menu.Id;
                    createVersion.security_Users = user;
                    createVersion.date = DateTime.Now;
                    createVersion.Content = JsonConvert.SerializeObject(new Model(menu));

                    // Edit permission on this menu is required. As in the new-menu branch, the
                    // throw comes before anything is saved.
                    Permissions.HasPermissionForActionWithException((int)OBJECTPERMISIION_OBJECTTYPE.menu, model.id, (int)PermissionType.Edit, User.Identity.Name, routeInfo);
                }

                menu.Name = model.name;
                menu.UpdateDate = DateTime.Now;
                menu.Purpose = model.purpose;
                menu.BusinessBranch = model.businessBranch;
                menu.BusinessSubBranch = model.businessSubBranch;
                menu.Analyst = model.analyst;
                menu.Active = model.active;
                menu.showTitle = model.showTitle;
                menu.showTitleFullscreen = model.showTitleFullscreen;
                menu.ShowWhenInactive = model.showWhenInactive;
                menu.UpdateDate = DateTime.Now;

                // Materialised before any change so the diff compares against the stored links.
                // Example: stored {3,5} and requested {5,8} give forDelete {3} and forInsert {8}.
                List<int> curentCategories = menu.tbl_Menu_MenuCategory.Select(m => m.MenuCategoryId).ToList();

                // Except is deferred, so both sets are computed when enumerated below. Except
                // returns distinct values, so a category repeated in parentIds yields one link.
                // parentIds must not be null, because Except throws ArgumentNullException for a
                // null argument.
                IEnumerable<int> forDelete = curentCategories.Except(model.parentIds);
                IEnumerable<int> forInsert = model.parentIds.Except(curentCategories);

                // This first save gives a new menu its Id, which the link rows below need as
                // MenuId. It also stores the version row and the field changes.
                db.SaveChanges();

                // Removes only this menu's links whose category is no longer requested.
                db.tbl_Menu_MenuCategory.Where(m => forDelete.Contains(m.MenuCategoryId) && m.MenuId == menu.Id).ToList()
                    .ForEach(m => db.tbl_Menu_MenuCategory.Remove(m));

                // New links start at Order 0 until ChangeMenuOrder assigns positions.
                forInsert.Select(m => new tbl_Menu_MenuCategory()
                {
                    MenuCategoryId = m,
                    Order = 0,
                    MenuId = menu.Id
                }).ToList().ForEach(item => db.tbl_Menu_MenuCategory.Add(item));

                // The signature is computed from the updated entity and stored by the second
                // SaveChanges; GetMenu compares against it through CheckSign.
                menu.Sign = BLL.Security.Integrity.Instance.CalcSign(menu);
                
                db.SaveChanges();

                // Stores menu.Name as the Page-section message in the caller's language, falling
                // back to language 0 when the user or its detail is missing. MenuCategories reads
                // these messages to localise item names.
                BLL.Language.Messages.SetMessage(
                    UsersDetail.Decode(Users.getUserByUsername(User.Identity.Name)?.Detail)?.Language ?? 0, (int)BLL.Language.Messages.Section.Page,
                    menu.Id, menu.Name);

                // Role actions are sent as action-id strings, so action 3 on role 12 becomes 3-12.
                Permissions.AddRoleActios(model.rolesAction.Select(m => m.action + "-" + m.id).ToList(), menu.Id, (int)OBJECTPERMISIION_OBJECTTYPE.menu);

                // All notification rules for this menu are cleared first, so saving with
                // notifications disabled leaves none registered.
                NotificationEventManager.Instance.ClearEvents(menu.Id);

                if (model.notifications?.enable == true)
                {
                    model.notifications?.items?.ForEach(item =>
                    {
                        NotificationEventManager.Instance.RegisterNotify(NotificationEventManager.ObjectType.Dasboard, menu.Id, item);
                    });
                }

                // Events fire only when active differs from the snapshot; an unchanged flag sends
                // nothing.
                if (model.active != oldModel.active && model.active)
                {
                    NotificationEventManager.Instance.notifyEvent(menu.Id, NotificationEventManager.EventType.Activated,
                        new NotificationEventManager.GetDashboardMessage(menu.Id, 0), routeInfo);
                }


                if (model.active != oldModel.active && !model.active)
                {
                    NotificationEventManager.Instance.notifyEvent(menu.Id, NotificationEventManager.EventType.Deactivated,
                        new NotificationEventManager.GetDashboardMessage(menu.Id, 0), routeInfo);
                }

                // Returns the posted model with the new or existing id; no other field is re-read
                // from the database.
                model.id = menu.Id;

                return model;
            }
        }

        /// <summary>
        /// Hands the whole deletion of the listed ids to Menu.Delete along with the route info, and
        /// returns its result as is.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult Delete(List<int> ids)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            return Ok(Menu.Delete(ids, routeInfo));
        }

        /// <summary>
        /// Builds the navigation tree for one main menu: its categories, each with the items the
        /// caller may see, add, edit and delete flags, the default page, admin access and license
        /// expiry. Main menus of Type 2 use bulk per-object permissions. All others decide each
        /// category and item by its Type, using functional permissions and license features.
        /// </summary>
        [HttpGet]
        public IHttpActionResult MenuCategories(int id)
        {
            // Elapsed milliseconds are added to check at labelled points; only the final
            // non-Type-2 response returns the list.
            var stp = new Stopwatch();
            stp.Start();

            List<string> check = new List<string>();

            var routeInfo = LogManager.GetRouteInfo(this);

            check.Add($"1.1={stp.ElapsedMilliseconds}");
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.MenuCategories, User.Identity.Name, routeInfo);
            check.Add($"1.2={stp.ElapsedMilliseconds}");
            var db = new DashboardAppDataEntities();
            var user = Users.getUserByUsername(User.Identity.Name);
            check.Add($"1.3={stp.ElapsedMilliseconds}");

            // When no user is found, the action returns null instead of an error response.
            if (user == null)
                return null;

            // def holds the default main menu at index 0 and the default menu at index 1.
            var def = Users.getDefaultPage(user);
            check.Add($"1.4={stp.ElapsedMilliseconds}");
            var defaultMainMenu = def[0];
            var defaultMenu = def[1];

            var accessAdminMenu = Permissions.showAdminMenu(user, db);
            check.Add($"1={stp.ElapsedMilliseconds}");
            var details = UsersDetail.Decode(user.Detail);

            // An unknown id falls back to the first main menu of Type 2, and id is replaced so the
            // category lookup uses that menu.
            var mainmenu = db.tbl_MainMenus.Find(id);

            if (mainmenu == null)
            {
                mainmenu = db.tbl_MainMenus.FirstOrDefault(m => m.Type == 2);
                id = mainmenu.Id;
            }

            check.Add($"2={stp.ElapsedMilliseconds}");

            var cats = MenuCategory.List(id);

            // Language 0 is used when the user has no decodable detail.
            var lang = details?.GetLanguage() ?? 0;

            check.Add($"3={stp.ElapsedMilliseconds}");

            // Left join with tbl_Messages on id, Divider section and language: a translated
            // message replaces the category name, otherwise c.Name stays. Example: category 9 with
            // a Divider message in language 1 shows that message to a language-1 user and its
            // stored name to everyone else.
            var categories = (from c in cats
                       join m in db.tbl_Messages
                           on new { id = c.Id, t = (int)BLL.Language.Messages.Section.Divider, lang }
                      equals new { id = m.ObjectId, t = m.ObjectType, lang = m.Lang } into g1
                       from cm in g1.DefaultIfEmpty()
                       select new
                       {
                           c.Id,
                           mId = c.MainMenuId,
                           name = cm?.Message ?? c.Name,
                           c.Type,
                           sign = true
                       }).ToList();

            // Adding apps and editing the main menu are offered only on Type 2 main menus, and
            // each also needs its functional permission.
            var addNewApp = mainmenu.Type == 2 &&
                Permissions.HasFunctionalPermission((int)FunctionalPermission.Dashboard, User.Identity.Name);

            var editMain = mainmenu.Type == 2 && Permissions.HasFunctionalPermission((int)FunctionalPermission.MainMenu, User.Identity.Name);
            check.Add($"4={stp.ElapsedMilliseconds}");
            // With no categories the response carries cats false and skips the license and item
            // work below.
            if (cats == null || cats.Count == 0)
            {

                return Ok(new
                {
                    cats = false,
                    addNewApp,
                    accessAdminMenu
                });
            }

            // Seeded with one shaped entry that the next line clears, so the list starts empty.
            // Entries added later use the same item, edit, add, delete and items shape.
            var menus = new List<dynamic>
            {
               new
               {
                   item = categories[0],
                   edit = false,
                   add = false,
                   delete = false,
                   items = new List<dynamic>()
                   {
                       new
                        {
                            item = new
                            {

                            },
                            edit = false,
                            delete = false
                        }
                   }
               }
            };
            menus.Clear();

            // Throws when the license is not valid, before any item is built.
            ClientLicenseManager.GetInstance(false)?.ExceptionIfNotValid();

            var endLicence = ClientLicenseManager.GetInstance(false).License.EndTime;

            // Gives whole days left, truncated toward zero, plus one. Example: 2.4 days left gives
            // 3, 0.5 days gives 1, and 1.5 days past the end gives -1 + 1 = 0.
            var licenseLeft = (int)(endLicence - DateTime.Now).TotalDays + 1;

            // Functional permissions 17 and 38 are read once here and reused by the per-type rules
            // below.
            var accessTypeMenu = Permissions.HasFunctionalPermission(17, User.Identity.Name);
            var accessCategoryType = Permissions.HasFunctionalPermission(38, User.Identity.Name);

            check.Add($"5={stp.ElapsedMilliseconds}");
            //access to app and category
            if (mainmenu.Type == 2)
            {
                // Collects ids of all Type 4 menus and of all categories of the category object
                // type. Permissions for them then come from two bulk lookups instead of one call
                // per row.
                var menuId = db.tbl_Menus.Where(m => m.Type == 4)
                    .Select(m => m.Id).ToList();

                var catId = db.tbl_MenuCategories.Where(m => m.Type == (int)OBJECTPERMISIION_OBJECTTYPE.category)
                    .Select(m => m.Id).ToList();

                var menuPer = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.menu,
                    menuId, User.Identity.Name);

                var catPer = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.category, catId, User.Identity.Name);

                // A category with no entry in catPer is skipped together with its items. An entry
                // is enough to show it even when its flags are false.
                foreach (var c in categories)
                {
                    var per = catPer.FirstOrDefault(m => m.Id == c.Id);

                    if (per == null)
                        continue;

                    // Items of the category joined with Page-section messages in the user's
                    // language; a message replaces the stored name when one exists.
                    var items = (from m in BLL.Process.Menu.List(c.Id)
                                 join cm in db.tbl_Messages on
                         new { id = m.Id, t = (int)BLL.Language.Messages.Section.Page, lang = details.GetLanguage() }
                    equals new { id = cm.ObjectId, t = cm.ObjectType, lang = cm.Lang } into g1
                                 from m1 in g1.DefaultIfEmpty()
                                 select new
                                 {
                                     m.Id,
                                     mId = m.MenuCategoryId,
                                     Name = m1?.Message ?? m.Name,
                                     m.Link,
                                     m.Type,
                                     detail = m.Detail,
                                     sign = true,
                                 }).ToList();


                    // sign is set to true for every item above, so this filter keeps all of them.
                    if (ClientLicenseManager.GetInstance(false).License.SecurityCert)
                    {
                        items = items.Where(m => m.sign).ToList();
                    }


                    var appDetail = new List<dynamic>()
                    {
                        new
                        {

                               item = new
                               {

                               },
                               edit = false,
                               delete = false
                        }
                    };

                    appDetail.Clear();
                    foreach (var m in items)
                    {
                        // Items with no entry in menuPer are left out; kept items carry that
                        // entry's edit and delete flags.
                        var menuPermission = menuPer.FirstOrDefault(n => n.Id == m.Id);

                        if (menuPermission == null)
                            continue;

                        appDetail.Add(new
                        {
                            item = new
                            {
                                m.Name,
                                m.Id,
                                m.Link,
                                m.sign
                            },
                            edit = menuPermission.EditPermission,
                            delete = menuPermission.DeletePermission,

                        });
                    }

                    // On a Type 2 main menu, add on a category mirrors its EditPermission.
                    menus.Add(new
                    {
                        item = c,
                        edit = per.EditPermission,
                        add = per.EditPermission,
                        delete = per.DeletePermission,
                        items = appDetail
                    });


                }

                // The Type 2 response includes editMain and defaultMenu but not check, login or
                // admin, which only the other response carries.
                return Ok(new
                {
                    cats = true,
                    defaultMainMenu,
                    defaultMenu,
                    accessAdminMenu,
                    menus,
                    addNewApp,
                    editMain,
                    endLicence = new
                    {
                        leftTime = licenseLeft,
                        endTime = CommonUtils.PersianDateString(endLicence)
                    }
                });

            }

            // Other main menus: a category's add flag comes from its Type. edit, delete and manage
            // are computed only for Type 3 categories and stay false for every other type.
            Permissions.FunctionalPermissionManager manager = new Permissions.FunctionalPermissionManager(User.Identity.Name);

            foreach (var item in categories)
            {
                bool add = false, edit = false, delete = false, manage = false;

                if (item.Type == 2)
                {
                    // The | operator on two bools evaluates both and yields their logical or; a
                    // row in security_RoleAdmins for the user also grants add.
                    add = (accessCategoryType | accessTypeMenu) ||
                        db.security_RoleAdmins.Any(m => m.UserId == user.Id);
                }
                else if (item.Type == 4)
                {
                    add = accessTypeMenu;
                }
                else if (item.Type == 7)
                {
                    add = accessTypeMenu;
                    // Type 7 categories also need the KpiManagement license feature.
                    add = ClientLicenseManager.GetInstance(false).License.KpiManagement && add;
                }
                else if (item.Type == 5)
                {
                    add = accessTypeMenu || manager.HasFunctionalPermission(new[] { 29, 36, 37 }, User.Identity.Name);
                }
                else if (item.Type == 1)
                {

                    add = accessTypeMenu || manager.HasFunctionalPermission(new[] { 9, 11, 12, 1, 3, 4, 5, 7, 8 }, User.Identity.Name);
                }
                else if (item.Type == 6)
                {
                    add = accessTypeMenu || manager.HasFunctionalPermission(new[] { 22, 24, 25 }, User.Identity.Name);
                }
                else if (item.Type == 3)
                {
                    // Type 3 categories use per-object category permissions for view, delete and
                    // edit, while manage needs the Dashboard functional permission.
                    add = accessTypeMenu ||
                        Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.category, item.Id, (int)PermissionType.View, User.Identity.Name);

                    delete = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.category, item.Id, (int)PermissionType.Delete, User.Identity.Name);

                    edit = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.category, item.Id, (int)PermissionType.Edit, User.Identity.Name);

                    manage = manager.HasFunctionalPermission((int)FunctionalPermission.Dashboard, User.Identity.Name);
                }

                // A category the caller may not add to is left out with all its items.
                if (add == false)
                    continue;

                check.Add($"6={stp.ElapsedMilliseconds}");

                // Same localisation join as in the Type 2 branch: a Page-section message in the
                // user's language replaces the item name.
                var items = (from m in BLL.Process.Menu.List(item.Id)
                             join cm in db.tbl_Messages on
                    new { id = m.Id, t = (int)BLL.Language.Messages.Section.Page, lang = details.GetLanguage() }
                equals new { id = cm.ObjectId, t = cm.ObjectType, lang = cm.Lang } into g1
                             from m1 in g1.DefaultIfEmpty()
                             select new
                             {
                                 m.Id,
                                 mId = m.MenuCategoryId,
                                 Name = m1?.Message ?? m.Name,
                                 m.Link,
                                 m.Type,
                                 detail = m.Detail,
                                 sign = true
                             }).ToList();


                var itemInMenu = new List<dynamic>()
                        {
                            new
                            {
                                item = new
                                {

                                },
                                edit = false,
                                delete = false
                            }
                        };

                itemInMenu.Clear();
                check.Add($"7={stp.ElapsedMilliseconds}");
                //کتگوری ها و زیر منوهای داخل هر کدام
                foreach (var menu in items)
                {
                    // add is reused for each item, since the category's own value was already used
                    // by the check above. Only type 4 items set edit and delete, from per-object
                    // menu permissions; every other type shows with both false.
                    add = false;
                    bool menuEdit = false, menuDelete = false;

                    var type = menu.Type;
                    // Each branch grants visibility through functional permissions, and some also
                    // require a license feature. Example: a type 19 item needs permission 17 and
                    // FormWorkflow, so missing either one hides it.
                    if (type == 3 || type == 2 || type == 18)
                    {
                        add = (accessTypeMenu | accessCategoryType) ||
                              db.security_RoleAdmins.Any(m => m.UserId == user.Id);
                    }
                    else if (type == 10 || type == 11 || type == 20 || type == 19)
                    {
                        add = manager.HasFunctionalPermission(17, User.Identity.Name);

                        if (type == 10)
                            add = ClientLicenseManager.GetInstance(false).License.ActiveDirectory && add;

                        if (type == 19)
                            add = ClientLicenseManager.GetInstance(false).License.FormWorkflow && add;

                        if (type == 20)
                            add = ClientLicenseManager.GetInstance(false).License.KpiManagement && add;
                    }
                    else if (type == 1)
                    {
                        add = manager.HasFunctionalPermission(new[] { 1, 3, 4 }, User.Identity.Name);
                    }
                    else if (type == 15)
                    {
                        add = manager.HasFunctionalPermission(new[] { 5, 7, 8 }, User.Identity.Name);
                    }
                    else if (type == 16)
                    {
                        add = ClientLicenseManager.GetInstance(false).License.Theme &&
                              manager.HasFunctionalPermission(new[] { 5, 7, 8 }, User.Identity.Name);
                    }
                    else if (type == 17)
                    {
                        // Type 17 also depends on the eventNotification app setting.
                        add = CommonUtils.AppSettings.eventNotification() &&
                              manager.HasFunctionalPermission(new[] { 17 }, User.Identity.Name);
                    }
                    else if (type == 8)
                    {
                        add = ClientLicenseManager.GetInstance(false).License.CanUseDynamicRelation;
                        add = add && manager.HasFunctionalPermission(new[] { 9, 11, 12 }, User.Identity.Name);
                    }
                    else if (type == 12)
                    {
                        add = manager.HasFunctionalPermission(new[] { 22, 24, 25 }, User.Identity.Name);
                    }
                    else if (type == 5)
                    {
                        add = manager.HasFunctionalPermission(new[] { 9, 11, 12 }, User.Identity.Name);
                    }
                    else if (type == 6 || type == 7 || type == 9)
                    {
                        add = accessTypeMenu;
                    }
                    else if (type == 13)
                    {
                        add = ClientLicenseManager.GetInstance(false).License.CustomChart &&
                              (accessTypeMenu || manager.HasFunctionalPermission(26, User.Identity.Name));
                    }
                    else if (type == 14)
                    {
                        add = ClientLicenseManager.GetInstance(false).License.Log &&
                              (accessTypeMenu || manager.HasFunctionalPermission(29, User.Identity.Name));
                    }
                    else if (type == 4)
                    {
                        add = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.menu, menu.Id, (int)PermissionType.View, User.Identity.Name);


                        menuEdit = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.menu, menu.Id, (int)PermissionType.Edit, User.Identity.Name);


                        menuDelete = Permissions.HasPermissionForAction((int)OBJECTPERMISIION_OBJECTTYPE.menu, menu.Id, (int)PermissionType.Delete, User.Identity.Name);
                    }

                    // Item types not listed above keep add false and are never shown.
                    if (add == false)
                        continue;

                    itemInMenu.Add(new
                    {
                        item = new
                        {
                            menu.Name,
                            menu.Id,
                            menu.Link,
                            menu.sign,
                        },
                        edit = menuEdit,
                        delete = menuDelete
                    });
                }

                // edit is true only with both category Edit and the Dashboard functional
                // permission, while add reflects category Edit alone. Both are false for
                // categories that are not Type 3.
                menus.Add(new
                {
                    item,
                    edit = manage && edit,
                    add = edit,
                    delete,
                    items = itemInMenu
                });
            }

            check.Add($"8={stp.ElapsedMilliseconds}");
            // admin is true when the user has at least one security_RoleAdmins row.
            return Ok(new
            {
                check,
                login = true,
                admin = user?.security_RoleAdmins?.Any() == true,
                defaultMainMenu,
                menus,
                addNewApp,
                endLicence = new
                {
                    leftTime = licenseLeft,
                    endTime = CommonUtils.PersianDateString(endLicence)
                }
            });
        }

        /// <summary>
        /// Reorders categories by handing out their existing Order values in the order of the
        /// posted ids. Example: for ids [5,3], where category 3 has Order 1 and category 5 has
        /// Order 4, the sorted orders are [1,4], so 5 gets 1 and 3 gets 4.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult ChangeMenuCategoryOrder(List<int> list)
        {
            // An empty or missing list counts as success without any permission check.
            if (list == null || list.Count == 0)
            {
                return Json(new
                {
                    succcess = true
                });
            }

            var menuRouteInfo = LogManager.GetRouteInfo(this);

            Permissions.HasFunctionalPermissionWithException(
                (int)FunctionalPermission.MainMenu,
                User.Identity.Name, menuRouteInfo);

            var db = new DashboardAppDataEntities();

            // Sorted by current Order so that order holds the existing positions in ascending
            // order. The values are only permuted among these categories, never renumbered.
            var categories = db.tbl_MenuCategories
                            .Where(m => list.Contains(m.Id))
                            .OrderBy(m => m.Order).ToList();

            var order = categories.Select(m => m.Order).ToList();

            // A posted id with no category row, or a position past the end of order (caused by
            // duplicate or unknown ids), throws inside the try. That position is then skipped and
            // nothing changes for it.
            for (int i = 0; i < list.Count; i++)
            {
                try
                {
                    categories.First(m => m.Id == list[i]).Order = order[i];
                }
                catch (Exception)
                {
                }
            }

            db.SaveChanges();

            return Ok(new
            {
                succcess = true
            });
        }

        /// <summary>
        /// Body of ChangeMenuOrder. list is the target category's menu ids in their new order,
        /// menuId is the moved menu, FromCategoryId is where it was and parentCategoryId is where
        /// it goes.
        /// </summary>
        public class orderModel
        {
            public List<int> list { get; set; }
            public int menuId { get; set; }
            public int parentCategoryId { get; set; }
            public int FromCategoryId { get; set; }
        }

        /// <summary>
        /// Moves a menu to another category when needed, then renumbers every link of the target
        /// category by its position in list.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult ChangeMenuOrder(orderModel model)
        {
            if (model.list == null || model.list.Count == 0)
            {
                return Json(new
                {
                    succcess = true
                });
            }

            var menuRouteInfo = LogManager.GetRouteInfo(this);

            Permissions.HasFunctionalPermissionWithException(
                (int)FunctionalPermission.MainMenu,
                User.Identity.Name, menuRouteInfo);

            var db = new DashboardAppDataEntities();

            var menu = db.tbl_Menus.FirstOrDefault(m => m.Id == model.menuId);
            // Both lookups throw the same SolmerioException text, whether the menu or the category
            // is missing.
            if (menu == null)
                throw new SolmerioException("منو وجود ندارد", "منوی مورد نظر در سیستم وجود ندارد");

            var parentCat = db.tbl_MenuCategories.FirstOrDefault(m => m.Id == model.parentCategoryId);
            if (parentCat == null)
                throw new SolmerioException("منو وجود ندارد", "منوی مورد نظر در سیستم وجود ندارد");

            // When the categories differ, the old link, if any, is removed and a new link is
            // added; with equal ids the links stay as they are.
            if (model.FromCategoryId != model.parentCategoryId)
            {
                var existParent = db.tbl_Menu_MenuCategory.FirstOrDefault(m => m.MenuId == model.menuId &&
                    m.MenuCategoryId == model.FromCategoryId);

                if (existParent != null)
                {
                    db.tbl_Menu_MenuCategory.Remove(existParent);
                }

                db.tbl_Menu_MenuCategory.Add(new tbl_Menu_MenuCategory() 
                {
                    MenuId = model.menuId,
                    MenuCategoryId = model.parentCategoryId
                });
            }

            // Saved first so the new link is in the database and the query below picks it up.
            db.SaveChanges();

            // Order becomes the zero-based index of the link's MenuId in list. Example: list [7,2]
            // gives menu 7 Order 0 and menu 2 Order 1; a menu of this category missing from list
            // gets -1, because FindIndex returns -1.
            db.tbl_Menu_MenuCategory.Where(m => m.MenuCategoryId == model.parentCategoryId).ToList()
                .ForEach(m =>
                {
                    m.Order = model.list.FindIndex(l => l == m.MenuId);
                });

            db.SaveChanges();

            return Ok(new
            {
                succcess = true,
            });
        }

        /// <summary>
        /// Copies a menu into category catId with the caller as owner, along with its role
        /// permissions and clones of the charts the caller may edit. It then rewrites chart
        /// references in Detail and re-signs. Requires functional permission 7 and edit permission
        /// on the source menu. Any later failure is logged as Failed and rethrown as
        /// UserErrorException.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public IHttpActionResult DuplicateMenu(int Id, [FromBody]int catId)
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            Permissions.HasFunctionalPermissionWithException(7, User.Identity.Name, routeInfo);
            Permissions.HasPermissionForActionWithException((int)OBJECTPERMISIION_OBJECTTYPE.menu, Id, (int)PermissionType.Edit, User.Identity.Name, routeInfo);

            try
            {
                var db = new DashboardAppDataEntities();

                var menu = db.tbl_Menus.Find(Id);
                var duplicate = new tbl_Menus();

                // The copy's name is the source name with a fixed suffix appended.
                duplicate.Name = menu.Name + " (تکرار)";
                duplicate.Link = menu.Link;
                // Order is one past the largest Order of all menus, placing the copy after every
                // existing one; a maximum of 41 gives 42.
                duplicate.Order = db.tbl_Menus.Max(o => o.Order) + 1;
                duplicate.Type = menu.Type;
                duplicate.Detail = menu.Detail;
                duplicate.Active = menu.Active;
                duplicate.Analyst = menu.Analyst;
                duplicate.BusinessBranch = menu.BusinessBranch;
                duplicate.BusinessSubBranch = menu.BusinessSubBranch;
                duplicate.CreateDate = DateTime.Now;
                duplicate.Owner = Users.getUserByUsername(User.Identity.Name)?.Id;
                duplicate.Purpose = menu.Purpose;
                duplicate.showTitle = menu.showTitle;
                duplicate.showTitleFullscreen = menu.showTitleFullscreen;
                duplicate.ShowWhenInactive = menu.ShowWhenInactive;
                duplicate.UpdateDate = DateTime.Now;

                var detail = JsonConvert.DeserializeObject<Menu.PageInfo>(menu.Detail ?? "{}");

                duplicate.tbl_Menu_MenuCategory.Add(new tbl_Menu_MenuCategory() { MenuCategoryId = catId });

                db.tbl_Menus.Add(duplicate);

                // This first save assigns duplicate.Id, which the copied permission rows and chart
                // links need.
                db.SaveChanges();

                // The source menu's role permission rows are copied one for one, with only
                // ObjectId changed to the copy.
                var permissions = db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)OBJECTPERMISIION_OBJECTTYPE.menu &&
                                    m.ObjectId == menu.Id).ToList()
                                    .Select(m => new security_PermissionsInRoles()
                                    {
                                        ObjectId = duplicate.Id,
                                        Action = m.Action,
                                        ObjectType = m.ObjectType,
                                        RoleId = m.RoleId
                                    }).ToList();

                db.security_PermissionsInRoles.AddRange(permissions);

                var menuCharts = menu.tbl_Menu_Chart.ToList();

                var permissionCharts = Permissions.getObjectPemissions((int)OBJECTPERMISIION_OBJECTTYPE.chart,
                menuCharts.Select(m => m.ChartId).ToList(), User.Identity.Name);

                // Only charts the caller can edit are cloned; the others are not linked to the
                // copy at all.
                menuCharts.Where(m => permissionCharts.FirstOrDefault(r => r.Id == m.ChartId)?.EditPermission == true)
                    .ToList().ForEach(item =>
                {
                    var chart = BLL.Process.Chart.Clone(item.ChartId, false);
                    var nItem = new tbl_Menu_Chart() { MenuId = duplicate.Id, ChartId = chart.Id };
                    db.tbl_Menu_Chart.Add(nItem);
                    // Saved inside the loop so nItem.Id exists before it is written into Detail.
                    db.SaveChanges();

                    // Detail refers to charts by link row id, both as quoted ID-prefixed keys and
                    // as chartIdPageId values. Example: source link 12 and new link 40 turn "ID12"
                    // into "ID40" and "chartIdPageId":12, into "chartIdPageId":40,.
                    duplicate.Detail = duplicate.Detail?.Replace("\"ID" + item.Id + "\"", "\"ID" + nItem.Id + "\"")
                    .Replace("\"chartIdPageId\":" + item.Id + ",", "\"chartIdPageId\":" + nItem.Id + ",");
                });

                // Signed after Detail holds the new references, so the signature covers the final
                // content.
                duplicate.Sign = BLL.Security.Integrity.Instance.CalcSign(duplicate);

                db.SaveChanges();

                LogManager.Instance.Log(routeInfo, "Menu", "DuplicateMenu", "Ok", null, JsonConvert.SerializeObject(
                    new { menuId = duplicate.Id, menuName = duplicate.Name }));

                // MainMenuId is read from the target category so the client can place the copy;
                // sign is reported as true.
                return Json(new
                {
                    succcess = true,
                    MainMenuId = db.tbl_MenuCategories.Find(catId).MainMenuId,
                    menu = new
                    {
                        editMenu = true,
                        addMenu = true,
                        menu = new { id = duplicate.Id, link = duplicate.Link, catId, name = duplicate.Name, detail = duplicate.Detail, duplicate.Type, sign = true }
                    }
                });
            }
            catch (Exception exc)
            {
                LogManager.Instance.Log(routeInfo, "Menu", "DuplicateMenu", "Failed", null, JsonConvert.SerializeObject(new { menuId = Id, error = exc.Message }));

                throw new UserErrorException(exc);
            }
        }

        /// <summary>
        /// Row shape for the raw SQL in Get. Property names match the column aliases, and the
        /// nullable ones are the columns the left joins may leave empty.
        /// </summary>
        public class QueryModel
        {
            public int id { get; set; }
            public string name { get; set; }
            public int order { get; set; }
            public int? parentId { get; set; }
            public string parent { get; set; }
            public int? parentOrder { get; set; }
            public int? appId { get; set; }
            public string app { get; set; }
            public DateTime? updateDate { get; set; }
        }

        /// <summary>
        /// JSON wrapper for a menu's notification settings. Decode returns a new empty instance for
        /// null or empty text, and Encode writes the instance back with the same serializer.
        /// </summary>
        public class MenuDetail
        {
            public NotificationData notifications { get; set; }

            public string Encode()
            {
                return JsonConvert.SerializeObject(this);
            }

            public static MenuDetail Decode(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return new MenuDetail();
                }

                return JsonConvert.DeserializeObject<MenuDetail>(s);
            }
        }

        /// <summary>
        /// Editable menu data exchanged with the client. It is built from a tbl_Menus row for
        /// GetMenu and for the snapshot in save, and posted back to save, which calls validate and
        /// on failure reads message.
        /// </summary>
        public class Model
        {
            /// <summary>
            /// Set by validate to the text of the first rule that failed; stays null while
            /// validation passes.
            /// </summary>
            private string _message;

            /// <summary>
            /// Copies the row's fields and also queries role actions and notification settings
            /// through a separate context, so each construction costs database round trips.
            /// </summary>
            public Model(tbl_Menus menu)
            {
                id = menu.Id;
                name = menu.Name;
                purpose = menu.Purpose;
                analyst = menu.Analyst;
                businessBranch = menu.BusinessBranch;
                businessSubBranch = menu.BusinessSubBranch;
                active = menu.Active;
                showWhenInactive = menu.ShowWhenInactive;
                businessSubBranch = menu.BusinessSubBranch;
                parent = menu.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.Name;
                // parentId is read from the menu's own MenuCategoryId column, while parent,
                // mainMenuId and mainMenu come from the first category link.
                parentId = menu.MenuCategoryId;
                // parentIds lists every linked category, and save diffs it against the stored
                // links.
                parentIds = menu.tbl_Menu_MenuCategory.Select(x => x.MenuCategoryId).ToList();
                mainMenuId = menu.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.MainMenuId ?? 0;
                mainMenu = menu.tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.tbl_MainMenus?.Name;
                order = menu.Order;
                showTitle = menu.showTitle;
                showTitleFullscreen = menu.showTitleFullscreen;
                updateDate = CommonUtils.getTimeStamp(menu.UpdateDate);

                using (var db = new DashboardAppDataEntities())
                {
                    // Rows with this id under the menu, main menu or category object types are
                    // grouped per role and their Action values summed. Example: role 7 with
                    // actions 1 and 4 yields one RoleAction with id 7 and action 5.
                    rolesAction = db.security_PermissionsInRoles.Where(r => r.ObjectId == id &&
                        (r.ObjectType == (int)OBJECTPERMISIION_OBJECTTYPE.menu
                        || r.ObjectType == (int)BLL.Dashboard.ObjectType.MainMenu
                        || r.ObjectType == (int)OBJECTPERMISIION_OBJECTTYPE.category)).Select(r => new
                        {
                            roleId = r.RoleId,
                            action = r.Action
                        }).GroupBy(m => m.roleId).Select(m => new RoleAction()
                        {
                            id = m.Key,
                            action = m.Sum(n => n.action)
                        }).ToList();

                    notifications = NotificationData.getFromDb(id, db);
                }
            }

            /// <summary>
            /// Used for deserialisation and for the empty snapshot in save; lists stay null and
            /// updateDate stays 0.
            /// </summary>
            public Model()
            {
            }

            public int id { get; set; }
            public string name { get; set; }
            public string purpose { get; set; }
            public string businessBranch { get; set; }
            public string businessSubBranch { get; set; }
            public int? analyst { get; set; }
            public bool active { get; set; }
            public bool showWhenInactive { get; set; }
            public string parent { get; set; }
            public int parentId { get; set; }
            public List<int> parentIds { get; set; }
            public string mainMenu { get; set; }
            public int mainMenuId { get; set; }
            public int order { get; set; }
            /// <summary>
            /// Set only by the table-row constructor, from CommonUtils.getTimeStamp.
            /// </summary>
            public double updateDate { get; private set; }
            public ObjectPemission permissions { get; set; }
            public List<RoleAction> rolesAction { get; set; }
            public NotificationData notifications { get; set; }
            public bool showTitleFullscreen { get; set; }
            public bool showTitle { get; set; }

            /// <summary>
            /// Checks name first, then the metadata rules that apply only when the license has
            /// DatasourceMetadata. It stops at the first failure and stores that rule's message.
            /// </summary>
            public bool validate()
            {
                bool dataSourceMetadata = ClientLicenseManager.GetInstance(false).License.DatasourceMetadata;

                if (string.IsNullOrEmpty(name))
                {
                    _message = "نام را وارد کنید";
                    return false;
                }

                if (dataSourceMetadata)
                {
                    // Words are counted by splitting on single spaces, so empty pieces count too.
                    // Example: "a b" gives 2 and fails, while "a  b" with two spaces gives 3 and
                    // passes.
                    if (string.IsNullOrEmpty(purpose) || purpose.Split(' ').Count() < 3)
                    {
                        _message = "حداقل سه کلمه برای هدف وارد کنید";
                        return false;
                    }
                }

                if (dataSourceMetadata && string.IsNullOrEmpty(businessBranch))
                {
                    _message = "شاخه کسب و کار را وارد کنید";
                    return false;
                }

                if (dataSourceMetadata && string.IsNullOrEmpty(businessSubBranch))
                {
                    _message = "زیر شاخه کسب و کار را وارد کنید";
                    return false;
                }

                if (dataSourceMetadata)
                {
                    if (analyst == null)
                    {
                        _message = "تحلیلگر را مشخص کنید";
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Returns the message left by the last validate call, so validate must run first.
            /// </summary>
            internal string message()
            {
                return _message;
            }
        }
    }
}
