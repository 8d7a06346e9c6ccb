/*
 * Exercises the program's OLAP endpoints over HTTP against a running site, checking each answer
 * through JSON fields and direct SQL on its tables. A single lazily built SQL Server source of
 * four shop rows is shared by most facts, and each fact refers to its columns through F. Users,
 * roles, menus and some sources are added through the API or by inserting rows directly. Facts
 * sign in afresh and depend only on the shared source, not on each other's order, though they all
 * add rows to the same database.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// OLAP and the analytical model: calculated columns of a source, the chart designer (cubes,
    /// dimensions, members), charts saved from it, OLAP charts and map symbols, and the model's
    /// jobs refused behind the licence's Dax module, through the running program.
    /// </summary>
    public class OlapTests
    {
        /// <summary>
        /// The refusal text the server returns in desc whenever a job needs the analytical model's
        /// module; the facts compare answers against it rather than repeating it.
        /// </summary>
        const string NoDax = "ماژول استفاده از مدل داده‌ای برای شما فعال نیست.";

        /// <summary>
        /// A source of a shop's sales (city, amount, lat, lng), every right on it for the role Admin.
        /// </summary>
        static readonly Lazy<int> Source = new Lazy<int>(() =>
        {
            DataSourcesTests.SqlServer("OlapShop", "CREATE TABLE shop (city nvarchar(50), amount int, lat float, lng float); " +
                "INSERT INTO shop VALUES (N'Tehran', 10, 35.7, 51.4), (N'Tehran', 5, 35.71, 51.41), (N'Shiraz', 20, 29.6, 52.5), (N'Qom', 7, 34.6, 50.9)");
            var model = new { Name = "olap-shop", Host = "127.0.0.1", Port = 14333, Database = "OlapShop", Username = "sa", Password = "sa", AutoRefresh = "0", Query = "SELECT * FROM shop", RolesActions = new[] { "15-1" } };
            // Returns the new source's id, which becomes Source.Value.
            return DataSourcesTests.AddSource(Site.SignIn("admin", "admin"), "olap-shop", 2, model);
        });

        /// <summary>
        /// Builds the bracketed column reference the server expects in formulas; with source id 12,
        /// F("amount") gives "[id12].[amount]".
        /// </summary>
        static string F(string column) => "[id" + Source.Value + "].[" + column + "]";
        /// <summary>
        /// Reads, on each use, the table name the server gave the source; it serves as the cube
        /// name in the designer calls.
        /// </summary>
        static string Table => (string)Site.Scalar("select TableName from tbl_DataSources where Id = @id", new SqlParameter("id", Source.Value));

        /// <summary>
        /// A source of another model (ModelType) or kind (Type 1: an OLAP cube) kept as a row only,
        /// with the view right for Admin.
        /// </summary>
        static int Row(string name, int type, int modelType, string detail = "{}") => Convert.ToInt32(Site.Scalar(
            "INSERT INTO tbl_DataSources (Name, TableName, Type, ModelType, SystemType, Status, Detail, AutoReresh, Version, CreateDate, Trash) VALUES (@n, @n, @t, @m, 1, 0, @d, 0, 1, getdate(), 0); " +
            "SELECT CAST(scope_identity() AS int)", new SqlParameter("n", name), new SqlParameter("t", type), new SqlParameter("m", modelType), new SqlParameter("d", detail)));

        [Fact]
        public void Calculated_columns_of_a_source_are_added_read_and_deleted()
        {
            var admin = Site.SignIn("admin", "admin");
            Reader(admin, "olap-col-reader");
            var twice = Site.Post(admin, "api/Olap/addColumn", new { datasourceId = Source.Value, name = "olap-twice", formula = F("amount") + " * 2" }, out var status);
            Assert.True(status == HttpStatusCode.OK, twice?.ToString());
            // A numeric formula comes back with data type 6, while the plain city column below
            // comes back with 2.
            Assert.Equal(6, (int)twice["dataType"]);
            var label = Site.Post(admin, "api/Olap/addColumn", new { datasourceId = Source.Value, name = "olap-label", formula = F("city") }, out status);
            Assert.Equal(2, (int)label["dataType"]);
            // A name equal to an existing column of the source, here city, is refused as a
            // duplicate.
            var same = Site.Post(admin, "api/Olap/addColumn", new { datasourceId = Source.Value, name = "city", formula = F("amount") }, out status);
            Assert.Equal("نام انتخابی تکراری است", (string)same["desc"]);

            // The CalcId in dataInfo is the key the get and delete routes take.
            var id = (int)twice["dataInfo"]["CalcId"];
            Assert.Equal(F("amount") + " * 2", (string)Site.Get(admin, "api/Olap/getCalculatedColumn/" + id, out status)["formula"]);
            // Picks the shop source out of all listed sources and keeps only its column names.
            var columns = Site.Get(admin, "api/Olap/getDatasources", out status).Single(m => (int)m["id"] == Source.Value)["columns"].Select(m => (string)m["name"]);
            Assert.Contains("olap-label", columns);
            // A reader of the source (view right only) changes none of its columns.
            var reader = Site.SignIn("olap-col-reader", "pass");
            Assert.Equal("رد دسترسی", (string)Site.Post(reader, "api/Olap/addColumn", new { datasourceId = Source.Value, name = "olap-read", formula = F("amount") }, out status)["title"]);
            Assert.Equal("رد دسترسی", (string)Site.Post(reader, "api/Olap/deleteColumn/" + id, new { }, out status)["title"]);
            // Checks the database too, so a refusal that still stored the column would fail.
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_OlapCalculatedColumn where Name = 'olap-read'")));
            Site.Post(admin, "api/Olap/deleteColumn/" + id, new { }, out status);
            // The admin's delete is proved by the row being gone, not by the response.
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_OlapCalculatedColumn where Id = " + id)));
        }

        /// <summary>
        /// A user whose role holds the view right on the shop's source and no function.
        /// </summary>
        static void Reader(HttpClient admin, string name)
        {
            // The role gets the new user and an empty function list; the user signs in later with
            // the password pass.
            var role = MenusTests.AddRole(admin, name, new[] { MenusTests.AddUser(admin, name) }, new int[0]);
            // ObjectType 6 with Action 1 is the view right on the shop source, written straight
            // into the permission table.
            Site.Scalar("INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (@r, 6, @s, 1)", new SqlParameter("r", role), new SqlParameter("s", Source.Value));
        }

        [Fact]
        public void The_chart_designer_reads_a_sources_cube_members_and_field_types()
        {
            var admin = Site.SignIn("admin", "admin");
            var cubes = Site.Get(admin, "api/OlapChartDesign/CubeList?DataSourceId=" + Source.Value, out var status);
            // The first row of CubeList holds the source's table name followed by its given name.
            Assert.Equal(new[] { Table, "olap-shop" }, cubes["data"][0].Select(m => (string)m));
            var info = Site.Get(admin, "api/OlapChartDesign/CubeInformation?DataSourceId=" + Source.Value, out status);
            // Take(4) keeps only the first four hierarchies, which must follow the table's column
            // order.
            Assert.Equal(new[] { "city", "amount", "lat", "lng" }, info["cubeInfoNew"]["Dimensions"][0]["Hierarchies"].Select(m => (string)m["Name"]).Take(4));

            var members = Site.Post(admin, "api/OlapChartDesign/GetMember", new { DataSourceId = Source.Value, Uniquename = F("city"), query = "ra", orderBy = F("city"), orderType = "desc" }, out status);
            // The search text ra matches Tehran and Shiraz but not Qom; descending order puts
            // Tehran first, with its two rows counted as 2 and Shiraz's one as 1.
            Assert.Equal(new[] { "Tehran:2", "Shiraz:1" }, members["data"].Select(m => (string)m["CAPTION"] + ":" + (int)m["Count"]));
            // The amount column is reported as numeric.
            Assert.True((bool)Site.Post(admin, "api/OlapChartDesign/GetMember", new { DataSourceId = Source.Value, Uniquename = F("amount") }, out status)["IsNumeric"]);
            var schema = Site.Post(admin, "Moderation/OlapChartDesign/GetSchema", new { CubeName = Table, DataSourceId = Source.Value, CalculatedFields = new[] { new[] { "t", "T", F("amount") + " * 2" }, new[] { "c", "C", F("city") } } }, out status);
            // Each field row's fourth entry reads True for the numeric t field and False for the
            // text c field.
            Assert.Equal(new[] { "True", "False" }, schema["data"].Select(m => (string)m[3]));
            var query = "api/OlapChartDesign/GetSchema?CubeName=" + Table + "&DataSourceId=" + Source.Value + "&Uniquename=";
            var fields = new[] { new[] { "t", "T", F("amount") + " * 2" }, new[] { "c", "C", F("city") } };
            // Spreads each field's three strings into indexed query keys, such as
            // CalculatedFields[0][2] with the escaped text of the amount formula times 2.
            schema = Site.Get(admin, query + string.Concat(fields.SelectMany((f, i) => f.Select((v, j) => $"&CalculatedFields[{i}][{j}]=" + Uri.EscapeDataString(v)))), out status);
            Assert.Equal(new[] { "True", "False" }, schema["CalculatedFields"].Select(m => (string)m[3]));
            // Without calculated fields both routes answer with an empty list.
            Assert.Empty(Site.Get(admin, query, out status)["CalculatedFields"]);
            Assert.Empty(Site.Post(admin, "Moderation/OlapChartDesign/GetSchema", new { CubeName = Table, DataSourceId = Source.Value }, out status)["data"]);
            // Calculated fields are SQL: a reader of the source who is no chart designer is refused.
            Reader(admin, "olap-field-reader");
            var reader = Site.SignIn("olap-field-reader", "pass");
            // The GET route refuses the reader with the usual access-denied title.
            Assert.Equal("رد دسترسی", (string)Site.Get(reader, query + "&CalculatedFields[0][0]=t&CalculatedFields[0][1]=T&CalculatedFields[0][2]=" + Uri.EscapeDataString(F("amount")), out status)["title"]);
            // Posted with PostAsync directly so the raw status code can be checked.
            var older = reader.PostAsync("Moderation/OlapChartDesign/GetSchema", new StringContent(JToken.FromObject(new { CubeName = Table, DataSourceId = Source.Value, CalculatedFields = fields }).ToString(), System.Text.Encoding.UTF8, "application/json")).Result;
            // The Moderation route answers the same reader with a server error instead of a JSON
            // refusal.
            Assert.Equal(HttpStatusCode.InternalServerError, older.StatusCode);
            // The designer page carries the source id in a data attribute.
            Assert.Contains("data-datasource-id=\"" + Source.Value + "\"", admin.GetAsync("Moderation/OlapChartDesign/Index?DataSourceId=" + Source.Value).Result.Content.ReadAsStringAsync().Result);

            // An id with no source behind it gets the same access-denied title as a source without
            // rights.
            var other = Site.Get(admin, "api/OlapChartDesign/CubeList?DataSourceId=987654", out status);
            Assert.Equal("رد دسترسی", (string)other["title"]);
        }

        [Fact]
        public void Charts_are_saved_from_the_designer_with_their_rights_and_pages()
        {
            var admin = Site.SignIn("admin", "admin");
            // A page of menu type 4 is inserted directly, with scope_identity giving its id.
            var page = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Menus (Name, Type, Link, Detail, [Order], MenuCategoryId, Active, ShowWhenInactive, showTitle, showTitleFullscreen) VALUES ('olap-page', 4, '#', '{}', 0, 0, 1, 0, 1, 1); SELECT CAST(scope_identity() AS int)"));
            // Role 1 gets actions 1 and 2 on the page (ObjectType 2) so it can place charts on it.
            Site.Scalar("INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (1, 2, @p, 1), (1, 2, @p, 2)", new SqlParameter("p", page));
            // An id of -1 with editMode false creates a chart, a positive id edits that chart; the
            // chart groups rows by city and sums amount.
            object Chart(int id, string name, int[] pages, params string[] actions) => new
            {
                DataSourceId = Source.Value, editMode = id > 0, id, xTitleFarsi = name, cubeName = Table, detail = "{}",
                hierarchy = new[] { new { Name = "city", formula = F("city") } }, seriesLevel = new[] { new { Name = "total", formula = "sum(" + F("amount") + ")" } },
                ChartActions = actions, chartExtraActions = new object[0], Menus = pages.Select(p => p.ToString())
            };
            // Tests each of actions 1, 2, 4 and 8 of role 1 on the chart (ObjectType 1) and joins
            // those present, such as "1,2".
            string Rights(int chart) => string.Join(",", new[] { 1, 2, 4, 8 }.Where(a => Convert.ToInt32(Site.Scalar($"select count(*) from security_PermissionsInRoles where RoleId = 1 and ObjectType = 1 and ObjectId = {chart} and Action = {a}")) > 0));

            var saved = (int)Site.Post(admin, "api/OlapChartDesign/SaveChart", Chart(-1, "olap-saved", new[] { page }, "1-2"), out var status)["id"];
            // ChartActions of "1-2" leave role 1 holding actions 1 and 2.
            Assert.Equal("1,2", Rights(saved));
            // The chart is linked to the page through tbl_Menu_Chart.
            Assert.Equal(page, Convert.ToInt32(Site.Scalar("select MenuId from tbl_Menu_Chart where ChartId = " + saved)));
            var data = Site.Post(admin, "api/ChartData/getData", new { chartId = saved, ChartInfo = new { Id = saved } }, out status);
            // Sums per city in sorted order: Qom 7, Shiraz 20, and Tehran 10 + 5 = 15; each matrix
            // row's caption is paired with the series value at the same index.
            Assert.Equal(new[] { "Qom=7", "Shiraz=20", "Tehran=15" }, data["matrix"].Select((m, i) => (string)m["captions"][0] + "=" + (string)data["series"]["data"][i][0]));

            // Another user's role given view on a second chart of the page: he sees that chart and
            // its data, not the first; the maker (not holding right 8) reads the chart's rights.
            Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "olap-viewer", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = true }, out status);
            // Roles/Edit answers with the new role's id as a bare value.
            var role = (int)Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = "olap-viewers", ParentRole = 0, Users = new[] { Convert.ToInt32(Site.Scalar("select Id from security_Users where Username = 'olap-viewer'")) }, Functionals = new int[0] }, out status);
            // The new role may view the page, but holds no right on either chart yet.
            Site.Scalar("INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (@r, 2, @p, 1)", new SqlParameter("r", role), new SqlParameter("p", page));
            // The second chart also grants the new role action 1.
            var seen = (int)Site.Post(admin, "api/OlapChartDesign/SaveChart", Chart(-1, "olap-seen", new[] { page }, "1-2", role + "-1"), out status)["id"];
            var viewer = Site.SignIn("olap-viewer", "pass-1");
            // Only the chart the viewer's role holds a right on is listed for the page.
            Assert.Equal(new[] { "olap-seen" }, Site.Get(viewer, "api/Dashboards/Get/" + page, out status)["charts"].Select(m => (string)m["title"]));
            // Three matrix rows, one per city.
            Assert.Equal(3, Site.Get(viewer, "api/ChartData/GetChart?ChartInPageId=-1&Id=" + seen, out status)["matrix"].Count());
            Assert.Equal("رد دسترسی", (string)Site.Get(viewer, "api/ChartData/GetChart?ChartInPageId=-1&Id=" + saved, out status)["title"]);
            // Reading a chart's rights is refused to the viewer even on the chart he may see.
            Assert.Equal("رد دسترسی", (string)Site.Get(viewer, "api/Permissions/GetChartPermissions/" + seen, out status)["title"]);
            var rights = Site.Get(admin, "api/Permissions/GetChartPermissions/" + seen, out status)["roles"];
            // Pairs are sorted as strings; role 1 has 1 + 2 = 3 from "1-2", the viewer's role 1
            // from its "-1".
            Assert.Equal("1:3," + role + ":1", string.Join(",", rights.Select(m => (int)m["roleId"] + ":" + (int)m["actionSum"]).OrderBy(m => m)));

            // Saving with no pages and "1-4" renames the chart, adds action 4 to the kept 1 and 2,
            // and removes its page link.
            Site.Post(admin, "api/OlapChartDesign/SaveChart", Chart(saved, "olap-renamed", new int[0], "1-4"), out status);
            Assert.Equal("olap-renamed", (string)Site.Scalar("select Name from tbl_Charts where Id = " + saved));
            Assert.Equal("1,2,4", Rights(saved));
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_Menu_Chart where ChartId = " + saved)));
            // The Moderation save answers with the new id in data, and "1-1" leaves role 1 holding
            // action 1 only.
            var older = Site.Post(admin, "Moderation/OlapChartDesign/SaveChart", new { DataSourceId = Source.Value, xTitleFarsi = "olap-older", cubeName = Table, detail = "{}", ChartActions = new[] { "1-1" } }, out status);
            Assert.Equal("1", Rights((int)older["data"]));
        }

        [Fact]
        public void Map_symbols_group_a_sources_points_on_the_grid_of_the_zoom()
        {
            var admin = Site.SignIn("admin", "admin");
            // The bounds, latitude 25 to 40 and longitude 45 to 60, hold all four shop points.
            var map = new { lat = F("lat"), lng = F("lng"), bounds = new { _southWest = new { lat = 25, lng = 45 }, _northEast = new { lat = 40, lng = 60 } }, zoomLevel = 7, maxSymbol = 100 };
            // With no hierarchies or series the symbols come from the lat and lng columns alone.
            var symbols = Site.Post(admin, "api/Map/getSymbols", new { ChartInfo = new { DataSourceId = Source.Value, Hierarchies = new object[0], SeriesLevel = new object[0] }, mapModel = map }, out var status);
            Assert.True(status == HttpStatusCode.OK, symbols?.ToString());
            // The third entry of each symbol is its count: Tehran's two points, a hundredth of a
            // degree apart, fall in one cell at zoom 7 and count 2, Shiraz and Qom 1 each; sorting
            // makes the check independent of the server's order.
            Assert.Equal(new[] { "2", "1", "1" }, symbols["series"]["data"].Select(m => (string)m[2]).OrderByDescending(m => m));
            // Shown east to 52: Shiraz (52.5) is left out.
            var west = new { map.lat, map.lng, bounds = new { map.bounds._southWest, _northEast = new { lat = 40, lng = 52 } }, map.zoomLevel, map.maxSymbol };
            symbols = Site.Post(admin, "api/Map/getSymbols", new { ChartInfo = new { DataSourceId = Source.Value, Hierarchies = new object[0], SeriesLevel = new object[0] }, mapModel = west }, out status);
            // With Shiraz outside, Tehran's 2 and Qom's 1 remain.
            Assert.Equal(new[] { "2", "1" }, symbols["series"]["data"].Select(m => (string)m[2]).OrderByDescending(m => m));
        }

        [Fact]
        public void Map_data_is_uploaded_listed_renamed_and_removed()
        {
            var admin = Site.SignIn("admin", "admin");
            // The multipart form holds the name and a GeoJSON FeatureCollection with no features
            // as the file.
            var upload = admin.PostAsync("api/Map/Upload", new System.Net.Http.MultipartFormDataContent
            {
                { new System.Net.Http.StringContent("olap-map"), "name" },
                { new System.Net.Http.StringContent("{\"type\":\"FeatureCollection\",\"features\":[]}"), "file", "iran.json" }
            }).Result.Content.ReadAsStringAsync().Result;
            // The id of the stored map comes from the upload's JSON answer.
            var id = (int)JToken.Parse(upload)["id"];
            Assert.Contains(Site.Get(admin, "api/Map/GetList", out var status)["data"], m => (string)m["Name"] == "olap-map");
            Site.Post(admin, "api/Map/edit", new { id, name = "olap-map-2" }, out status);
            Assert.Equal("olap-map-2", (string)Site.Get(admin, "api/Map/Get?Id=" + id, out status)["data"]["name"]);
            // Function 2 proves enough for the editor's rename below, while function 3 leaves the
            // viewer's upload refused.
            MenusTests.AddRole(admin, "map-editors", new[] { MenusTests.AddUser(admin, "map-editor") }, new[] { 2 });
            MenusTests.AddRole(admin, "map-viewers", new[] { MenusTests.AddUser(admin, "map-viewer") }, new[] { 3 });
            Site.Post(Site.SignIn("map-editor", "pass"), "api/Map/edit", new { id, name = "olap-map-3" }, out status);
            Assert.Equal("olap-map-3", (string)Site.Get(admin, "api/Map/Get?Id=" + id, out status)["data"]["name"]);
            var refused = Site.SignIn("map-viewer", "pass").PostAsync("api/Map/Upload", new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent("viewer-map"), "name" },
                { new System.Net.Http.StringContent("{\"type\":\"FeatureCollection\",\"features\":[]}"), "file", "iran.json" } }).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal("رد دسترسی", (string)JToken.Parse(refused)["title"]);
            Site.Post(admin, "api/Map/remove?Id=" + id, new { }, out status);
            // After removal, Get answers with success false.
            Assert.False((bool)Site.Get(admin, "api/Map/Get?Id=" + id, out status)["success"]);
        }

        [Fact]
        public void OLAP_sources_and_the_analytical_model_are_refused_by_the_licence()
        {
            var admin = Site.SignIn("admin", "admin");
            // A Type 1 source is refused by the licence with its own message, not with NoDax.
            var olap = Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = 1, IsEdit = false, model = new { Name = "olap-refused", Host = "127.0.0.1", Database = "Sales" } }, out var status);
            Assert.Equal("جواز استفاده از برنامه استفاده از این منبع داده را محدود کرده است.", (string)olap["desc"]);
            Assert.Equal(NoDax, (string)Site.Post(admin, "api/Olap/Rebuild", new { }, out status)["desc"]);
            Assert.Equal(NoDax, (string)Site.Post(admin, "api/Olap/addTable", new { datasourceId = Source.Value, name = "t", formula = "x" }, out status)["desc"]);
            // A row of Type 2 with ModelType 1 belongs to the analytical model.
            var model = Row("olap-model", 2, 1);
            // Role 1 gets action 2 on it, so the refusal below comes from the module, not from
            // rights.
            Site.Scalar("INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (1, 6, @m, 2)", new SqlParameter("m", model));
            Assert.Equal(NoDax, (string)Site.Post(admin, "api/Olap/addColumn", new { datasourceId = model, name = "m", formula = "1" }, out status)["desc"]);
            // The calculated column is inserted directly, since the API refuses to add it, so its
            // get and delete can be tried.
            var dax = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_OlapCalculatedColumn (DatasourceId, Name, Formula, FormulaType, ColumnType, DataType) VALUES (@d, 'olap-dax', '1', 1, 1, 6); SELECT CAST(scope_identity() AS int)", new SqlParameter("d", model)));
            Assert.Equal(NoDax, (string)Site.Get(admin, "api/Olap/getCalculatedColumn/" + dax, out status)["desc"]);
            Assert.Equal(NoDax, (string)Site.Post(admin, "api/Olap/deleteColumn/" + dax, new { }, out status)["desc"]);
            // The shop source's id sent to getCalcTable gets its own message rather than NoDax.
            Assert.Equal("شناسه نامعتبر است", (string)Site.Get(admin, "api/Olap/getCalcTable/" + Source.Value, out status)["desc"]);
        }

        [Fact]
        public void Sources_of_the_analytical_model_are_refused_on_save_and_refresh()
        {
            var admin = Site.SignIn("admin", "admin");
            // Every field but the name and ModelType is the same for both sources; ModelType 1
            // puts the source in the analytical model.
            object Model(string name, int modelType) => new { Name = name, Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "sa", AutoRefresh = "0", Query = "SELECT 1 AS one", RolesActions = new[] { "15-1" }, ModelType = modelType };

            var refused = Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = 2, IsEdit = false, model = Model("olap-analytical", 1) }, out var status);
            Assert.Equal(NoDax, (string)refused["desc"]);
            // The refused save wrote no source row.
            Assert.Equal(0, MenusTests.Scalar("select count(*) from tbl_DataSources where Name = @n", new SqlParameter("n", "olap-analytical")));

            var id = DataSourcesTests.AddSource(admin, "olap-report", 2, Model("olap-report", 0));
            // Refresh takes the source's UniqueId, not its numeric id.
            var unique = (string)Site.Scalar("select UniqueId from tbl_DataSources where Id = " + id);
            // Site.Client() is not signed in; the user is given in the query instead.
            Assert.True((bool)Site.Get(Site.Client(), "api/Datasources/Refresh?id=" + unique + "&username=admin", out status)["success"]);
            // The refresh of a report source writes no Olap log entry for it.
            Assert.Equal(0, MenusTests.Scalar("select count(*) from tbl_Logs where Subject = 'Olap' and EntityType = @n", new SqlParameter("n", "olap-report")));

            var edit = Site.Get(admin, "api/Datasources/GetInfo?type=2&id=" + id, out status)["model"];
            edit["ModelType"] = 1;
            // Switching an existing source to ModelType 1 through edit is refused as well.
            Assert.Equal(NoDax, (string)Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = 2, IsEdit = true, model = edit }, out status)["desc"]);
            // Changed directly in the table, so refresh is checked against the stored ModelType.
            Site.Scalar("update tbl_DataSources set ModelType = 1 where Id = " + id);
            Assert.Equal(NoDax, (string)Site.Get(Site.Client(), "api/Datasources/Refresh?id=" + unique + "&username=admin", out status)["desc"]);
        }

        [Fact]
        public void An_OLAP_cube_source_and_its_charts_are_refused_by_the_missing_server()
        {
            var admin = Site.SignIn("admin", "admin");
            // A Type 1 cube row whose Detail names a host with a port and a database where no
            // server answers.
            var cube = Row("olap-cube", 1, 0, "{\"Host\":\"127.0.0.1:2399\",\"Database\":\"Sales\"}");
            // Role 1 gets view (action 1) on the cube row.
            Site.Scalar("INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (1, 6, @c, 1)", new SqlParameter("c", cube));
            // StartsWith, since the connection failure text may be followed by details.
            Assert.StartsWith("اتصال به منبع داده با مشکل مواجه شد", (string)Site.Get(admin, "api/OlapChartDesign/CubeList?DataSourceId=" + cube, out var status)["desc"]);
            // For a cube source the designer page marks calculated fields as off.
            Assert.Contains("data-calculated-fields=\"false\"", admin.GetAsync("Moderation/OlapChartDesign/Index?DataSourceId=" + cube).Result.Content.ReadAsStringAsync().Result);

            // Saving the chart needs no connection and still returns an id.
            var chart = (int)Site.Post(admin, "api/OlapChartDesign/SaveChart", new
            {
                DataSourceId = cube, xTitleFarsi = "olap-cube-chart", cubeName = "Sales", detail = "{}", ChartActions = new[] { "1-1" }, chartExtraActions = new object[0],
                hierarchy = new[] { new { Name = "year", formula = "[Date].[Year]", Members = new[] { "[Date].[Year].&[2020]", "[Date].[Year].&[2021]" } } },
                seriesLevel = new[] { new { Name = "amount", formula = "[Measures].[Amount]" } }
            }, out status)["id"];
            var data = Site.Post(admin, "api/ChartData/getData", new { chartId = chart, ChartInfo = new { Id = chart, selectedOption = 1 } }, out status);
            // Reading data fails, yet the answer includes the MDX it built.
            Assert.False((bool)data["result"]);
            // The series formulas go on columns, the hierarchy's listed members on rows, and the
            // cube name in FROM.
            Assert.Equal("SELECT NON EMPTY {[Measures].[Amount]} ON COLUMNS, NON EMPTY {[Date].[Year].&[2020], [Date].[Year].&[2021]} ON ROWS FROM [Sales]", (string)data["command"]);
        }
    }
}
