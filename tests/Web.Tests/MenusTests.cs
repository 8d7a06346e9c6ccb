using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using BLL.Process;
using BLL.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Main menus, menus (dashboard pages) and their categories, charts and layout, favourite and
    /// recent menus, dashboards, packages, comments and notifications, through the running
    /// program.
    /// </summary>
    public class MenusTests
    {
        static int AdminRole => (int)Site.Scalar("select Id from security_Roles where RoleName = 'Admin'");

        static int Scalar(string sql, params SqlParameter[] parameters) => Convert.ToInt32(Site.Scalar(sql, parameters));

        /// <summary>
        /// A main menu, a category in it and pages in the category, made through the page editor
        /// (the admin owns them; the category's rights go to the admin's roles).
        /// </summary>
        static (int app, int cat, int[] pages) AddApp(HttpClient admin, string name, params string[] pages)
        {
            var app = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = name }, out var status)["ITEM"]["Id"];
            var cat = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = name + " cat", mainMenu = app }, out status)["ITEM"]["Id"];
            var ids = pages.Select(p => (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = p, menuCategory = cat, isDashboardPage = true }, out status)["ITEM"]["ID"]).ToArray();
            return (app, cat, ids);
        }

        /// <summary>
        /// A chart row (charts are made elsewhere) that the Admin role may view, edit and delete.
        /// </summary>
        static int AddChart(string name)
        {
            var id = Scalar("insert into tbl_Charts (Name, Type, IsCustom, Detail, Version, Trash, ExportApi) values (@n, 1, 0, '{\"chartProp\":{}}', 1, 0, 0); select scope_identity()", new SqlParameter("n", name));
            Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({AdminRole}, 2, {id}, 1), ({AdminRole}, 2, {id}, 2), ({AdminRole}, 2, {id}, 4)");
            return id;
        }

        [Fact]
        public void MainMenuTreeIsBuiltLaidOutSearchedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var top = Site.Post(admin, "api/MainMenus/save", new { id = 0, name = "tree-top", parent = 0 }, out var status);
                var topId = (int)top["id"];
                var childId = (int)Site.Post(admin, "api/MainMenus/save", new { id = 0, name = "tree-child", parent = topId, detail = new { pic = "data:image/png;base64,iVBORw0KGgo=" } }, out status)["id"];
                var picId = (int)JObject.Parse((string)Site.Scalar("select Detail from tbl_MainMenus where Id = " + childId))["picId"];
                Assert.Equal(8, Scalar("select datalength(Data) from tbl_Files where Id = " + picId));
                var bad = Site.Post(admin, "api/MainMenus/save", new { id = 0, name = "tree-bad", parent = topId, detail = new { pic = "not base64!" } }, out status);
                Assert.Equal("فایل ارسال شده معتبر نیست", (string)bad["desc"]);

                Site.Post(admin, "api/MainMenus/savePermissions/" + topId, new[] { new { id = AdminRole, action = 15 } }, out status);
                Assert.Equal(4, Scalar($"select count(*) from security_PermissionsInRoles where ObjectType = 4 and ObjectId = {topId}"));

                var tree = Site.Get(admin, "api/MainMenus/Get/" + topId, out status);
                Assert.Equal(new[] { "tree-child" }, tree["mainMenu"].Select(m => (string)m["name"]));
                Assert.Equal(new[] { "tree-top" }, tree["breadcrumb"].Select(m => (string)m["name"]));
                var all = Site.Get(admin, "api/MainMenus/Get/0", out status)["mainMenu"];
                Assert.True((bool)all.Single(m => (int)m["id"] == topId)["hasChild"]);
                Assert.Contains(Site.Get(admin, "api/MainMenus/GetAll", out status)["mainMenu"], m => (string)m["name"] == "tree-child");

                Site.Post(admin, "api/MainMenus/saveLayout/" + topId, new[] { new { i = "a", x = 0, y = 0, w = 2, h = 1 }, new { i = "b", x = 2, y = 0, w = 2, h = 1 } }, out status);
                Assert.Equal(new[] { "a", "b" }, Site.Get(admin, "api/MainMenus/Get/" + topId, out status)["layout"].Select(m => (string)m["i"]));

                var pages = AddApp(admin, "tree-app", "tree-page-one", "tree-page-two");
                Assert.Equal(2, Site.Get(admin, "api/MainMenus/search/tree-page", out status).Count());

                Site.Post(admin, "api/MainMenus/delete/" + topId, new { }, out status);
                Assert.Equal(0, Scalar($"select count(*) from tbl_MainMenus where Id in ({topId}, {childId})"));
            }
        }

        [Fact]
        public void MenusAreSavedListedMovedCopiedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "menus-app", "menus-first");
                var cat2 = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = "menus-cat2", mainMenu = app.app }, out var status)["ITEM"]["Id"];
                var rights = new[] { new { id = AdminRole, action = 15 } };
                var saved = Site.Post(admin, "api/Menus/save", new { id = 0, name = "menus-second", parentIds = new[] { app.cat, cat2 }, rolesAction = rights, active = true }, out status);
                var second = (int)saved["id"];
                var noName = Site.Post(admin, "api/Menus/save", new { id = 0, name = "", parentIds = new[] { app.cat }, rolesAction = rights }, out status);
                Assert.Equal("نام را وارد کنید", (string)noName["desc"]);

                var list = Site.Get(admin, "api/Menus/Get", out status).Where(m => (int?)m["appId"] == app.app).ToList();
                Assert.Equal(new[] { "menus-first", "menus-second", "menus-second" }, list.Select(m => (string)m["name"]).OrderBy(m => m));
                var menu = Site.Get(admin, "api/Menus/GetMenu/" + second, out status)["menu"];
                Assert.Equal(new[] { app.cat, cat2 }, menu["parentIds"].Select(m => (int)m).OrderBy(m => m));

                menu["name"] = "menus-second-renamed";
                menu["parentIds"] = new JArray(cat2);
                Site.Post(admin, "api/Menus/save", menu, out status);
                Assert.Equal(1, Scalar($"select count(*) from tbl_Versions where Type = 3 and ObjectId = {second}"));
                Assert.Equal(cat2, Scalar($"select MenuCategoryId from tbl_Menu_MenuCategory where MenuId = {second}"));

                // Moved back into the first category, before the first page.
                Site.Post(admin, "api/Menus/ChangeMenuOrder", new { list = new[] { second, app.pages[0] }, menuId = second, parentCategoryId = app.cat, FromCategoryId = cat2 }, out status);
                Assert.Equal(new[] { second, app.pages[0] }, Site.Get(admin, "api/Menus/Get", out status).Where(m => (int?)m["parentId"] == app.cat).OrderBy(m => (int)m["order"]).Select(m => (int)m["id"]));
                Site.Post(admin, "api/Menus/ChangeMenuCategoryOrder", new[] { cat2, app.cat }, out status);
                Assert.True(Scalar("select [Order] from tbl_MenuCategories where Id = " + cat2) < Scalar("select [Order] from tbl_MenuCategories where Id = " + app.cat));

                var chart = AddChart("menus-chart");
                Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = chart, pageId = app.pages[0] }, out status);
                var copy = Site.Post(admin, "api/Menus/DuplicateMenu/" + app.pages[0], cat2, out status)["menu"]["menu"];
                var copyId = (int)copy["id"];
                Assert.Equal("menus-first (تکرار)", (string)copy["name"]);
                Assert.Equal("menus-chart", (string)Site.Scalar($"select c.Name from tbl_Menu_Chart mc join tbl_Charts c on c.Id = mc.ChartId where mc.MenuId = {copyId}"));
                Assert.NotEqual(chart, Scalar($"select ChartId from tbl_Menu_Chart where MenuId = {copyId}"));

                var deleted = Site.Post(admin, "api/Menus/Delete", new[] { second, copyId, 987654 }, out status);
                Assert.Equal(new[] { "menus-first (تکرار)", "menus-second-renamed" }, deleted["deleted"].Select(m => (string)m).OrderBy(m => m));
                Assert.Single(deleted["errors"]);
                Assert.Equal(0, Scalar($"select count(*) from tbl_Menu_MenuCategory where MenuId in ({second}, {copyId})"));
            }
        }

        [Fact]
        public void MenuCategoriesAreSavedListedSearchedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "cats-app", "cats-page-one", "cats-page-two");
                var made = new[] { "cats-new-one", "cats-new-two" }.Select(n => (int)Site.Post(admin, "api/MenuCategories/save", new { id = 0, name = n, appId = app.app }, out var s)["id"]).ToArray();
                var list = Site.Get(admin, "api/MenuCategories/Get", out var status)["list"];
                Assert.Equal(new[] { "cats-app cat", "cats-new-one", "cats-new-two" }, list.Where(m => (int)m["order"] == app.app).Select(m => (string)m["name"]).OrderBy(m => m));
                // A category made here holds no rights yet: deleting it is refused.
                var refused = Site.Post(admin, "api/MenuCategories/delete/" + made[0], new { }, out status);
                Assert.Equal("رد دسترسی", (string)refused["title"]);

                Assert.Equal("cats-renamed", (string)Site.Post(admin, "api/MenuCategories/save", new { id = app.cat, name = "cats-renamed", appId = app.app }, out status)["name"]);
                Assert.Equal(new[] { "cats-page-one", "cats-page-two" }, Site.Get(admin, "api/MenuCategories/search/cats-page", out status).Select(m => (string)m["name"]).OrderBy(m => m));
                Site.Post(admin, "api/MenuCategories/delete/" + app.cat, new { }, out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                Assert.Equal(0, Scalar("select count(*) from tbl_MenuCategories where Id = " + app.cat));
            }
        }

        [Fact]
        public void DashboardPagesAreAddedRenamedLaidOutAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "pages-app", "pages-one", "pages-two");
                Assert.Equal(2, Scalar($"select count(*) from tbl_Menu_MenuCategory where MenuCategoryId = {app.cat}"));
                var renamed = Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "  pages-one-renamed ", menuId = app.pages[0] }, out var status);
                Assert.Equal("pages-one-renamed", (string)renamed["Name"]);
                Assert.Equal("pages-one-renamed", (string)Site.Scalar($"select Message from tbl_Messages where ObjectType = 0 and ObjectId = {app.pages[0]}"));
                var empty = Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "", menuId = app.pages[0] }, out status);
                Assert.Equal("نام منو نمی تواند خالی باشد", (string)empty["desc"]);
                Assert.Equal("pages-cat-renamed", (string)Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "pages-cat-renamed", menuCategory = app.cat }, out status)["Name"]);
                Assert.Equal("pages-app-renamed", (string)Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "pages-app-renamed", mainMenu = app.app }, out status)["Name"]);

                var layout = new { pageId = app.pages[0], order = new[] { new[] { "ID1", "ID2" } }, media = 2, maxCol = 6, pageLayout = "fluid",
                    chartsPosition = new[] { new { chartIdPageId = 1, x = 0, y = 0, w = 3, h = 2 }, new { chartIdPageId = 2, x = 3, y = 0, w = 3, h = 2 } } };
                Assert.True((bool)Site.Post(admin, "api/DashboardPage/SetChartsOrder", layout, out status)["result"]);
                var page = Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status);
                Assert.Equal("fluid", (string)page["pageInfo"]["pageLayout"]);
                Assert.Equal(new[] { 0, 3 }, page["pageInfo"]["layout"].Single(m => (int)m["media"] == 2)["chartsPosition"].Select(m => (int)m["x"]));
                Assert.True((bool)Site.Get(admin, "api/Menus/GetMenu/" + app.pages[0], out status)["signed"]);

                // Taken out of its category only, then deleted for good.
                Site.Post(admin, "api/DashboardPage/deleteMenu", new { menuId = app.pages[1], menuCategory = app.cat }, out status);
                Assert.Equal(1, Scalar($"select count(*) from tbl_Menus where Id = {app.pages[1]}"));
                Assert.Equal(1, Scalar($"select count(*) from tbl_Menu_MenuCategory where MenuCategoryId = {app.cat}"));
                Site.Post(admin, "api/DashboardPage/deleteMenu", new { menuId = app.pages[1], deletePermanent = true }, out status);
                Assert.Equal(0, Scalar($"select count(*) from tbl_Menus where Id = {app.pages[1]}"));
                Site.Post(admin, "api/DashboardPage/deleteMenu", new { menuCategory = app.cat }, out status);
                Site.Post(admin, "api/DashboardPage/deleteMenu", new { mainMenu = app.app }, out status);
                Assert.Equal(0, Scalar($"select count(*) from tbl_MainMenus where Id = {app.app}") + Scalar($"select count(*) from tbl_MenuCategories where Id = {app.cat}"));
            }
        }

        [Fact]
        public void ChartsArePutOnPagesShownAndTakenOff()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "charts-app", "charts-page");
                int c1 = AddChart("charts-one"), c2 = AddChart("charts-two");
                var added = Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = c1, pageId = app.pages[0] }, out var status);
                Assert.Equal("charts-one", (string)added["title"]);
                Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = c2, pageId = app.pages[0] }, out status);
                var missing = Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = 987654, pageId = app.pages[0] }, out status);
                Assert.Equal("نمودار مورد نظر در سیستم وجود ندارد", (string)missing["desc"]);

                var page = Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status);
                Assert.Equal(new[] { "charts-one", "charts-two" }, page["charts"].Select(m => (string)m["title"]).OrderBy(m => m));
                var inPage = (int)page["charts"].Single(m => (string)m["title"] == "charts-two")["pageId"];
                Assert.Equal(inPage, (int)Site.Get(admin, $"api/Dashboards/getSingleChartInfo?chartId={c2}&chartInPageId={inPage}", out status)["pageId"]);

                Assert.True((bool)Site.Post(admin, "api/DashboardPage/removeChartFromPage", new { ChartInPageId = inPage, pageId = app.pages[0] }, out status));
                Assert.False((bool)Site.Post(admin, "api/DashboardPage/removeChartFromPage", new { ChartInPageId = inPage, pageId = app.pages[0] }, out status));
                Assert.Equal(new[] { "charts-one" }, Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status)["charts"].Select(m => (string)m["title"]));

                // The page's charts as the older page editor shows them.
                var view = admin.GetStringAsync("Charts/DashboardPage/Index?menuId=" + app.pages[0]).Result;
                Assert.Contains("charts-one", view);
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "chartId", c2.ToString() }, { "pageId", app.pages[0].ToString() } });
                var json = JObject.Parse(admin.PostAsync("Charts/DashboardPage/addChartToPage", form).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("charts-two", (string)json["Title"]);
                form = new FormUrlEncodedContent(new Dictionary<string, string> { { "ChartInPageId", (string)json["ChartInPageId"] }, { "pageId", app.pages[0].ToString() } });
                Assert.Equal("true", admin.PostAsync("Charts/DashboardPage/removeChartFromPage", form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void FavouriteAndRecentMenusAreListed()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "fav-app", "fav-one", "fav-two", "fav-three");
                foreach (var id in app.pages)
                    Site.Post(admin, "api/FavoriteMenus/favorite", new { id, fav = true }, out var s);
                Site.Post(admin, "api/FavoriteMenus/favorite", new { id = app.pages[1], fav = false }, out var status);
                var favourites = Site.Get(admin, "api/FavoriteMenus/get", out status)["data"].Where(m => (int)m["mainmenuId"] == app.app);
                Assert.Equal(new[] { "fav-one", "fav-three" }, favourites.Select(m => (string)m["name"]).OrderBy(m => m));
                Assert.True((bool)Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status)["isFavorite"]);

                Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status);
                Site.Get(admin, "api/Dashboards/Get/" + app.pages[2], out status);
                var recent = Site.Get(admin, "api/MostRecentMenus/get", out status)["data"].Where(m => (int)m["mainmenuId"] == app.app).ToList();
                Assert.Equal(new[] { "fav-one", "fav-three" }, recent.Select(m => (string)m["name"]));
                Assert.Equal(new[] { 2, 1 }, recent.Select(m => (int)m["count"]));
            }
        }
    }
}
