/*
 * Tests drive the menu, page, chart-on-page, package, comment and notification endpoints, both
 * through the JSON API and the older form-posting pages, and check replies and database rows. They
 * act as admin or as users made on the spot. AddApp builds a main menu, a category in it and pages
 * through the page editor. AddChart inserts a bare chart row and grants the Admin role on it,
 * while DesignerChart saves a real chart through the designer over a SQL Server source made once.
 * AddUser, AddRole and Scalar are also used by the KPI and alert tests. Every object's name
 * carries its test's prefix, because all tests share one database and filter lists down to their
 * own items.
 */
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
        /// <summary>
        /// The role's id is read from the database on every use, so each reference runs a query.
        /// </summary>
        static int AdminRole => (int)Site.Scalar("select Id from security_Roles where RoleName = 'Admin'");

        /// <summary>
        /// Converts Site.Scalar's result to int whatever numeric type the database returns, for
        /// example a count or the decimal of scope_identity.
        /// </summary>
        internal static int Scalar(string sql, params SqlParameter[] parameters) => Convert.ToInt32(Site.Scalar(sql, parameters));

        /// <summary>
        /// A main menu, a category in it and pages in the category, made through the page editor
        /// (the admin owns them; the category's rights go to the admin's roles).
        /// </summary>
        internal static (int app, int cat, int[] pages) AddApp(HttpClient admin, string name, params string[] pages)
        {
            // A main menu's id comes under ITEM.Id, while the page ids below come under ITEM.ID.
            // The key's case differs by the kind of menu made.
            var app = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = name }, out var status)["ITEM"]["Id"];
            // Naming mainMenu makes a category inside it. Naming menuCategory with isDashboardPage
            // makes a page in that category.
            var cat = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = name + " cat", mainMenu = app }, out status)["ITEM"]["Id"];
            var ids = pages.Select(p => (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = p, menuCategory = cat, isDashboardPage = true }, out status)["ITEM"]["ID"]).ToArray();
            return (app, cat, ids);
        }

        /// <summary>
        /// A chart row (charts are made elsewhere) that the Admin role may view, edit and delete.
        /// </summary>
        static int AddChart(string name)
        {
            // The row gets a minimal Detail with an empty chartProp and no source. scope_identity
            // in the same batch returns the new id.
            var id = Scalar("insert into tbl_Charts (Name, Type, IsCustom, Detail, Version, Trash, ExportApi) values (@n, 1, 0, '{\"chartProp\":{}}', 1, 0, 0); select scope_identity()", new SqlParameter("n", name));
            // Actions 1, 2 and 4 go in as three separate rows for the Admin role on object type 1.
            Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({AdminRole}, 1, {id}, 1), ({AdminRole}, 1, {id}, 2), ({AdminRole}, 1, {id}, 4)");
            return id;
        }

        /// <summary>
        /// A chart saved by the chart designer on a source made through its page (a table of the
        /// replacement's database MenuShop), with view, edit and delete for the role Admin.
        /// </summary>
        static int DesignerChart(HttpClient admin, string name)
        {
            var source = Source.Value;
            // The source's table name is passed as the cube name the designer saves the chart
            // with.
            var table = (string)Site.Scalar("select TableName from tbl_DataSources where Id = " + source);
            // The chart groups by city and sums amount, giving Tehran 10 and Qom 7. ChartActions
            // grant the Admin role action 4, and the reply carries the new chart's id.
            return (int)Site.Post(admin, "api/OlapChartDesign/SaveChart", new
            {
                DataSourceId = source, editMode = false, id = -1, xTitleFarsi = name, cubeName = table, detail = "{\"chartProp\":{}}",
                hierarchy = new[] { new { Name = "city", formula = "[id" + source + "].[city]" } }, seriesLevel = new[] { new { Name = "total", formula = "sum([id" + source + "].[amount])" } },
                ChartActions = new[] { AdminRole + "-4" }, chartExtraActions = new object[0], Menus = new string[0]
            }, out var status)["id"];
        }

        /// <summary>
        /// The MenuShop database and its source are made once per run, on the first DesignerChart
        /// call.
        /// </summary>
        static readonly Lazy<int> Source = new Lazy<int>(() =>
        {
            DataSourcesTests.SqlServer("MenuShop", "CREATE TABLE sales (city nvarchar(50), amount int); INSERT INTO sales VALUES (N'Tehran', 10), (N'Qom', 7)");
            var model = new { Name = "menu-shop", Host = "127.0.0.1", Port = 14333, Database = "MenuShop", Username = "sa", Password = "sa", AutoRefresh = "0", Query = "SELECT * FROM sales", RolesActions = new[] { "15-" + AdminRole } };
            // AddSource's result is the new source's id, which is the value the lazy keeps.
            return DataSourcesTests.AddSource(Site.SignIn("admin", "admin"), "menu-shop", 2, model);
        });

        internal static int AddUser(HttpClient admin, string username, int[] roles = null)
        {
            // Every user made here has the password pass, which the tests use to sign in as them.
            // Roles default to an empty list.
            Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = username, Password = "pass", PasswordRepeat = "pass", FirstName = username, LastName = "T", Properties = "[]", Roles = roles ?? new int[0], active = true }, out var status);
            // The reply of Users/Edit is not used; the new user's id is looked up by username
            // instead.
            return Scalar("select Id from security_Users where Username = @u", new SqlParameter("u", username));
        }

        internal static int AddRole(HttpClient admin, string name, int[] users, int[] functions)
        {
            // The reply body of Roles/Edit is the new role's id itself.
            return (int)Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = name, ParentRole = 0, Users = users, Functionals = functions }, out var status);
        }

        static JToken PostForm(HttpClient client, string url, params (string, string)[] fields)
        {
            // The older pages take form fields rather than JSON. Their reply is parsed as JSON
            // whatever its status.
            var text = client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result.Content.ReadAsStringAsync().Result;
            return JToken.Parse(text);
        }

        [Fact]
        public void MainMenuTreeIsBuiltLaidOutSearchedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Parent 0 makes a top-level main menu.
                var topId = (int)Site.Post(admin, "api/MainMenus/save", new { id = 0, name = "tree-top", parent = 0 }, out var status)["id"];
                // The picture arrives as a data URI. Saving stores its bytes in tbl_Files and
                // keeps the file's id as picId in the menu's Detail JSON.
                var childId = (int)Site.Post(admin, "api/MainMenus/save", new { id = 0, name = "tree-child", parent = topId, detail = new { pic = "data:image/png;base64,iVBORw0KGgo=" } }, out status)["id"];
                var picId = (int)JObject.Parse((string)Site.Scalar("select Detail from tbl_MainMenus where Id = " + childId))["picId"];
                // The stored file holds the decoded payload, 8 bytes, not the text of the URI.
                Assert.Equal(8, Scalar("select datalength(Data) from tbl_Files where Id = " + picId));
                // A new picture replaces the menu's own stored file, not the one the client names.
                Site.Post(admin, "api/MainMenus/save", new { id = topId, name = "tree-top", parent = 0, detail = new { pic = "data:image/png;base64,iVBORw0KGgo=", picId } }, out status);
                // The child's file is still 8 bytes long after the top menu was saved naming it.
                Assert.Equal(8, Scalar("select datalength(Data) from tbl_Files where Id = " + picId));
                // A pic that is not a valid data URI is refused with an error text in desc.
                var bad = Site.Post(admin, "api/MainMenus/save", new { id = 0, name = "tree-bad", parent = topId, detail = new { pic = "not base64!" } }, out status);
                Assert.Equal("فایل ارسال شده معتبر نیست", (string)bad["desc"]);

                // The single action value 15 is stored as four permission rows for object type 4,
                // as the count shows.
                Site.Post(admin, "api/MainMenus/savePermissions/" + topId, new[] { new { id = AdminRole, action = 15 } }, out status);
                Assert.Equal(4, Scalar($"select count(*) from security_PermissionsInRoles where ObjectType = 4 and ObjectId = {topId}"));

                // Get of a menu returns its children and the breadcrumb leading to it. For
                // tree-top that breadcrumb is the menu itself.
                var tree = Site.Get(admin, "api/MainMenus/Get/" + topId, out status);
                Assert.Equal(new[] { "tree-child" }, tree["mainMenu"].Select(m => (string)m["name"]));
                Assert.Equal(new[] { "tree-top" }, tree["breadcrumb"].Select(m => (string)m["name"]));
                // The child's breadcrumb holds both menus. They are sorted here because only the
                // members are checked, not their order.
                Assert.Equal(new[] { "tree-child", "tree-top" }, Site.Get(admin, "api/MainMenus/Get/" + childId, out status)["breadcrumb"].Select(m => (string)m["name"]).OrderBy(m => m));
                // Get/0 lists the top-level menus with a hasChild flag, which is true for tree-top
                // now that it has a child.
                var all = Site.Get(admin, "api/MainMenus/Get/0", out status)["mainMenu"];
                Assert.True((bool)all.Single(m => (int)m["id"] == topId)["hasChild"]);
                Assert.Contains(Site.Get(admin, "api/MainMenus/GetAll", out status)["mainMenu"], m => (string)m["name"] == "tree-child");

                // A layout is an array of grid items, each with a key i and a position and size.
                // Both items come back in the order saved.
                Site.Post(admin, "api/MainMenus/saveLayout/" + topId, new[] { new { i = "a", x = 0, y = 0, w = 2, h = 1 }, new { i = "b", x = 2, y = 0, w = 2, h = 1 } }, out status);
                Assert.Equal(new[] { "a", "b" }, Site.Get(admin, "api/MainMenus/Get/" + topId, out status)["layout"].Select(m => (string)m["i"]));

                AddApp(admin, "tree-app", "tree-page-one", "tree-page-two");
                // Searching for the name part finds the two pages of tree-app.
                Assert.Equal(2, Site.Get(admin, "api/MainMenus/search/tree-page", out status).Count());

                // Deleting the top menu also removes its child.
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
                // A second category in the same main menu, used for moving pages between
                // categories.
                var cat2 = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = "menus-cat2", mainMenu = app.app }, out var status)["ITEM"]["Id"];
                var rights = new[] { new { id = AdminRole, action = 15 } };
                // A menu may sit in several categories at once, and parentIds lists both of them.
                var second = (int)Site.Post(admin, "api/Menus/save", new { id = 0, name = "menus-second", parentIds = new[] { app.cat, cat2 }, rolesAction = rights, active = true }, out status)["id"];
                // The older page view of the new page renders its id in a data-page-id attribute.
                Assert.Contains("data-page-id=\"" + second + "\"", admin.GetStringAsync("Charts/DashboardPage/Index?menuId=" + second).Result);
                Assert.Equal(4, Scalar($"select count(*) from security_PermissionsInRoles where ObjectType = 2 and ObjectId = {second}"));
                var noName = Site.Post(admin, "api/Menus/save", new { id = 0, name = "", parentIds = new[] { app.cat }, rolesAction = rights }, out status);
                Assert.Equal("نام را وارد کنید", (string)noName["desc"]);

                var list = Site.Get(admin, "api/Menus/Get", out status).Where(m => (int?)m["appId"] == app.app).ToList();
                // Menus/Get lists a page once per category it is in, so menus-second appears
                // twice.
                Assert.Equal(new[] { "menus-first", "menus-second", "menus-second" }, list.Select(m => (string)m["name"]).OrderBy(m => m));
                var menu = Site.Get(admin, "api/Menus/GetMenu/" + second, out status)["menu"];
                Assert.Equal(new[] { app.cat, cat2 }, menu["parentIds"].Select(m => (int)m).OrderBy(m => m));

                // The menu read back is edited and posted whole. This renames it and keeps it in
                // cat2 only.
                menu["name"] = "menus-second-renamed";
                menu["parentIds"] = new JArray(cat2);
                Site.Post(admin, "api/Menus/save", menu, out status);
                // Saving the change records one version row of type 2 for the menu.
                Assert.Equal(1, Scalar($"select count(*) from tbl_Versions where Type = 2 and ObjectId = {second}"));
                // Only one category link remains once parentIds shrinks to cat2.
                Assert.Equal(cat2, Scalar($"select MenuCategoryId from tbl_Menu_MenuCategory where MenuId = {second}"));

                // Moved back into the first category, before the first page.
                Site.Post(admin, "api/Menus/ChangeMenuOrder", new { list = new[] { second, app.pages[0] }, menuId = second, parentCategoryId = app.cat, FromCategoryId = cat2 }, out status);
                // The list gives the new order inside the target category. Read back by parentId
                // and order, second now comes before the first page.
                Assert.Equal(new[] { second, app.pages[0] }, Site.Get(admin, "api/Menus/Get", out status).Where(m => (int?)m["parentId"] == app.cat).OrderBy(m => (int)m["order"]).Select(m => (int)m["id"]));
                // The category ids in the body give their new order, with cat2 first.
                Site.Post(admin, "api/Menus/ChangeMenuCategoryOrder", new[] { cat2, app.cat }, out status);
                Assert.True(Scalar("select [Order] from tbl_MenuCategories where Id = " + cat2) < Scalar("select [Order] from tbl_MenuCategories where Id = " + app.cat));

                var chart = AddChart("menus-chart");
                Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = chart, pageId = app.pages[0] }, out status);
                // The target category goes as the raw body. The copy's name gets a suffix, and the
                // charts on the page are copied with it.
                var copy = Site.Post(admin, "api/Menus/DuplicateMenu/" + app.pages[0], cat2, out status)["menu"]["menu"];
                var copyId = (int)copy["id"];
                Assert.Equal("menus-first (تکرار)", (string)copy["name"]);
                Assert.Equal("menus-chart", (string)Site.Scalar($"select c.Name from tbl_Menu_Chart mc join tbl_Charts c on c.Id = mc.ChartId where mc.MenuId = {copyId}"));
                // The copy's chart has the same name but a new id, so the chart itself was copied
                // rather than linked again.
                Assert.NotEqual(chart, Scalar($"select ChartId from tbl_Menu_Chart where MenuId = {copyId}"));
                // Chart ids of the page of which one begins with the other: each gets its copy's id.
                var third = (int)Site.Post(admin, "api/Menus/save", new { id = 0, name = "menus-third", parentIds = new[] { cat2 }, rolesAction = rights, active = true }, out status)["id"];
                // The first chart-on-page row gets its id from the database. The second is
                // inserted with id inPage × 10000 + 1. With inPage 37, for example, the ids are 37
                // and 370001, and ID37 is the start of ID370001.
                var inPage = Scalar($"insert into tbl_Menu_Chart (MenuId, ChartId) values ({third}, {AddChart("menus-chart-a")}); select scope_identity()");
                Site.Scalar($"insert into tbl_Menu_Chart (Id, MenuId, ChartId) values ({inPage * 10000 + 1}, {third}, {AddChart("menus-chart-b")})");
                // The stored charts order names both rows as ID followed by their id, in one row
                // of the layout.
                Site.Post(admin, "api/DashboardPage/SetChartsOrder", new { pageId = third, order = new[] { new[] { "ID" + inPage, "ID" + (inPage * 10000 + 1) } } }, out status);
                var copied = (int)Site.Post(admin, "api/Menus/DuplicateMenu/" + third, cat2, out status)["menu"]["menu"]["id"];
                // The copy's order is parsed back from its Detail by cutting off the ID prefix.
                // The entries must be exactly the copy's own two rows, its smallest and largest
                // id, so neither entry points at the original or was mixed up by the shared
                // prefix.
                var order = JObject.Parse((string)Site.Scalar("select Detail from tbl_Menus where Id = " + copied))["chartsOrder"][0].Select(m => int.Parse(((string)m).Substring(2)));
                Assert.Equal(new[] { Scalar($"select min(Id) from tbl_Menu_Chart where MenuId = {copied}"), Scalar($"select max(Id) from tbl_Menu_Chart where MenuId = {copied}") }, order.OrderBy(m => m));
                // A menu that is no dashboard page (no layout yet) is copied too, with a chart put on it.
                var link = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = "menus-link", menuCategory = app.cat }, out status)["ITEM"]["ID"];
                // CloneChart puts a copy of the chart on that plain page, so the duplicate has a
                // chart to carry over.
                Site.Post(admin, "api/Charts/CloneChart", new { Id = AddChart("menus-link-chart"), PageId = link }, out status);
                Assert.Equal("menus-link (تکرار)", (string)Site.Post(admin, "api/Menus/DuplicateMenu/" + link, cat2, out status)["menu"]["menu"]["name"]);

                // The id 987654 has no menu. The reply lists the names of the two deleted menus
                // and holds one error for the missing id.
                var deleted = Site.Post(admin, "api/Menus/Delete", new[] { second, copyId, 987654 }, out status);
                Assert.Equal(new[] { "menus-first (تکرار)", "menus-second-renamed" }, deleted["deleted"].Select(m => (string)m).OrderBy(m => m));
                Assert.Single(deleted["errors"]);
                // Deleting a menu also removes its category links.
                Assert.Equal(0, Scalar($"select count(*) from tbl_Menu_MenuCategory where MenuId in ({second}, {copyId})"));
                // Laying out a deleted page fails without the program's stack trace.
                Site.Post(admin, "api/Menus/Delete", new[] { third }, out status);
                // Both the API and the older form page answer for a deleted page, and neither
                // reply carries a stack trace field.
                Assert.Null((string)Site.Post(admin, "api/DashboardPage/SetChartsOrder", new { pageId = third, pageLayout = "fluid" }, out status)["StackTrace"]);
                Assert.Null((string)PostForm(admin, "Charts/DashboardPage/SetChartsOrder", ("pageId", third.ToString()), ("pageLayout", "rows"))["stack"]);
            }
        }

        [Fact]
        public void MenuCategoriesAreSavedListedSearchedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "cats-app", "cats-page-one", "cats-page-two");
                // Categories saved here name their main menu by appId.
                var made = new[] { "cats-new-one", "cats-new-two" }.Select(n => (int)Site.Post(admin, "api/MenuCategories/save", new { id = 0, name = n, appId = app.app }, out var s)["id"]).ToArray();
                var list = Site.Get(admin, "api/MenuCategories/Get", out var status)["list"];
                Assert.Equal(new[] { "cats-app cat", "cats-new-one", "cats-new-two" }, list.Where(m => (int)m["order"] == app.app).Select(m => (string)m["name"]).OrderBy(m => m));
                // A category made here holds no rights yet: deleting it is refused.
                var refused = Site.Post(admin, "api/MenuCategories/delete/" + made[0], new { }, out status);
                Assert.Equal("رد دسترسی", (string)refused["title"]);

                // Saving with an existing id renames the category, and the reply returns the saved
                // category.
                Assert.Equal("cats-renamed", (string)Site.Post(admin, "api/MenuCategories/save", new { id = app.cat, name = "cats-renamed", appId = app.app }, out status)["name"]);
                // The search lists the pages whose names contain the text.
                Assert.Equal(new[] { "cats-page-one", "cats-page-two" }, Site.Get(admin, "api/MenuCategories/search/cats-page", out status).Select(m => (string)m["name"]).OrderBy(m => m));
                Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = "cats-کتاب", menuCategory = app.cat, isDashboardPage = true }, out status);
                // A Persian search text finds the page with that text in its name, so non-Latin
                // names are matched as well.
                Assert.Equal(new[] { "cats-کتاب" }, Site.Get(admin, "api/MenuCategories/search/کتاب", out status).Select(m => (string)m["name"]));
                // The category made by AddApp carries the Admin role's rights, so deleting it
                // succeeds with No Content, unlike made[0].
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
                // Both pages made by AddApp are linked to the category.
                Assert.Equal(2, Scalar($"select count(*) from tbl_Menu_MenuCategory where MenuCategoryId = {app.cat}"));
                // AddApp's category gets four rights rows for the Admin role.
                Assert.Equal(4, Scalar($"select count(*) from security_PermissionsInRoles where ObjectType = 3 and ObjectId = {app.cat} and RoleId = {AdminRole}"));
                // The name is trimmed before it is saved. It is also written to tbl_Messages under
                // object type 0 and the page's id.
                var renamed = Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "  pages-one-renamed ", menuId = app.pages[0] }, out var status);
                Assert.Equal("pages-one-renamed", (string)renamed["Name"]);
                Assert.Equal("pages-one-renamed", (string)Site.Scalar($"select Message from tbl_Messages where ObjectType = 0 and ObjectId = {app.pages[0]}"));
                var empty = Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "", menuId = app.pages[0] }, out status);
                Assert.Equal("نام منو نمی تواند خالی باشد", (string)empty["desc"]);
                // editMenu renames a category when menuCategory is given, and a main menu when
                // mainMenu is given.
                Assert.Equal("pages-cat-renamed", (string)Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "pages-cat-renamed", menuCategory = app.cat }, out status)["Name"]);
                Assert.Equal("pages-app-renamed", (string)Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "pages-app-renamed", mainMenu = app.app }, out status)["Name"]);

                // The order is a list of rows of chart keys. chartsPosition gives each chart a
                // grid place for screen size 2 on a grid of six columns.
                var layout = new { pageId = app.pages[0], order = new[] { new[] { "ID1", "ID2" } }, media = 2, maxCol = 6, pageLayout = "fluid",
                    chartsPosition = new[] { new { chartIdPageId = 1, x = 0, y = 0, w = 3, h = 2 }, new { chartIdPageId = 2, x = 3, y = 0, w = 3, h = 2 } } };
                Assert.True((bool)Site.Post(admin, "api/DashboardPage/SetChartsOrder", layout, out status)["result"]);
                var page = Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status);
                Assert.Equal("fluid", (string)page["pageInfo"]["pageLayout"]);
                // The positions read back for media 2 keep their x values of 0 and 3.
                Assert.Equal(new[] { 0, 3 }, page["pageInfo"]["layout"].Single(m => (int)m["media"] == 2)["chartsPosition"].Select(m => (int)m["x"]));
                // After these changes made through the program, the page's signature still
                // matches.
                Assert.True((bool)Site.Get(admin, "api/Menus/GetMenu/" + app.pages[0], out status)["signed"]);

                // Taken out of its category only, then deleted for good.
                Site.Post(admin, "api/DashboardPage/deleteMenu", new { menuId = app.pages[1], menuCategory = app.cat }, out status);
                // Naming menuCategory only takes the page out of that category. Its tbl_Menus row
                // stays, and the category keeps one link.
                Assert.Equal(1, Scalar($"select count(*) from tbl_Menus where Id = {app.pages[1]}"));
                Assert.Equal(1, Scalar($"select count(*) from tbl_Menu_MenuCategory where MenuCategoryId = {app.cat}"));
                // deletePermanent removes the page's row itself.
                Site.Post(admin, "api/DashboardPage/deleteMenu", new { menuId = app.pages[1], deletePermanent = true }, out status);
                Assert.Equal(0, Scalar($"select count(*) from tbl_Menus where Id = {app.pages[1]}"));
                // Deleting by category and then by main menu removes both rows, so the sum of the
                // two counts is zero.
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
                // One chart is saved by the designer over a real source; the other is a bare row.
                int c1 = DesignerChart(admin, "charts-one"), c2 = AddChart("charts-two");
                // The reply of addChartToPage carries the chart's title.
                var added = Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = c1, pageId = app.pages[0] }, out var status);
                Assert.Equal("charts-one", (string)added["title"]);
                Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = c2, pageId = app.pages[0] }, out status);
                // An unknown chart id is refused with an error text in desc.
                var missing = Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = 987654, pageId = app.pages[0] }, out status);
                Assert.Equal("نمودار مورد نظر در سیستم وجود ندارد", (string)missing["desc"]);

                var page = Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status);
                Assert.Equal(new[] { "charts-one", "charts-two" }, page["charts"].Select(m => (string)m["title"]).OrderBy(m => m));
                // pageId in the page's chart list is the id of the chart-on-page row. That id
                // addresses this one placement of the chart.
                var inPage = (int)page["charts"].Single(m => (string)m["title"] == "charts-two")["pageId"];
                Assert.Equal(inPage, (int)Site.Get(admin, $"api/Dashboards/getSingleChartInfo?chartId={c2}&chartInPageId={inPage}", out status)["pageId"]);

                // The first removal returns true. A second removal of the same placement finds
                // nothing and returns false.
                Assert.True((bool)Site.Post(admin, "api/DashboardPage/removeChartFromPage", new { ChartInPageId = inPage, pageId = app.pages[0] }, out status));
                Assert.False((bool)Site.Post(admin, "api/DashboardPage/removeChartFromPage", new { ChartInPageId = inPage, pageId = app.pages[0] }, out status));
                Assert.Equal(new[] { "charts-one" }, Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status)["charts"].Select(m => (string)m["title"]));
                // A combined chart that takes itself in opens with its page.
                var combo = AddChart("charts-combo");
                // The combo detail lists the chart itself among its selected charts.
                Site.Scalar("update tbl_Charts set Detail = @d where Id = " + combo, new SqlParameter("d", "{\"dataType\":\"combo-kpi\",\"combo\":{\"selectedChart\":[{\"Id\":" + combo + "}]}}"));
                Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = combo, pageId = app.pages[0] }, out status);
                Assert.Contains(Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status)["charts"], m => (string)m["title"] == "charts-combo");

                // The page's charts as the older page editor shows them.
                var view = admin.GetStringAsync("Charts/DashboardPage/Index?menuId=" + app.pages[0]).Result;
                // The page's HTML holds the designer chart's name.
                Assert.Contains("charts-one", view);
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "chartId", c2.ToString() }, { "pageId", app.pages[0].ToString() } });
                // The older endpoint answers with Title and ChartInPageId, and that id is used to
                // take the chart off again.
                var json = JObject.Parse(admin.PostAsync("Charts/DashboardPage/addChartToPage", form).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("charts-two", (string)json["Title"]);
                form = new FormUrlEncodedContent(new Dictionary<string, string> { { "ChartInPageId", (string)json["ChartInPageId"] }, { "pageId", app.pages[0].ToString() } });
                // The reply body is the bare text true.
                Assert.Equal("true", admin.PostAsync("Charts/DashboardPage/removeChartFromPage", form).Result.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void FavouriteAndRecentMenusAreListed()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "fav-app", "fav-one", "fav-two", "fav-three");
                // Every page is marked favourite; the middle one is then unmarked.
                foreach (var id in app.pages)
                    Site.Post(admin, "api/FavoriteMenus/favorite", new { id, fav = true }, out var s);
                Site.Post(admin, "api/FavoriteMenus/favorite", new { id = app.pages[1], fav = false }, out var status);
                // Favourites are filtered by this app's main menu id, since other tests add
                // favourites of their own.
                var favourites = Site.Get(admin, "api/FavoriteMenus/get", out status)["data"].Where(m => (int)m["mainmenuId"] == app.app);
                Assert.Equal(new[] { "fav-one", "fav-three" }, favourites.Select(m => (string)m["name"]).OrderBy(m => m));
                // Opening a page also reports whether it is a favourite for the user.
                Assert.True((bool)Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status)["isFavorite"]);

                Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status);
                Site.Get(admin, "api/Dashboards/Get/" + app.pages[2], out status);
                // Page one has now been opened twice and page three once, so the counts are 2 and
                // 1, with the more opened page listed first.
                var recent = Site.Get(admin, "api/MostRecentMenus/get", out status)["data"].Where(m => (int)m["mainmenuId"] == app.app).ToList();
                Assert.Equal(new[] { "fav-one", "fav-three" }, recent.Select(m => (string)m["name"]));
                Assert.Equal(new[] { 2, 1 }, recent.Select(m => (int)m["count"]));
            }
        }

        [Fact]
        public void OlderPageEditorAddsRenamesOrdersAndDeletesMenus()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "older-app");
                // The older addMenu replies with the new page's id under result.Id.
                var ids = new[] { "older-one", "older-two" }.Select(n => (int)PostForm(admin, "Charts/DashboardPage/addMenu", ("menuName", n), ("menuCategory", app.cat.ToString()), ("isDashboardPage", "true"))["result"]["Id"]).ToArray();
                Assert.Equal("older-one-renamed", (string)PostForm(admin, "Charts/DashboardPage/editMenu", ("menuName", "older-one-renamed"), ("menuId", ids[0].ToString()))["Name"]);
                var empty = admin.PostAsync("Charts/DashboardPage/editMenu", new FormUrlEncodedContent(new Dictionary<string, string> { { "menuName", "" }, { "menuId", ids[0].ToString() } })).Result;
                // An empty name on the older page ends in status 500, while the API answers the
                // same case with an error text.
                Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
                Assert.True((bool)PostForm(admin, "Charts/DashboardPage/SetChartsOrder", ("pageId", ids[0].ToString()), ("pageLayout", "rows"))["result"]);
                // The layout choice is stored as pageLayout in the menu's Detail JSON.
                Assert.Equal("rows", (string)JObject.Parse((string)Site.Scalar("select Detail from tbl_Menus where Id = " + ids[0]))["pageLayout"]);
                // A menu that is no dashboard page has no layout yet; its page opens all the same.
                var link = (int)Site.Post(admin, "api/DashboardPage/addMenu", new { menuName = "older-link", menuCategory = app.cat }, out var status)["ITEM"]["ID"];
                // The plain page has no layout in its Detail, yet the older page view still
                // answers 200.
                Assert.Equal(HttpStatusCode.OK, admin.GetAsync("Charts/DashboardPage/Index?menuId=" + link).Result.StatusCode);
                var chart = AddChart("older-chart");
                // getChartList with type 1 lists charts of that type, and AddChart rows have type
                // 1.
                Assert.Contains(PostForm(admin, "Charts/DashboardPage/getChartList", ("type", "1")), m => (string)m["Name"] == "older-chart");
                Assert.Equal("older-chart", (string)PostForm(admin, "Charts/DashboardPage/getChartDetails", ("chartId", chart.ToString()))["Name"]);

                // The older categories view of the main menu renders the renamed page's name.
                var master = admin.GetStringAsync("Charts/DashboardPage/MenuCategories/" + app.app).Result;
                Assert.Contains("older-one-renamed", master);
                PostForm(admin, "Charts/DashboardPage/deleteMenu", ("menuId", ids[1].ToString()), ("deletePermanent", "true"));
                Assert.Equal(0, Scalar("select count(*) from tbl_Menus where Id = " + ids[1]));
            }
        }

        [Fact]
        public void PackagesAreMadeListedMovedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var rights = new[] { "15-" + AdminRole };
                // Each package gets scope 3 and the Admin role's grant. A null parent puts the
                // package at the top.
                int Create(string name, int? parent) => (int)Site.Post(admin, "api/Package/Create", new { name, scope = 3, parentId = parent, permissions = rights }, out var s)["data"]["id"];
                int one = Create("pkg-one", null), two = Create("pkg-two", one), three = Create("pkg-three", null);
                // An unknown parent id is refused with result false and a message.
                var wrongParent = Site.Post(admin, "api/Package/Create", new { name = "pkg-bad", scope = 3, parentId = 987654 }, out var status);
                Assert.False((bool)wrongParent["result"]);
                Assert.Equal("شناسه پدر اشتباه است", (string)wrongParent["message"]);

                var root = Site.Get(admin, "api/Package/Get?scope=3", out status)["data"];
                // childs counts the packages directly under pkg-one, which is only pkg-two.
                Assert.Equal(1, (int)root.Single(m => (string)m["name"] == "pkg-one")["childs"]);
                Assert.Equal(new[] { "pkg-two" }, Site.Get(admin, $"api/Package/Get?parent={one}&scope=3", out status)["data"].Select(m => (string)m["name"]));
                Site.Post(admin, "api/Package/Edit", new { id = two, name = "pkg-two-renamed", permissions = rights }, out status);
                // The q search ignores case, so PKG-TWO finds the renamed package.
                Assert.Equal(new[] { "pkg-two-renamed" }, Site.Get(admin, "api/Package/Get?q=PKG-TWO&scope=3", out status)["data"].Select(m => (string)m["name"]));

                // Two data source relations and a package go into the first package.
                var relations = new[] { "pkg-rel-one", "pkg-rel-two" }.Select(n => Scalar("insert into tbl_DatasourceInterRelationMeta (Name) values (@n); select scope_identity()", new SqlParameter("n", n))).ToArray();
                // Relation rows are inserted directly to have items of type 2 to move; type 1
                // items are packages. The call makes pkg-one the parent of pkg-three and the
                // package of both relations.
                Site.Post(admin, "api/Package/move", new { scope = 3, packageId = one, ids = new object[] { new { id = three, type = 1 }, new { id = relations[0], type = 2 }, new { id = relations[1], type = 2 } } }, out status);
                Assert.Equal(one, Scalar("select Parent from tbl_Packages where Id = " + three));
                Assert.Equal(2, Scalar($"select count(*) from tbl_DatasourceInterRelationMeta where PackageId = {one}"));
                // A package does not go into one under it.
                Assert.False((bool)Site.Post(admin, "api/Package/move", new { scope = 3, packageId = two, ids = new[] { new { id = one, type = 1 } } }, out status)["success"]);

                // Items of both kinds are deleted in one call, and the reply lists their names.
                var deleted = Site.Post(admin, "api/Package/delete", new { scope = 3, ids = new object[] { new { id = relations[0], type = 2 }, new { id = three, type = 1 } } }, out status)["info"];
                Assert.Equal(new[] { "pkg-rel-one", "pkg-three" }, deleted["deleted"].Select(m => (string)m).OrderBy(m => m));
                // Deleting pkg-one also removes pkg-three, which was moved under it, so both
                // counts are zero.
                Site.Post(admin, "api/Package/Delete/" + one, new { }, out status);
                Assert.Equal(0, Scalar($"select count(*) from tbl_Packages where Id in ({one}, {three})"));

                // The administration page's package editor.
                var made = PostForm(admin, "Moderation/Package/Create", ("name", "pkg-mvc"), ("scope", "1"), ("permissions[0]", "15-" + AdminRole));
                // The administration page takes permissions as indexed form fields, each a
                // role-action text, and replies with the new id under value.
                var mvc = (int)made["value"]["id"];
                // Editing replaces the grant with action 1, which GetInfo then shows as the only
                // permission.
                PostForm(admin, "Moderation/Package/Edit", ("id", mvc.ToString()), ("name", "pkg-mvc-renamed"), ("permissions[0]", "1-" + AdminRole));
                var info = PostForm(admin, "Moderation/Package/GetInfo", ("id", mvc.ToString()));
                Assert.Equal("pkg-mvc-renamed", (string)info["package"]["name"]);
                Assert.Equal(1, (int)info["package"]["permissions"].Single()["Action"]);
                Assert.True((bool)PostForm(admin, "Moderation/Package/Delete", ("id", mvc.ToString()))["iserr"]);
                Assert.False((bool)PostForm(admin, "Moderation/Package/Create", ("name", "pkg-mvc-bad"), ("scope", "1"), ("parentId", "987654"))["iserr"]);
            }
        }

        [Fact]
        public void CommentsOnChartsAndPublishingAreRefusedWithoutTheirLicence()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var app = AddApp(admin, "licence-app", "licence-page");
                var chart = AddChart("licence-chart");
                // Comments on charts need a module the program lacks. Save and delete both answer
                // with the same error, and no comment row is written.
                var save = Site.Post(admin, "api/ChartComments/Save", new { chartId = chart, dashboardId = app.pages[0], comment = "high", label = "Jan", measure = "sum", value = 3 }, out var status);
                Assert.Equal("ماژول کامنت روی نمودار باید به برنامه اضافه شود", (string)save["desc"]);
                Assert.Equal("ماژول کامنت روی نمودار باید به برنامه اضافه شود", (string)Site.Post(admin, "api/ChartComments/Delete/1", new { }, out status)["desc"]);
                Assert.Equal(0, Scalar("select count(*) from tbl_Comments"));
                var publish = Site.Post(admin, "api/Dashboards/Publish", new { id = app.pages[0] }, out status);
                Assert.Equal("ماژول انتشار عمومی داشبورد باید به برنامه اضافه شود", (string)publish["desc"]);
                // The app's categories endpoint answers with a licence error text.
                Assert.Equal("مجوز استفاده از برنامه معتبر نیست", (string)Site.Get(admin, "api/Menus/MenuCategories/" + app.app, out status)["desc"]);

                // Behind the check: the same filters in another order hash alike, and a page is
                // published once per user.
                var where = new List<UsersProperty> { new UsersProperty { Key = "b", Value = new List<string> { "2", "1" } }, new UsersProperty { Key = "a", Value = new List<string> { "x" } } };
                // The second list holds the same filters with the keys in another order and the
                // values of b in another order.
                var reordered = new List<UsersProperty> { where[1], new UsersProperty { Key = "b", Value = new List<string> { "1", "2" } } };
                // Sorting the filters before hashing makes both lists hash alike.
                Assert.Equal(CommentUtils.getHashFromWhere(CommentUtils.SortWhereList(where)), CommentUtils.getHashFromWhere(CommentUtils.SortWhereList(reordered)));
                // Dropping one of the filters changes the hash.
                Assert.NotEqual(CommentUtils.getHashFromWhere(CommentUtils.SortWhereList(where)), CommentUtils.getHashFromWhere(CommentUtils.SortWhereList(where.Take(1).ToList())));
                // Called directly, the publish helper returns a url. A second call for the same
                // page and user returns the same url, and the page's Get shows it.
                var url = DashboardPublishHelper.publishDashboard(new DashboardPublishHelper.SaveModel { id = app.pages[0] }, "admin");
                Assert.Equal(url, DashboardPublishHelper.publishDashboard(new DashboardPublishHelper.SaveModel { id = app.pages[0] }, "admin"));
                Assert.Equal(url, (string)Site.Get(admin, "api/Dashboards/Get/" + app.pages[0], out status)["url"]);
            }
        }

        [Fact]
        public void UsersCommentOnWorkflowsAndAreNotified()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var userId = AddUser(admin, "uc-reader");
                var role = AddRole(admin, "uc-role", new[] { userId }, new int[0]);
                // The reply body of Forms/Save is the new form's id.
                var form = (int)Site.Post(admin, "api/Forms/Save/0", new { name = "uc-form", controls = new[] { new { name = "field-1", label = "Note", type = 1 } } }, out var saved);
                // The workflow, its initiating role and an instance of it are inserted straight
                // into the tables, with 1 as the owner.
                var flow = Scalar($"insert into wrk_Workflows (Name, Form, Owner) values ('uc-flow', {form}, 1); select scope_identity()");
                Site.Scalar($"insert into wrk_WorkflowInitiators (ProcessId, RoleId) values ({flow}, {role})");
                var instance = Scalar($"insert into wrk_WorkflowInstances (FormId, FormRowId, StateType) values ({form}, 1, 1); select scope_identity()");
                // Object type 8 with action 1 gives both roles the view right on the form.
                Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({AdminRole}, 8, {form}, 1), ({role}, 8, {form}, 1)");

                // Scope 5 is used with the instance's id as the object, and each send replies with
                // value true.
                foreach (var text in new[] { "first note", "second note: 2 < 3" })
                    Assert.True((bool)Site.Post(admin, "api/UserComments/send", new { scope = 5, objectId = instance, message = text }, out var s)["value"]);
                // The reader, the only member of the initiating role, receives one unread
                // notification of type 10 per comment.
                Assert.Equal(2, Scalar($"select count(*) from tbl_Notifications where UserId = {userId} and Type = 10 and Readed = 0"));
                // The notification's content holds the text HTML-encoded, while the comments below
                // come back exactly as typed.
                Assert.Contains("second note: 2 &lt; 3", (string)Site.Scalar($"select Content from tbl_Notifications where UserId = {userId} order by Id desc limit 1"));
                using (var reader = Site.SignIn("uc-reader", "pass"))
                {
                    var got = Site.Get(reader, $"api/UserComments/get?scope=5&objectId={instance}&skip=0&take=10", out var status);
                    Assert.Equal(new[] { "first note", "second note: 2 < 3" }, got["comments"].Select(m => (string)m["Message"]));
                    Assert.Equal("admin", (string)got["comments"][0]["ownerUsername"]);
                    // Reading the comments marked the reader's notifications as read.
                    Assert.Equal(0, Scalar($"select count(*) from tbl_Notifications where UserId = {userId} and Readed = 0"));
                    // Someone else's comment can't be edited.
                    var commentId = Scalar($"select min(Id) from tbl_UserComments where ObjectId = {instance}");
                    // Sending with an id edits that comment. The comment belongs to admin, so the
                    // reader gets Access Denied.
                    var edit = Site.Post(reader, "api/UserComments/send", new { id = commentId, scope = 5, objectId = instance, message = "changed" }, out status);
                    Assert.Equal("Access Denied", (string)edit["desc"]);
                    // Asking for the same object under scope 1 is refused too.
                    Assert.Equal("Access Denied", (string)Site.Get(reader, $"api/UserComments/get?scope=1&objectId={instance}&skip=0&take=10", out status)["desc"]);
                    // The reader's own note is the third comment, which the count at the end
                    // includes.
                    Site.Post(reader, "api/UserComments/send", new { scope = 5, objectId = instance, message = "reader note" }, out status);
                }
                // Without the view right on the form, the comments are closed.
                Site.Scalar($"delete from security_PermissionsInRoles where RoleId = {role} and ObjectType = 8");
                // The right was removed from the database, and the new sign-in's request is
                // refused.
                using (var reader = Site.SignIn("uc-reader", "pass"))
                    Assert.Equal("Access Denied", (string)Site.Get(reader, $"api/UserComments/get?scope=5&objectId={instance}&skip=0&take=10", out var status)["desc"]);
                // The comments of a deleted user are still listed.
                Site.Post(admin, "api/Users/Delete", new[] { userId }, out var deleted);
                // Once the reader is deleted, admin still gets all three comments, the reader's
                // own among them.
                Assert.Equal(3, Site.Get(admin, $"api/UserComments/get?scope=5&objectId={instance}&skip=0&take=10", out deleted)["comments"].Count());
            }
        }

        [Fact]
        public void NotificationsAreListedReadAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var userId = AddUser(admin, "nt-user");
                var app = AddApp(admin, "nt-app");
                var rights = new[] { new { id = AdminRole, action = 15 } };
                // One rule item: delivery type 0, events 3 and 4, the new user, and a colour.
                var notify = new { enable = true, items = new[] { new { types = new[] { 0 }, events = new[] { 3, 4 }, users = new[] { userId }, color = "blue" } } };
                // The page starts out inactive, with the rule stored among its notifications.
                var page = (int)Site.Post(admin, "api/Menus/save", new { id = 0, name = "nt-page", parentIds = new[] { app.cat }, rolesAction = rights, active = false, notifications = notify }, out var status)["id"];
                // The three saves switch the page on, off and on again. The user gets one
                // notification per switch, three in all.
                foreach (var active in new[] { true, false, true })
                    Site.Post(admin, "api/Menus/save", new { id = page, name = "nt-page", parentIds = new[] { app.cat }, rolesAction = rights, active, notifications = notify }, out status);
                // The rule comes back under menu.notifications as it was saved.
                var rules = Site.Get(admin, "api/Menus/GetMenu/" + page, out status)["menu"]["notifications"];
                Assert.True((bool)rules["enable"]);
                Assert.Equal(new[] { 3, 4 }, rules["items"].Single()["events"].Select(m => (int)m).OrderBy(m => m));
                Assert.Equal(new[] { userId }, rules["items"].Single()["users"].Select(m => (int)m));

                using (var user = Site.SignIn("nt-user", "pass"))
                {
                    var list = Site.Get(user, "api/Notification/Get", out status)["notification"];
                    Assert.Equal(3, list.Count());
                    Assert.All(list, m => Assert.Equal(page, (int)m["MenuId"]));
                    // The last listed notification is the one marked read here and deleted later.
                    var first = (int)list.Last()["Id"];
                    Site.Post(user, $"api/Notification/Read?id={first}&read=true", new { }, out status);
                    Assert.True((bool)Site.Get(user, "api/Notification/Get", out status)["notification"].Single(m => (int)m["Id"] == first)["Readed"]);
                    // The main menu reply counts the user's unread notifications, two of the
                    // three.
                    Assert.Equal(2, (int)Site.Get(user, "api/MainMenus/Get/0", out status)["notificationCount"]);
                    // An offset of 2 skips two of the three notifications and leaves one.
                    Assert.Single(Site.Get(user, "api/Notification/Get?offset=2", out status)["notification"]);

                    // Someone else's notification is not theirs to read.
                    var refused = Site.Post(admin, $"api/Notification/Read?id={first}&read=false", new { }, out status);
                    Assert.Equal("رد دسترسی", (string)refused["desc"]);

                    // readAll marks all of the user's notifications as read.
                    Site.Post(user, "api/Notification/readAll", new { }, out status);
                    Assert.Equal(0, Scalar($"select count(*) from tbl_Notifications where UserId = {userId} and Readed = 0"));
                    Site.Post(user, "api/Notification/delete/" + first, new { }, out status);
                    Assert.Equal(2, Site.Get(user, "api/Notification/Get", out status)["notification"].Count());
                    // deleteAll removes the two that remain.
                    Site.Post(user, "api/Notification/deleteAll", new { }, out status);
                    Assert.Empty(Site.Get(user, "api/Notification/Get", out status)["notification"]);
                }
            }
        }

        [Fact]
        public void RightsOnItemsDecideWhatAnotherUserSeesAndChanges()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var userId = AddUser(admin, "rt-user");
                // The role grants functions 1, 5, 19 and 30 but no right on any item.
                var role = AddRole(admin, "rt-role", new[] { userId }, new[] { 1, 5, 19, 30 });
                var app = AddApp(admin, "rt-app", "rt-page");
                // The package is made by admin without any permissions.
                var package = (int)Site.Post(admin, "api/Package/Create", new { name = "rt-package", scope = 1 }, out var status)["data"]["id"];
                using (var user = Site.SignIn("rt-user", "pass"))
                {
                    // Without rights on items, the page is not listed, and opening or renaming it
                    // is refused with a title. Saving the main menu and changing the package are
                    // refused as well.
                    Assert.DoesNotContain(Site.Get(user, "api/Menus/Get", out status), m => (int)m["id"] == app.pages[0]);
                    Assert.Equal("رد دسترسی", (string)Site.Get(user, "api/Dashboards/Get/" + app.pages[0], out status)["title"]);
                    Assert.Equal("رد دسترسی", (string)Site.Post(user, "api/DashboardPage/editMenu", new { menuName = "x", menuId = app.pages[0] }, out status)["title"]);
                    Assert.Equal("Access Denied!", (string)Site.Post(user, "api/MainMenus/save", new { id = app.app, name = "x", parent = 0 }, out status)["title"]);
                    Assert.Equal("شما اجازه ویرایش این بسته را ندارید", (string)Site.Post(user, "api/Package/Edit", new { id = package, name = "x" }, out status)["desc"]);
                    Assert.Equal("شما اجازه ویرایش این بسته را ندارید", (string)Site.Post(user, "api/Package/move", new { scope = 1, ids = new[] { new { id = package, type = 1 } } }, out status)["desc"]);
                    Assert.Equal("شما اجازه ویرایش این بسته را ندارید", (string)Site.Post(user, "api/Package/Delete/" + package, new { }, out status)["desc"]);
                    Assert.Equal("Access Denied!", (string)Site.Post(user, "api/MainMenus/saveLayout/" + app.app, new[] { new { i = "a", x = 0, y = 0, w = 1, h = 1 } }, out status)["title"]);

                    // With the view right on the page and its category it is listed and opens, not editable.
                    Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({role}, 2, {app.pages[0]}, 1), ({role}, 3, {app.cat}, 1)");
                    // Object type 2 is the page and type 3 its category, both granted action 1
                    // through the role.
                    Assert.Contains(Site.Get(user, "api/Menus/Get", out status), m => (int)m["id"] == app.pages[0]);
                    // The page now opens, but edit comes back false, and JustEdit lists only the
                    // pages the user may edit.
                    Assert.False((bool)Site.Get(user, "api/Dashboards/Get/" + app.pages[0], out status)["edit"]);
                    Assert.Empty(Site.Get(user, "api/Menus/Get?JustEdit=true", out status).Where(m => (int)m["id"] == app.pages[0]));
                    // What a user makes is theirs.
                    var own = (int)Site.Post(user, "api/MainMenus/save", new { id = 0, name = "rt-own", parent = 0 }, out status)["id"];
                    // A main menu the user made can be renamed by that user without any grant.
                    Assert.Equal("rt-own-renamed", (string)Site.Post(user, "api/MainMenus/save", new { id = own, name = "rt-own-renamed", parent = 0 }, out status)["name"]);
                }
            }
        }

        [Fact]
        public void InactiveAndChangedPagesAndPageEventsAreHandled()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var userId = AddUser(admin, "ev-user");
                var app = AddApp(admin, "ev-app");
                var rights = new[] { new { id = AdminRole, action = 15 } };
                // The rule item watches events 1 and 2 of the page for the new user.
                var notify = new { enable = true, items = new[] { new { types = new[] { 0 }, events = new[] { 1, 2 }, users = new[] { userId }, color = "green" } } };
                var page = (int)Site.Post(admin, "api/Menus/save", new { id = 0, name = "ev-page", parentIds = new[] { app.cat }, rolesAction = rights, active = false, notifications = notify }, out var status)["id"];
                // An inactive page is refused with an error text in desc.
                Assert.Equal("داشبورد مورد نظر غیر فعال است", (string)Site.Get(admin, "api/Dashboards/Get/" + page, out status)["desc"]);

                Site.Post(admin, "api/Menus/save", new { id = page, name = "ev-page", parentIds = new[] { app.cat }, rolesAction = rights, active = true, notifications = notify }, out status);
                var chart = AddChart("ev-chart");
                // The chart is put on and taken off twice, once through the API and once through
                // the older form page.
                var inPage = (int)Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = chart, pageId = page }, out status)["pageId"];
                Site.Post(admin, "api/DashboardPage/removeChartFromPage", new { ChartInPageId = inPage, pageId = page }, out status);
                inPage = (int)Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = chart, pageId = page }, out status)["pageId"];
                admin.PostAsync("Charts/DashboardPage/removeChartFromPage", new FormUrlEncodedContent(new Dictionary<string, string> { { "ChartInPageId", inPage.ToString() }, { "pageId", page.ToString() } })).Wait();
                // The chart events (2: put on or taken off, then 1: the page changed) reach the
                // subscriber, not the page switched on.
                var contents = Enumerable.Range(0, 8).Select(i => (string)Site.Scalar($"select Content from tbl_Notifications where UserId = {userId} order by Id limit 1 offset {i}")).ToArray();
                // The notifications are read in id order. Each round gives a chart-added line, a
                // page-changed line, a chart-removed line and another page-changed line, and the
                // second round repeats the first four.
                Assert.Equal(8, Scalar($"select count(*) from tbl_Notifications where UserId = {userId}"));
                Assert.Equal(new[] { "نمودار «ev-chart» در داشبورد «ev-page» قرار گرفت", "داشبورد «ev-page» تغییر کرد", "نمودار «ev-chart» از داشبورد «ev-page» برداشته شد", "داشبورد «ev-page» تغییر کرد" }, contents.Take(4));
                Assert.Equal(contents.Take(4), contents.Skip(4));

                // A page changed outside the program fails its signature but still opens.
                Site.Scalar($"update tbl_Menus set Name = 'ev-page-changed' where Id = {page}");
                // The name was changed straight in the table, so the signature no longer matches
                // and signed is false. The page still opens under its new name.
                Assert.False((bool)Site.Get(admin, "api/Menus/GetMenu/" + page, out status)["signed"]);
                Assert.Equal("ev-page-changed", (string)Site.Get(admin, "api/Dashboards/Get/" + page, out status)["title"]);
            }
        }
    }
}
