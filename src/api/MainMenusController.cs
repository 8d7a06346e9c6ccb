/*
 * Serves the main-menu tree of a dashboard application over Web API: reading a level of the tree
 * with its permitted entries, listing and searching menus, saving or deleting main menus, editing
 * their role permissions and storing a per-parent tile layout. Every action opens its own
 * DashboardAppDataEntities context and disposes it before returning. Reads filter rows through the
 * Permissions service by object type and the caller's user name. Writes first go through
 * checkPermission, which also runs checkModule, so a disabled app setting or a missing right
 * throws before any database change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data.SqlClient;
using System.Web.Http.Controllers;
using EDMs;
using BLL.Log;
using BLL.Security;
using BLL.Process;
using Newtonsoft.Json;
using System.Data.Entity;

namespace Web.api
{
    public class MainMenusController : ApiController
    {
        /// <summary>
        /// Returns the children of main menu id, or every type-2 main menu when id is -1, together
        /// with user and page data for the shell. Only entries the caller may view are returned.
        /// Each entry's first field holds the first menu the caller may open under it, or 0 if
        /// there is none.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(int id)
        {
            var route = LogManager.GetRouteInfo(this);
            var editMainMenu = Permissions.HasFunctionalPermission(Permissions.ApplicationFunctionalFeature.EditMainMenu, this.User.Identity.Name, route);

            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // hasChild is 1 when the row's Id appears as some other row's Parent. The joins to
                // categories and menus do not change the result, because the GROUP BY collapses
                // them back to one row per main menu.
                var items = db.Database.SqlQuery<GetModel>(@"SELECT mm.id id ,mm.Name name,  mm.Detail detail , mm.Parent parent,cast( case when mm2.Parent is null then 0 else 1 end as bit)as hasChild, 0 first
                                        FROM dbo.tbl_mainmenus mm
                                        left join (select distinct Parent from dbo.tbl_mainmenus )mm2 on mm.Id = mm2.Parent
                                        left join dbo.tbl_MenuCategories mc on mc.MainMenuId = mm.Id
                                        left join dbo.tbl_Menu_MenuCategory m_mc on m_mc.MenuCategoryId= mc.Id
                                        left join dbo.tbl_Menus m on m.Id= m_mc.MenuId
                                        where (@p=-1 or mm.Parent = @p) and mm.[type] = 2
                                        group by mm.Name, mm.id, mm.Detail, mm.Parent, mm2.Parent ", new SqlParameter("p", id)).ToList();

                // Yields one row per menu under each main menu, in category order and then in the
                // menu's order within its category. It reuses GetModel, with first carrying the
                // menu id, or 0 when a main menu has no active or visible menu.
                var resAuth = db.Database.SqlQuery<GetModel>(@"SELECT mm.id id ,isnull( (m.id), 0) first
                                        FROM dbo.tbl_mainmenus mm
                                        left join dbo.tbl_MenuCategories mc on mc.MainMenuId = mm.Id
                                        left join dbo.tbl_Menu_MenuCategory m_mc on m_mc.MenuCategoryId= mc.Id
                                        left join dbo.tbl_Menus m on m.Id= m_mc.MenuId
                                        where (@p=-1 or mm.Parent = @p) and mm.[type] = 2 and (m.active=1 or m.ShowWhenInactive=1)
                                        order by mc.[Order], m_mc.[Order]", new SqlParameter("p", id)).ToList();

                // menus is the subset of the candidate menu ids that the caller may view.
                var menus = Permissions.HasPermissionForAction(BLL.Dashboard.ObjectType.Menu, resAuth.Select(m => m.first).ToList(), (int)Permissions.PermissionType.View, this.User.Identity.Name);

                resAuth = resAuth.Where(m => menus.Contains(m.first)).ToList();
                items.ForEach(main =>
                {
                    // Because resAuth is still in category/menu order, FirstOrDefault picks the
                    // earliest permitted menu. For example, if main menu 5 holds menus 12 then 9
                    // and only 9 is viewable, first becomes 9; with no match it becomes 0.
                    main.first = resAuth.FirstOrDefault(m => m.id == main.id)?.first ?? 0;
                });

                var brand = GeneralSetting.GetInstance(false).Brand;

                // The breadcrumb is the requested node plus all its ancestors, as found by
                // getParents.
                var parents = getParents(new List<int> { id });

                var auth = Permissions.getObjectPemissions(BLL.Dashboard.ObjectType.MainMenu, items.Select(m => m.id).ToList(), this.User.Identity.Name);

                items.ForEach(m =>
                 {
                     m.permissions = auth.FirstOrDefault(a => a.Id == m.id);
                 });

                // Folds rights upward, so Delete implies Edit and View, and Edit implies View. A
                // row with only DeletePermission ends up with all three true.
                items.ForEach(item =>
                {
                    var p = item.permissions;
                    if (p != null)
                    {
                        item.permissions.ViewPermission = p.ViewPermission || p.EditPermission || p.DeletePermission;
                        item.permissions.EditPermission = p.EditPermission || p.DeletePermission;
                    }

                });
                // Entries with no permission record are dropped, as well as those without view
                // rights after folding.
                items = items.Where(m => m.permissions?.ViewPermission ?? false).ToList();

                var user = Users.getUserByUsername(this.User.Identity.Name);

                var admin = Permissions.showAdminMenu(user, db);

                var hasEditPermission = Permissions.HasFunctionalPermission(Permissions.ApplicationFunctionalFeature.EditUserUI, user.Username, route);
                // When this parent has no saved layout, an empty JSON object is parsed instead of
                // a stored one.
                var layout = JsonConvert.DeserializeAnonymousType(db.tbl_AppsLayout.FirstOrDefault(m => m.parent == id)?.layout ?? "{}", new { list = new List<LayoutModel>(), version = 0 });
                // Membership in security_RoleAdmins also turns on the admin flag in the response,
                // alongside showAdminMenu.
                var isHidden = db.security_RoleAdmins.Any(m => m.UserId == user.Id);
                var appVersion = CommonUtils.getVersion();
                var chartVersion = CommonUtils.getCustomChartVersion();
                var cdn = CommonUtils.getCdn();
                var notificationCount = db.tbl_Notifications.Where(m => m.UserId == user.Id && !m.Readed).Count();
                // With the app module off, the response carries view = false and no mainMenu, and
                // reports the admin flag under hasAdmin instead of admin. userName falls back to
                // Username only when both FirstName and LastName are empty.
                if (!CommonUtils.AppSettings.useApp())
                    return Ok(new { view = false, authorities = new List<int>(), editMainMenu = editMainMenu, brand = brand, breadcrumb = parents, hasAdmin = admin || isHidden, userName = String.IsNullOrEmpty($"{user.FirstName}{user.LastName}") ? user.Username : $"{user.FirstName} {user.LastName}", layout = layout.list, layoutVersion = layout.version, chartVersion, hasEditPermission, appVersion, cdn = cdn, notificationCount = notificationCount });

                return Ok(new { view = true, mainMenu = items.ToList(), editMainMenu = editMainMenu, brand = brand, breadcrumb = parents, hasEditPermission, admin = admin || isHidden, userName = String.IsNullOrEmpty($"{user.FirstName}{user.LastName}") ? user.Username : $"{user.FirstName} {user.LastName}", layout = layout.list, layoutVersion = layout.version, chartVersion, appVersion, cdn = cdn, notificationCount = notificationCount });
            }
        }

        /// <summary>
        /// Lists id and name of every type-2 main menu the caller can view, plus whether they may
        /// create menus. It checks ViewPermission as returned, without the Edit/Delete folding used
        /// in Get.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetAll()
        {

            checkModule();

            var route = LogManager.GetRouteInfo(this);
            var createMenu = Permissions.HasFunctionalPermission(Permissions.ApplicationFunctionalFeature.EditMainMenu, this.User.Identity.Name, route);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var items = db.tbl_MainMenus.Where(m => m.Type == 2).Select(m => new { id = m.Id, name = m.Name }).ToList();
                var pers = Permissions.getObjectPemissions(BLL.Dashboard.ObjectType.MainMenu, items.Select(m => m.id).ToList(), this.User.Identity.Name);
                items = items.Where(m => pers.Any(p => p.Id == m.id && p.ViewPermission)).ToList();
                return Ok(new { mainMenu = items, createMenu = createMenu });
            }
        }

        /// <summary>
        /// Throws SolmerioException when the app setting is off. Actions that call it, directly or
        /// through checkPermission, stop there.
        /// </summary>
        private static void checkModule()
        {
            if (!CommonUtils.AppSettings.useApp())
            {
                throw new SolmerioException("نیاز به ماژول جدید", "ماژول پروژه‌ها برای شما تعریف نشده است");
            }
        }

        /// <summary>
        /// Walks upward from each given id through Parent links with a recursive CTE and returns
        /// name and id for the start row and all its ancestors. Ids that match no row add nothing.
        /// A null or empty list returns an empty list without a query.
        /// </summary>
        public static List<GetModel> getParents(List<int> ids)
        {
            if (ids == null || ids.Count == 0)
                return new List<GetModel>();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                return db.Database.SqlQuery<GetModel>(string.Format(@"
                                                WITH CTE
                                                     AS (SELECT id AS x, *
                                                         FROM dbo.tbl_mainmenus
                                                         WHERE id IN({0})
                                                         UNION ALL
                                                         SELECT b.x, a.*
                                                         FROM dbo.tbl_mainmenus a
                                                              INNER JOIN cte b ON b.parent = a.id)
                                                     SELECT r.name as name, r.Id AS id
                                                     FROM cte r
                                                     --WHERE r.id != r.x;
                            ", string.Join(", ", ids))).ToList();
            }
        }

        /// <summary>
        /// Row shape for the raw SQL queries in Get and getParents. Columns a query does not select
        /// keep their defaults. first is filled by Get as described there, and permissions is set
        /// afterward from the Permissions service.
        /// </summary>
        public class GetModel
        {
            public int id { get; set; }
            public string name { get; set; }
            public string detail { get; set; }
            public int parent { get; set; }
            public bool hasChild { get; set; }
            public int first { get; set; }
            public int? order { get; set; }
            public BLL.Security.Permissions.ObjectPemission permissions { get; internal set; }
        }

        /// <summary>
        /// Transfer shape for save and search. The constructor decodes the stored Detail text into
        /// a MainMenu.Detail object.
        /// </summary>
        public class Model
        {
            public Model(tbl_MainMenus item)
            {
                this.id = item.Id;
                this.name = item.Name;
                this.parent = item.Parent;
                this.detail = MainMenu.Detail.Decode(item.Detail);
            }

            public Model() { }
            public int id { get; set; }
            public int? order { get; set; }
            public string name { get; set; }
            public MainMenu.Detail detail { get; set; }
            public int parent { get; set; }
        }

        /// <summary>
        /// Creates a type-2 main menu when model.id is 0 or less, otherwise updates the existing
        /// row. Returns the saved row read back through Model. For id 0 the check falls to the
        /// EditUserUI functional right.
        /// </summary>
        [HttpPost]
        [Web.WebApiConfig.ValidateAntiForgeryToken]
        public Model save(Model model)
        {
            checkPermission(model.id, Permissions.PermissionType.Edit);
            var user = Users.getUserByUsername(this.User.Identity.Name);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var mainMenu = new tbl_MainMenus();
                if (model.id > 0)
                {
                    mainMenu = db.tbl_MainMenus.Find(model.id);
                    mainMenu.UpdateDate = DateTime.Now;
                    mainMenu.UpdateUser = user.Id;
                }
                else
                {
                    mainMenu.Type = 2;
                    mainMenu.CreateDate = DateTime.Now;
                    mainMenu.Owner = user.Id;
                    db.tbl_MainMenus.Add(mainMenu);
                }

                // Parent and Name are overwritten on both paths. A missing detail is replaced by
                // an empty one so Encode below always has an object.
                mainMenu.Parent = model.parent;
                mainMenu.Name = model.name;
                model.detail = model.detail ?? new MainMenu.Detail();

                // A non-empty pic is taken as base64 image data and stored as a file. pic is then
                // cleared so only the new file id is encoded into Detail.
                if (!String.IsNullOrEmpty(model.detail.pic))
                {
                    var picture = FileHelper.saveFileFromBase64(model.detail.pic, db, this.User.Identity.Name);
                    model.detail.pic = null;
                    // The previous picture is read from the row's current Detail before that
                    // Detail is overwritten. Any failure while removing the old file is ignored so
                    // the save still goes ahead.
                    var oldPicId = MainMenu.Detail.Decode(mainMenu.Detail).picId;
                    if (oldPicId > 0)
                    {
                        try
                        {
                            var file = db.tbl_Files.Find(oldPicId);
                            db.tbl_Files.Remove(file);
                        }
                        catch (Exception) { }
                    }
                    model.detail.picId = picture.Id;

                }

                mainMenu.Detail = model.detail.Encode();
                // A single SaveChanges writes the menu row, the new file and the removal of the
                // old file together.
                db.SaveChanges();
                return new Model(mainMenu);
            }
        }

        /// <summary>
        /// Replaces the role actions on main menu id. Each entry is sent to AddRoleActios as an
        /// "action-id" string, e.g. action 3 for role 7 becomes "3-7".
        /// </summary>
        [HttpPost]
        [Web.WebApiConfig.ValidateAntiForgeryToken]
        public void savePermissions(int id, [FromBody] List<BLL.Security.Permissions.RoleAction> model)
        {
            checkPermission(id, Permissions.PermissionType.Edit);

            Permissions.AddRoleActios(model.Select(m => $"{m.action}-{m.id}").ToList(), id, BLL.Dashboard.ObjectType.MainMenu);
        }

        /// <summary>
        /// With id 0 it demands the EditUserUI functional right. Otherwise it loads the caller's
        /// object permission for that main menu and folds Delete into Edit and View, and Edit into
        /// View, as Get does. It then throws only for the requested action when that right is
        /// missing; a missing permission record counts as no rights.
        /// </summary>
        private void checkPermission(int id, Permissions.PermissionType action)
        {
            checkModule();
            var route = LogManager.GetRouteInfo(this);
            if (id == 0)
            {
                Permissions.HasFunctionalPermissionWithException(Permissions.ApplicationFunctionalFeature.EditUserUI, this.User.Identity.Name, route);
                return;
            }
            var permission = Permissions.getObjectPemissions(BLL.Dashboard.ObjectType.MainMenu, new List<int> { id }, this.User.Identity.Name).FirstOrDefault();
            if (permission != null)
            {
                permission.ViewPermission = permission.ViewPermission || permission.EditPermission || permission.DeletePermission;
                permission.EditPermission = permission.EditPermission || permission.DeletePermission;
            }
            if (permission?.EditPermission != true)
                if (action == Permissions.PermissionType.Edit)
                    throw new SolmerioException("Access Denied!", "id = " + id);
            if (permission?.DeletePermission != true)
                if (action == Permissions.PermissionType.Delete)
                    throw new SolmerioException("Access Denied!", "id = " + id);
            if (permission?.ViewPermission != true)
                if (action == Permissions.PermissionType.View)
                    throw new SolmerioException("Access Denied!", "id = " + id);

        }

        /// <summary>
        /// Finds type-4 menus that are active or shown when inactive, whose names contain the text,
        /// and returns those the caller can view. order carries the id of the main menu the match
        /// belongs to.
        /// </summary>
        [HttpGet]
        public IHttpActionResult search(string id)
        {
            checkModule();
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // The same letter substitutions are applied to the search text here and to m.name
                // in SQL, so the LIKE treats those letter variants as equal.
                id = id.Replace("ي", "ی").Replace("إ", "ا").Replace("ؤ", "و").Replace("أ", "ا").Replace("ک", "ك");
                // mm.id > 0 drops menus not linked through a category to a main menu. A menu
                // linked through several categories appears once per link.
                var str = @"select m.id, m.name , mm.id as [order]
                            from dbo.tbl_menus m
                            left join dbo.tbl_Menu_MenuCategory m_mc on m_mc.menuId = m.id
                            left join dbo.tbl_menuCategories mc on m_mc.menuCategoryId = mc.id
                            left join dbo.tbl_mainMenus mm on mc.mainMenuId = mm.id
                            where mm.id > 0 and (m.Active=1 or m.[ShowWhenInactive]=1) and m.Type = 4 and REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(m.name,N'ي',N'ی'),N'إ',N'ا'),N'ؤ',N'و'),N'أ',N'ا'),N'ک',N'ك')  LIKE N'%' + @p + N'%'";
                var items = db.Database.SqlQuery<Model>(str, new SqlParameter("p", id)).ToList();
                var pers = Permissions.getObjectPemissions(BLL.Dashboard.ObjectType.Menu, items.Select(m => m.id).ToList(), this.User.Identity.Name);
                items = items.Where(m => pers.Any(p => p.Id == m.id && p.ViewPermission)).ToList();
                return Ok(items);
            }
        }

        /// <summary>
        /// Deletes main menu id and its whole subtree, including each node's picture file, after a
        /// Delete permission check.
        /// </summary>
        [HttpPost]
        [Web.WebApiConfig.ValidateAntiForgeryToken]
        public void delete(int id)
        {
            checkPermission(id, Permissions.PermissionType.Delete);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // The recursive CTE walks downward from id through Parent links. It yields the
                // root and every descendant as ChiledId, so an id with no row yields nothing and
                // nothing is deleted.
                var childs = db.Database.SqlQuery<Packages.ParentInfo>($@"WITH CTE AS (SELECT id AS x, *
                                                                                        FROM dbo.tbl_MainMenus
                                                                                        WHERE id ={id}
                                                                                        UNION ALL
                                                                                        SELECT b.x, a.*
                                                                                        FROM dbo.tbl_MainMenus a
                                                                                        INNER JOIN cte b ON b.id = a.Parent)
                                                                                    SELECT r.x AS Id, 
                                                                                        r.Id AS ChiledId
                                                                                    FROM cte r").ToList();

                childs.ForEach(child =>
                {
                    // Each removal is logged as it is queued. The database is only changed by the
                    // single SaveChanges after the loop.
                    var mainMenu = db.tbl_MainMenus.Find(child.ChiledId);
                    var detail = MainMenu.Detail.Decode(mainMenu.Detail);
                    if (detail.picId > 0)
                    {
                        var file = db.tbl_Files.Find(detail.picId);
                        db.tbl_Files.Remove(file);
                    }
                    db.tbl_MainMenus.Remove(mainMenu);
                    LogManager.Instance.Log(LogManager.GetRouteInfo(this), "MainMenu",
                    "Delete", "Ok", mainMenu.Name, new { mainMenu.Id, mainMenu.Name, mainMenu.Parent });
                });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// One entry of the layout list that saveLayout stores and Get returns.
        /// </summary>
        public class LayoutModel
        {
            public int h { get; set; }

            public string i { get; set; }

            public int w { get; set; }

            public int x { get; set; }
            public int y { get; set; }
        }
        /// <summary>
        /// Creates or replaces the layout stored for parent id. It always writes version 1 and
        /// echoes the submitted list back.
        /// </summary>
        [HttpPost]
        [Web.WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult saveLayout(int id, List<LayoutModel> list)
        {
            checkPermission(id, Permissions.PermissionType.Edit);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // There is at most one layout row per parent. An existing row is overwritten and a
                // new one is added only when none is found.
                var res = db.tbl_AppsLayout.FirstOrDefault(m => m.parent == id);
                if (res == null)
                {
                    res = new tbl_AppsLayout { parent = id };
                    db.tbl_AppsLayout.Add(res);
                }
                res.layout = JsonConvert.SerializeObject(new { list = list, version = 1 });
                db.SaveChanges();

                LogManager.Instance.Log(LogManager.GetRouteInfo(this), "MainMenu",
                   "SaveLayout", "Ok", id + "", new { id, res });
            }
            return Ok(new { list = list });
        }
    }
}
