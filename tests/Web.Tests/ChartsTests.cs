/*
 * Checks charts end to end by driving the running site over HTTP and writing rows straight into
 * its database. A SQL Server source with four sales rows is built once and feeds every test.
 * AddChart writes chart rows and their rights directly. The tests then call the chart, bar-chart,
 * list, moderation and report endpoints and compare the answers with sums worked out from those
 * four rows. Level, Sum and F build hierarchy and measure entries whose formulas name columns the
 * way the source exposes them, and Rows flattens an answer's matrix and series into one comparable
 * string. The tests share one database and one source, so each one makes its own charts, folders,
 * pages and users under distinct names.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Charts: their list and keeping, their data computed from a source's rows (group,
    /// aggregate, filter, drill), exports, bar charts (trees), filter controls and report
    /// templates, through the running program.
    /// </summary>
    public class ChartsTests
    {
        /// <summary>
        /// Built at most once per run, on the first read of Source.Value, so every test and helper
        /// shares one database and one source id. The expected figures below all come from its four
        /// rows: Tehran 10+5=15, Shiraz 20, Qom 7, total 42. Through the parent column, 1 is the
        /// root, 2 and 3 sit under it and 4 sits under 2.
        /// </summary>
        static readonly Lazy<int> Source = new Lazy<int>(() =>
        {
            // ObjectId and parent give the tree tests an id and a parent for each row. Row 1 has a
            // null parent, which makes it the only row without one.
            DataSourcesTests.SqlServer("ChartShop", "CREATE TABLE sales (ObjectId int, city nvarchar(50), region nvarchar(50), amount int, parent int); " +
                "INSERT INTO sales VALUES (1, N'Tehran', N'North', 10, NULL), (2, N'Tehran', N'North', 5, 1), (3, N'Shiraz', N'South', 20, 1), (4, N'Qom', N'North', 7, 2)");
            // The model is posted the way the source form posts it. Its Query selects the whole
            // table, so the source's columns are exactly those of sales.
            var model = new { Name = "chart-shop", Host = "127.0.0.1", Port = 14333, Database = "ChartShop", Username = "sa", Password = "sa", AutoRefresh = "0", Query = "SELECT * FROM sales", RolesActions = new[] { "15-1" } };
            // The returned id is the number every F formula and every chart row written below
            // refers to.
            return DataSourcesTests.AddSource(Site.SignIn("admin", "admin"), "chart-shop", 2, model);
        });

        /// <summary>
        /// Names a column through the source's id. With source id 5, F("city") gives
        /// "[id5].[city]". Filters, drills, members and API answers key their entries by this same
        /// string, which is why the tests compare against F rather than the bare column name.
        /// </summary>
        static string F(string column) => "[id" + Source.Value + "].[" + column + "]";

        /// <summary>
        /// A chart on the shop's sales made by admin (with its settings, chartProp, as the
        /// designer saves them), every right on it for the role Admin.
        /// </summary>
        internal static int AddChart(string name, object hierarchies, object series, object where = null, string detail = "{\"chartProp\":{}}", int? package = null)
        {
            // Writes the chart row directly instead of through the designer. Hierarchies, series
            // and where conditions are serialized to JSON, and Type and Version are fixed at 1.
            // PublicId gets a fresh guid, which the export and editor tests read back as the
            // chart's key. The owner is looked up by username, and scope_identity returns the new
            // Id. A null package is stored as DBNull, so the chart sits in no folder.
            var id = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Charts (Name, Uniquename, Type, IsCustom, Detail, Hierarchies, SeriesLevel, Provisions, Kpis, Measurs, DatasourceId, PackageId, PublicId, Version, Trash, ExportApi, UserId) " +
                "VALUES (@n, @n, 1, 0, @d, @h, @s, @w, '[]', '[]', @ds, @p, @k, 1, 0, 0, (SELECT Id FROM security_Users WHERE Username = N'admin')); SELECT CAST(scope_identity() AS int)",
                new SqlParameter("n", name), new SqlParameter("d", detail), new SqlParameter("h", JToken.FromObject(hierarchies).ToString()),
                new SqlParameter("s", JToken.FromObject(series).ToString()), new SqlParameter("w", JToken.FromObject(where ?? new object[0]).ToString()),
                new SqlParameter("ds", Source.Value), new SqlParameter("p", (object)package ?? DBNull.Value), new SqlParameter("k", Guid.NewGuid().ToString())));
            // Links the chart to the source and grants role 1 actions 1, 2, 4 and 8 on object type
            // 1 for this chart. The guarded-chart test shows that a user outside role 1 is refused
            // by the chart endpoints.
            Site.Scalar("INSERT INTO tbl_DataSource_Chart (DataSourceId, ChartId) VALUES (@ds, @c); INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (1, 1, @c, 1), (1, 1, @c, 2), (1, 1, @c, 4), (1, 1, @c, 8)",
                new SqlParameter("ds", Source.Value), new SqlParameter("c", id));
            return id;
        }

        /// <summary>
        /// A hierarchy level on one column, with the same name and unique name and no sort key. For
        /// example, Level("city", "city") groups the rows by city.
        /// </summary>
        internal static object Level(string name, string column) => new { Name = name, UniqueName = name, formula = F(column), sortKey = "NONE", sortOrder = "asc" };
        /// <summary>
        /// A series that sums amount under the given name. Paired with a city level it yields Qom
        /// 7, Shiraz 20 and Tehran 15.
        /// </summary>
        internal static object Sum(string name) => new { Name = name, formula = "sum(" + F("amount") + ")", aggregation = "SUM" };

        [Fact]
        public void Chart_data_groups_and_sums_the_rows_of_the_source()
        {
            var admin = Site.SignIn("admin", "admin");
            var id = AddChart("sales-by-city", new[] { Level("city", "city") }, new[] { Sum("total") });
            var answer = Site.Post(admin, "api/ChartData/getData", new { chartId = id, ChartInfo = new { Id = id } }, out var status);
            Assert.True(status == HttpStatusCode.OK, answer?.ToString());
            Assert.True((bool)answer["result"], answer.ToString());
            // Pairs each matrix row's first caption with the first value of the series row at the
            // same index, so the two arrays must come back in the same order.
            var rows = answer["matrix"].Select((m, i) => (string)m["captions"][0] + "=" + (string)answer["series"]["data"][i][0]).ToList();
            // Tehran's two rows, 10 and 5, are summed into 15, and the groups come back ordered by
            // city name.
            Assert.Equal(new[] { "Qom=7", "Shiraz=20", "Tehran=15" }, rows);
            // A between filter on the aggregated formula itself acts on the grouped sums. Of 7, 15
            // and 20, only 15 lies from 8 to 16, so only Tehran is left.
            var between = new { columnName = "sum(" + F("amount") + ")", fromValue = "8", toValue = "16", type = "1" };
            Assert.Equal("Tehran=15", Rows(Site.Post(admin, "api/ChartData/getData", new { chartId = id, ChartInfo = new { Id = id }, DecimalFilters = new[] { between } }, out status)));
            // The same kind of filter on a plain column is refused. The answer's desc then carries
            // the refusal message instead of data.
            var other = new { columnName = F("region"), fromValue = "1", toValue = "", type = "1" };
            Assert.Contains("اجازه فیلتر", (string)Site.Post(admin, "api/ChartData/getData", new { chartId = id, ChartInfo = new { Id = id }, DecimalFilters = new[] { other } }, out status)["desc"]);
        }

        /// <summary>
        /// A dashboard page with the chart on it; the chart's place (tbl_Menu_Chart id).
        /// </summary>
        static int OnPage(int chartId, string page)
        {
            // A type-4 menu with an empty detail is a bare page. The chart is placed on it, and
            // the returned place id is what later calls pass as chartInPageId.
            var menu = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Menus (Name, Type, Link, Detail, [Order], MenuCategoryId, Active, ShowWhenInactive, showTitle, showTitleFullscreen) VALUES (@n, 4, '#', '{}', 0, 0, 1, 0, 1, 1); SELECT CAST(scope_identity() AS int)", new SqlParameter("n", page)));
            return Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Menu_Chart (MenuId, ChartId) VALUES (@m, @c); SELECT CAST(scope_identity() AS int)", new SqlParameter("m", menu), new SqlParameter("c", chartId)));
        }

        /// <summary>
        /// Joins every caption of a matrix row with "/", and the row's series values the same way,
        /// giving one "captions=values" item per row, joined by commas. A region-then-city chart
        /// gives "North/Qom=7,North/Tehran=15,South/Shiraz=20".
        /// </summary>
        static string Rows(JToken answer) => string.Join(",", answer["matrix"].Select((m, i) => string.Join("/", m["captions"]) + "=" + string.Join("/", answer["series"]["data"][i])));

        [Fact]
        public void Chart_data_ids_chart_members_and_drill()
        {
            var admin = Site.SignIn("admin", "admin");
            // Two levels, region above city, so the whole chart groups by both, and a drill on
            // region leaves city as the level shown.
            var id = AddChart("sales-by-region", new[] { Level("region", "region"), Level("city", "city") }, new[] { Sum("total") });

            // getIds lists the ObjectId values of the source rows behind the chart. With no
            // filter, all four come back.
            var ids = Site.Post(admin, "api/ChartData/getIds", new { chartId = id, ChartInfo = new { Id = id, DataSourceId = Source.Value } }, out var status);
            Assert.Equal(new[] { "1", "2", "3", "4" }, ids["list"].Select(m => (string)m).OrderBy(m => m));
            var tehran = new[] { new { Key = F("city"), Value = new[] { "Tehran" } } };
            // A global filter of city = Tehran narrows the list to Tehran's rows, ids 1 and 2.
            ids = Site.Post(admin, "api/ChartData/getIds", new { chartId = id, ChartInfo = new { Id = id, DataSourceId = Source.Value }, globalFilters = tehran }, out status);
            Assert.Equal(new[] { "1", "2" }, ids["list"].Select(m => (string)m).OrderBy(m => m));

            // ChartInPageId -1 asks for the chart outside any page.
            var chart = Site.Get(admin, "api/ChartData/GetChart?Id=" + id + "&ChartInPageId=-1", out status);
            Assert.True(status == HttpStatusCode.OK, chart?.ToString());
            Assert.Equal("sales-by-region", (string)chart["title"]);
            Assert.Equal("North/Qom=7,North/Tehran=15,South/Shiraz=20", Rows(chart));

            // Drilling into North keeps only North's cities, Qom 7 and Tehran 15, and reports city
            // as the current level. It also adds region = North, keyed by the region formula, to
            // FinalWhereList.
            var drill = Site.Post(admin, "api/ChartData/Drill", new { chartId = id, drillDown = new[] { new { key = "[\"region\"]", value = "[\"North\"]" } }, selectedItem = "North" }, out status);
            Assert.True(status == HttpStatusCode.OK, drill?.ToString());
            Assert.Equal("Qom=7,Tehran=15", Rows(drill));
            Assert.Equal(new[] { "city" }, drill["CurrentDimName"].Select(m => (string)m));
            Assert.True((bool)drill["EditPermission"]);
            Assert.Contains(drill["FinalWhereList"], m => (string)m["Key"] == F("region") && (string)m["Value"][0] == "North");

            // The query "a" keeps cities that contain that letter: Shiraz with one row and Tehran
            // with two, while Qom drops out. Count is the number of rows, not a sum.
            var members = Site.Get(admin, "api/ChartData/GetMemberOfFilterHierarchy?Uniquename=" + Uri.EscapeDataString(F("city")) + "&Id=" + id + "&query=a", out status);
            Assert.True(status == HttpStatusCode.OK, members?.ToString());
            Assert.Equal(new[] { "Shiraz:1", "Tehran:2" }, members.Select(m => (string)m["UNIQUE_NAME"] + ":" + (int)m["Count"]));

            // The members are read from the hierarchy posted in ChartInfo, so the three cities
            // come back in name order.
            var column = Site.Post(admin, "api/ChartData/GetColumnMembers", new { id, ChartInfo = new { Hierarchies = new[] { Level("city", "city") }, DataSourceId = Source.Value, Detail = "{}" } }, out status);
            Assert.Equal(new[] { "Qom", "Shiraz", "Tehran" }, column["fields"].Select(m => (string)m["Key"]));
        }

        [Fact]
        public void Combined_kpi_gives_the_total_and_its_percentage()
        {
            var admin = Site.SignIn("admin", "admin");
            // With no levels, the whole table forms a single group.
            var id = AddChart("total-kpi", new object[0], new[] { Sum("total") });
            // combo-kpi over the whole table gives one cell, 10+5+20+7=42. That cell is all of the
            // total, so its percent is 100.
            var answer = Site.Post(admin, "api/ChartData/Drill", new { chartId = id, type = "combo-kpi" }, out var status);
            Assert.True(status == HttpStatusCode.OK, answer?.ToString());
            Assert.Equal("42", (string)answer["data"][0][0]);
            Assert.Equal(100.0, (double)answer["percent"][0][0]);
            // With city = Tehran the same cell drops to 10+5=15.
            var filtered = Site.Post(admin, "api/ChartData/Drill", new { chartId = id, type = "combo-kpi", globalFilters = new[] { new { Key = F("city"), Value = new[] { "Tehran" } } } }, out status);
            Assert.Equal("15", (string)filtered["data"][0][0]);
            // An aggregation condition on the summed formula with value 10 still leaves the total
            // at 42.
            var least = new { aggregationField = "sum(" + F("amount") + ")", inquality = "1", aggregationValue = "10" };
            Assert.Equal("42", (string)Site.Post(admin, "api/ChartData/Drill", new { chartId = id, type = "combo-kpi", Aggregations = new[] { least } }, out status)["data"][0][0]);
            // A condition on a plain column is refused, the same way as the decimal filter on
            // region above.
            var region = new { aggregationField = F("region"), inquality = "1", aggregationValue = "1" };
            Assert.Contains("اجازه فیلتر", (string)Site.Post(admin, "api/ChartData/Drill", new { chartId = id, type = "combo-kpi", Aggregations = new[] { region } }, out status)["desc"]);
        }

        [Fact]
        public void Page_filters_and_user_controls_reach_the_charts()
        {
            var admin = Site.SignIn("admin", "admin");
            var id = AddChart("filtered", new[] { Level("city", "city") }, new[] { Sum("total") });
            var place = OnPage(id, "filters-page");
            // A user control on the chart's own place. Its detail names the city level, and its
            // drill list holds two entries with the same key, Qom and Shiraz. Both values are
            // kept, giving Qom 7 and Shiraz 20.
            var control = new
            {
                chartInPageId = place,
                detail = new JObject { ["data"] = JArray.FromObject(new[] { Level("city", "city") }) }.ToString(),
                drillDown = new[] { new { key = "[\"city\"]", value = "[\"Qom\"]" }, new { key = "[\"city\"]", value = "[\"Shiraz\"]" } }
            };
            var data = Site.Post(admin, "api/ChartData/Drill", new { chartId = id, ChartInPageId = place, userControlFilter = new[] { control } }, out var status);
            Assert.True(status == HttpStatusCode.OK, data?.ToString());
            Assert.Equal("Qom=7,Shiraz=20", Rows(data));

            // A related filter on this place with two cities. A second related filter, on place -7
            // with one city, and a control of variable type 8 named picked travel in the same
            // call.
            var filter = new { chartInPageId = place, datasourceId = Source.Value, dimensionName = "city", variableType = 0, values = new[] { "Qom", "Shiraz" } };
            // The token is built by Token below from admin's username.
            var global = Site.Post(admin, "api/ChartData/getGlobalFilterData", new { token = Token("admin"), datasourceId = Source.Value, relatedFilters = new[] { filter, new { chartInPageId = -7, datasourceId = Source.Value, dimensionName = "city", variableType = 0, values = new[] { "Qom" } } }, userControlFilters = new[] { new { chartInPageId = -5, variableType = 8, localVariableName = "picked", values = new[] { "1" } } } }, out status);
            // The result holds a city entry keyed by the formula with two values, and another
            // entry keyed by the local variable name picked.
            Assert.Contains(global["Result"], m => (string)m["Key"] == F("city") && m["Value"].Count() == 2);
            Assert.Contains(global["Result"], m => (string)m["Key"] == "picked");
            // A token that was not built that way gives a null Result.
            var bad = Site.Post(admin, "api/ChartData/getGlobalFilterData", new { token = "not-a-token", datasourceId = Source.Value }, out status);
            Assert.Null(bad["Result"]);

            // logUserControl writes one Filter log whose entity text reads page / chart / values,
            // here "filters-page / filtered / Qom, Shiraz".
            Site.Post(admin, "api/ChartData/logUserControl", new { chartInPageId = place, values = new[] { "Qom", "Shiraz" } }, out status);
            Assert.Equal(1, Convert.ToInt32(Site.Scalar("select count(*) from tbl_Logs where Subject = 'Filter' and EntityType like '%filters-page / filtered / Qom, Shiraz%'")));
            // A place id that matches no chart place makes the call fail with status 500.
            Site.Post(admin, "api/ChartData/logUserControl", new { chartInPageId = -1, values = new[] { "x" } }, out status);
            Assert.Equal(HttpStatusCode.InternalServerError, status);
        }

        /// <summary>
        /// A token of a user as Obfuscator makes it (with the program's ObfuscatorKey).
        /// </summary>
        static string Token(string username)
        {
            // Reads the key from the site's own Web.config under the site root, so the test and
            // the site share the same key text.
            var config = System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(Site.Root, "src", "Web.config"));
            var key = config.Descendants("add").First(m => (string)m.Attribute("key") == "ObfuscatorKey").Attribute("value").Value;
            using (var aes = System.Security.Cryptography.Aes.Create())
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // The AES key is the SHA-256 hash of the key text's UTF-8 bytes, which is 32
                // bytes, so AES-256.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // A new random IV on every call, so two tokens for the same user differ.
                aes.GenerateIV();
                var data = Encoding.UTF8.GetBytes(username);
                // The 16-byte IV is written in front of the ciphertext, which Aes.Create pads with
                // PKCS7 in CBC mode by default. The whole result is Base64-encoded.
                return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).ToArray());
            }
        }

        [Fact]
        public void Exports_need_the_api_licence_module_and_the_data_api_filters()
        {
            var admin = Site.SignIn("admin", "admin");
            var id = AddChart("exported", new[] { Level("city", "city") }, new[] { Sum("total") });
            // PublicId is the key a public export link carries.
            var key = (string)Site.Scalar("select PublicId from tbl_Charts where Id = " + id);
            // A client that has not signed in, the way a public link would be opened.
            var anonymous = Site.Client();
            // The GET and POST forms of export give the same refusal page, so the chart id and key
            // alone return no data.
            var page = anonymous.GetAsync("api/ChartData/export?id=" + id + "&key=" + key).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("شامل این امکان نمی‌باشد", page);
            page = anonymous.PostAsync("api/ChartData/export", new StringContent("{\"id\":" + id + ",\"key\":\"" + key + "\"}", Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("شامل این امکان نمی‌باشد", page);
            // ExportParams refuses a signed-in admin as well, with the message in desc.
            var refused = Site.Post(admin, "api/ChartData/ExportParams", new { id, key }, out var status);
            Assert.Contains("شامل این امکان نمی", (string)refused["desc"]);

            // A type-0 filter that lists two cities returns rows keyed by the level and series
            // names: Qom 7 and Tehran 15.
            var api = Site.Post(admin, "api/ChartData/getDataApi", new { chart = id, filters = new[] { new { formula = F("city"), values = new[] { "Tehran", "Qom" }, type = 0 } } }, out status);
            Assert.Equal(new[] { "city", "total" }, api["header"].Select(m => (string)m));
            Assert.Equal("Qom=7,Tehran=15", string.Join(",", api["data"].Select(m => m["city"] + "=" + m["total"])));
            // With no filters, all three cities come back.
            Assert.Equal(3, Site.Post(admin, "api/ChartData/getDataApi", new { chart = id }, out status)["data"].Count());
            // type csv answers with plain text in which each row's values are quoted and separated
            // by a comma and a space.
            var csv = admin.PostAsync("api/ChartData/getDataApi", new StringContent("{\"chart\":" + id + ",\"type\":\"csv\"}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal("text/plain", csv.Content.Headers.ContentType.MediaType);
            Assert.Contains("\"Tehran\", \"15\"", csv.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Bar_chart_exports_to_excel_and_downloads()
        {
            var admin = Site.SignIn("admin", "admin");
            // The series name holds a zero-width non-joiner, so the sheet can be checked to keep
            // that character.
            var id = AddChart("excel-chart", new[] { Level("city", "city") }, new[] { Sum("فروش\u200Cها") });
            // The same export-then-download pair, once through the API route and once through the
            // MVC route. The two routes return the file name in different answer fields, response
            // and guid.
            foreach (var (export, download, field) in new[] { ("api/BarChart/ExportToExcel", "api/BarChart/Download", "response"), ("Charts/BarChart/ExportToExcel", "Charts/BarChart/Download", "guid") })
            {
                var answer = Site.Post(admin, export, new { ChartInfo = new { Id = id }, ChartId = id }, out var status);
                Assert.True(status == HttpStatusCode.OK, answer?.ToString());
                // The download is an xlsx file, which is a zip whose first worksheet holds the
                // cells as XML, so the test unzips it and searches the text.
                var file = admin.GetAsync(download + "?name=" + answer[field]).Result.Content.ReadAsByteArrayAsync().Result;
                using (var zip = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(file)))
                {
                    var sheet = new System.IO.StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
                    Assert.Contains("<t>Shiraz</t>", sheet);
                    Assert.Contains("<v>20</v>", sheet);
                    Assert.Contains("<t>فروش\u200Cها</t>", sheet, StringComparison.Ordinal); // the zero-width non-joiner is kept
                }
            }
            // A fresh session asks for a name that no export produced, and the download fails with
            // status 500.
            var other = Site.SignIn("admin", "admin");
            Assert.Equal(HttpStatusCode.InternalServerError, other.GetAsync("api/BarChart/Download?name=" + Guid.NewGuid()).Result.StatusCode);
        }

        /// <summary>
        /// Marks which hierarchy plays the id, parent and name parts of a tree. info is empty, so
        /// no root id is set.
        /// </summary>
        const string TreeDetail = "{\"chartProp\":{\"dimensions\":[{\"name\":\"id\",\"type\":\"id\"},{\"name\":\"parent\",\"type\":\"parent\"},{\"name\":\"name\",\"type\":\"name\"}],\"info\":{}}}";

        /// <summary>
        /// A tree chart as the designer posts it (no chart id), its root the children of 1.
        /// </summary>
        static object DesignedTree() => new { CubeName = "sales", DataSourceId = Source.Value, Hierarchies = new[] { Level("id", "ObjectId"), Level("parent", "parent"), Level("name", "city") }, Detail = TreeDetail.Replace("\"info\":{}", "\"info\":{\"rootId\":\"1\"}") };

        [Fact]
        public void Tree_charts_list_children_and_descendants()
        {
            var admin = Site.SignIn("admin", "admin");
            var detail = TreeDetail;
            var id = AddChart("tree", new[] { Level("id", "ObjectId"), Level("parent", "parent"), Level("name", "city") }, new object[0], detail: detail);
            // With no root set, treeData holds the row without a parent. "1||Tehran|2" reads as id
            // 1, an empty parent, the name Tehran and 2 children (rows 2 and 3). treeData2 pairs 1
            // with each of ids 1 to 4.
            var root = Site.Post(admin, "api/BarChart/getTreeData", new { chartId = id }, out var status);
            Assert.True(status == HttpStatusCode.OK, root?.ToString());
            Assert.Equal(new[] { "1||Tehran|2" }, root["treeData"].Select(r => string.Join("|", r)));
            Assert.Equal(new[] { "1-1", "1-2", "1-3", "1-4" }, root["treeData2"].Select(r => r[0] + "-" + r[1]).OrderBy(m => m));
            // The MVC route, given parent 1, returns that row's children in ds: 2 with one child
            // (row 4) and 3 with none.
            var children = Site.Post(admin, "Charts/BarChart/getTreeData", new { chartId = id, parent = "1" }, out status);
            Assert.True(status == HttpStatusCode.OK, children?.ToString());
            Assert.Equal(new[] { "2|1|Tehran|1", "3|1|Shiraz|0" }, children["ds"].Select(r => string.Join("|", r)));
            // The designer form sets rootId 1 in its detail and gets the same children through
            // both routes without a saved chart.
            Assert.Equal(new[] { "2|1|Tehran|1", "3|1|Shiraz|0" }, Site.Post(admin, "api/BarChart/getTreeData", new { ChartInfo = DesignedTree() }, out status)["treeData"].Select(r => string.Join("|", r)));
            Assert.Equal(new[] { "2|1|Tehran|1", "3|1|Shiraz|0" }, Site.Post(admin, "Charts/BarChart/getTreeData", new { ChartInfo = DesignedTree() }, out status)["ds"].Select(r => string.Join("|", r)));

            // A tree with no parent level has nothing to build, so hasData is false.
            var missing = AddChart("tree-without-parent", new[] { Level("id", "ObjectId") }, new object[0], detail: detail);
            Assert.False((bool)Site.Post(admin, "api/BarChart/getTreeData", new { chartId = missing }, out status)["hasData"]);
        }

        [Fact]
        public void User_control_lists_the_members_of_its_column()
        {
            var admin = Site.SignIn("admin", "admin");
            // A chart with a single city level and no series, as a user control would be.
            var id = AddChart("city-control", new[] { Level("city", "city") }, new object[0]);
            // The first level's members come back under matrixx in name order, and the level's
            // name comes back under dim.
            var answer = Site.Post(admin, "Charts/UserControl/GetColumnMembers", new { chartId = id }, out var status);
            Assert.True(status == HttpStatusCode.OK, answer?.ToString());
            Assert.Equal(new[] { "Qom", "Shiraz", "Tehran" }, answer["matrixx"].Select(m => (string)m["Key"]));
            Assert.Equal("city", (string)answer["dim"]);
            // The Index view's first line is the bar chart's container element.
            Assert.Equal("<div class=\"bar-chart\">", admin.GetAsync("Charts/BarChart/Index").Result.Content.ReadAsStringAsync().Result.Trim().Split('\n')[0].Trim());
        }

        /// <summary>
        /// Creates a folder of scope 1 with Owner 1 and returns its id.
        /// </summary>
        static int Folder(string name) => Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Packages (Name, Scope, Owner, Trash) VALUES (@n, 1, 1, 0); SELECT CAST(scope_identity() AS int)", new SqlParameter("n", name)));

        /// <summary>
        /// Returns the raw scalar, so callers convert it before comparing.
        /// </summary>
        static object ChartCount(string name) => Site.Scalar("select count(*) from tbl_Charts where Name = @n", new SqlParameter("n", name));

        [Fact]
        public void Chart_list_rename_copy_move_and_delete()
        {
            var admin = Site.SignIn("admin", "admin");
            int folder = Folder("list-folder"), other = Folder("list-other");
            int a = AddChart("list-a", new[] { Level("city", "city") }, new[] { Sum("total") }, package: folder), b = AddChart("list-b", new[] { Level("city", "city") }, new[] { Sum("total") }, package: folder);
            var list = Site.Get(admin, "api/Charts/GetList?packageId=" + folder, out var status);
            Assert.True(status == HttpStatusCode.OK, list?.ToString());
            // GetList mixes entries of several types, and type 2 marks the charts. path starts at
            // the folder that was asked for.
            Assert.Equal(new[] { "list-a", "list-b" }, list["d"].Where(m => (int)m["type"] == 2).Select(m => (string)m["name"]).OrderBy(m => m));
            Assert.Equal("list-folder", (string)list["path"][0]["pageName"]);

            Site.Post(admin, "api/Charts/update", new { id = a, name = "list-a2" }, out status);
            Assert.Equal("list-a2", (string)Site.Get(admin, "api/Charts/Get/" + a, out status)["Name"]);
            // The editor data carries the source id, the chart's PublicId as guid, and api false,
            // which matches the ExportApi 0 that AddChart writes.
            var editor = Site.Get(admin, "api/Charts/GetEditor/" + a, out status);
            Assert.Equal(Source.Value, (int)editor["dataSourceId"]);
            Assert.Equal((string)Site.Scalar("select PublicId from tbl_Charts where Id = " + a), (string)editor["guid"]);
            Assert.False((bool)editor["api"]);
            Assert.True((bool)Site.Get(admin, "api/Charts/checkPerrmission", out status)["canAccessAddChart"]);

            // Places b on a new page, then reads back the menu id of that page.
            var page = Convert.ToInt32(Site.Scalar("select MenuId from tbl_Menu_Chart where Id = " + OnPage(b, "list-page")));
            Assert.Equal(new[] { page }, Site.Get(admin, "api/Charts/GetChartMenus/" + b, out status).Select(m => (int)m));
            // CloneChart copies b onto that page. The returned chartInPageId is a place on the
            // same menu.
            var copy = Site.Post(admin, "api/Charts/CloneChart", new { Id = b, PageId = page }, out status);
            Assert.Equal(page, Convert.ToInt32(Site.Scalar("select MenuId from tbl_Menu_Chart where Id = " + (int)copy["chartInPageId"])));
            // CloneCharts takes prefixed ids, here chart b and folder other. The chart copy and
            // the folder copy both get " - copy" appended. Two charts are now named "list-b -
            // copy", one from each clone call.
            var copies = Site.Post(admin, "api/Charts/CloneCharts", new[] { "ChartId-" + b, "PackageId-" + other }, out status);
            Assert.Equal("list-b - copy", (string)copies["data"][0]["name"]);
            Assert.Equal("list-other - copy", (string)copies["addedPackages"][0]["name"]);
            Assert.Equal(2, Convert.ToInt32(ChartCount("list-b - copy")));

            // Moving a into other succeeds, while moving a folder into itself answers with success
            // false.
            Assert.True((bool)Site.Post(admin, "api/Charts/MoveToPackage", new { Ids = new[] { "ChartId-" + a }, packageId = other }, out status)["success"]);
            Assert.Equal(other, Convert.ToInt32(Site.Scalar("select PackageId from tbl_Charts where Id = " + a)));
            Assert.False((bool)Site.Post(admin, "api/Charts/MoveToPackage", new { Ids = new[] { "PackageId-" + folder }, packageId = folder }, out status)["success"]);

            // Deleting the first copy and folder other reports both ids. The copy's row is
            // removed, while a, which lives in other, is only marked Trash.
            var deleted = Site.Post(admin, "api/Charts/DeleteCharts", new { Ids = new[] { "ChartId-" + (int)copy["chartId"], "PackageId-" + other } }, out status);
            Assert.Equal(2, deleted["ids"].Count());
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_Charts where Id = " + (int)copy["chartId"])));
            Assert.True(Convert.ToBoolean(Site.Scalar("select Trash from tbl_Charts where Id = " + a))); // a deleted folder's charts go to the trash
            // Deletes b through the single-chart route. Afterwards b's rights rows on object type
            // 1 are gone, as checked at the end.
            Site.Post(admin, "api/Charts/Delete/" + b, new { }, out status);
            // The folder name is HTML-encoded and shown in bold in the delete message, so "R&D"
            // appears as "<b>R&amp;D</b>".
            Assert.Contains("<b>R&amp;D</b>", (string)Site.Post(admin, "api/Charts/DeleteCharts", new { Ids = new[] { "PackageId-" + Folder("R&D") } }, out status)["message"]);

            // A chart whose source link row has been removed can still be renamed.
            var sourceless = AddChart("list-c", new[] { Level("city", "city") }, new[] { Sum("total") });
            Site.Scalar("DELETE FROM tbl_DataSource_Chart WHERE ChartId = " + sourceless);
            Site.Post(admin, "api/Charts/update", new { id = sourceless, name = "list-c2" }, out status);
            Assert.Equal("list-c2", (string)Site.Scalar("select Name from tbl_Charts where Id = " + sourceless));
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from security_PermissionsInRoles where ObjectType = 1 and ObjectId = " + b)));
        }

        [Fact]
        public void Dashboard_charts_export_to_a_file_and_import()
        {
            var admin = Site.SignIn("admin", "admin");
            // The chart's Detail carries the source id instead of chart settings.
            var id = AddChart("exported-page-chart", new[] { Level("city", "city") }, new[] { Sum("total") }, detail: "{\"datasourceId\":" + Source.Value + "}");
            // The page's id is set above every chart's, so that no chart's right on the same id stands in for the page's.
            Site.Scalar("INSERT INTO tbl_Menus (Id, Name, Type, [Order], MenuCategoryId, Active, ShowWhenInactive, showTitle, showTitleFullscreen) SELECT MAX(Id) + 100, N'skipped', 4, 0, 0, 0, 0, 1, 1 FROM tbl_Charts; DELETE FROM tbl_Menus WHERE Name = N'skipped'");
            // AddApp makes an app with one page and hands back that page's menu id.
            var page = MenusTests.AddApp(admin, "exported-app", "exported-page").pages[0];
            // addChartToPage returns the new place id under pageId.
            var place = (int)Site.Post(admin, "api/Dashboards/addChartToPage", new { chartId = id, pageId = page }, out var status)["pageId"];
            var custom = AddChart("exported-custom", new[] { Level("city", "city") }, new[] { Sum("total") });
            // A second chart, marked custom and given type 999.
            Site.Scalar("UPDATE tbl_Charts SET IsCustom = 1, Type = 999 WHERE Id = " + custom);
            // The custom chart is placed by hand with the id place*10+1, so place 37 would give
            // 371. The page's detail then lists both places in that order.
            Site.Scalar("INSERT INTO tbl_Menu_Chart (Id, MenuId, ChartId) VALUES (@i, @m, @c); UPDATE tbl_Menus SET Detail = @d WHERE Id = @m", new SqlParameter("i", place * 10 + 1), new SqlParameter("m", page),
                new SqlParameter("c", custom), new SqlParameter("d", "[{\"chartIdPageId\":" + place + "},{\"chartIdPageId\":" + (place * 10 + 1) + "}]"));
            var file = admin.GetAsync("api/Charts/exportByDashboard/" + page).Result.Content.ReadAsByteArrayAsync().Result;
            SecurityTests.AddUser(admin, "export-stranger", "pass-1");
            // A user with no rights on the page is refused.
            Assert.Equal("رد دسترسی", (string)Site.Get(Site.SignIn("export-stranger", "pass-1"), "api/Charts/exportByDashboard/" + page, out status)["title"]);

            // Posts the bytes as the multipart field "file" under the given file name. Between the
            // two calls, only the extension changes.
            JToken Upload(string name, byte[] bytes) => JToken.Parse(admin.PostAsync("api/Charts/processFile", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } }).Result.Content.ReadAsStringAsync().Result);
            // A .txt name is refused even though the content is the same.
            Assert.Equal("فرمت فایل انتخابی صحیح نیست", (string)Upload("page.txt", file)["desc"]);
            // Read as .dat, the file yields the page's name and the sources it needs.
            var read = Upload("page.dat", file);
            Assert.Equal("exported-page", (string)read["name"]);
            Assert.Equal("chart-shop", (string)read["datasource"][0]["Name"]);

            // Imports both charts onto a new page, keeping the same source (isChanged false).
            // filename is the server's name for the file that processFile stored.
            var imported = Site.Post(admin, "api/Charts/import", new
            {
                filename = (string)read["file"],
                dashboardName = "imported-page",
                dashboards = new int[0],
                datasources = new object[0],
                charts = new[] { id, custom }.Select(m => new { Id = m, check = true, Type = 1, Datasources = new[] { new { id = Source.Value, oldId = Source.Value, isChanged = false } } })
            }, out status);
            Assert.True(status == HttpStatusCode.OK, imported?.ToString());
            // The import adds a second chart with the same name rather than replacing the first.
            Assert.Equal(2, Convert.ToInt32(ChartCount("exported-page-chart")));
            var copy = Convert.ToInt32(Site.Scalar("select mc.ChartId from tbl_Menu_Chart mc join tbl_Menus m on m.Id = mc.MenuId where m.Name = 'imported-page'"));
            // The imported copy reads the same source and gives the same three sums.
            Assert.Equal("Qom=7,Shiraz=20,Tehran=15", Rows(Site.Post(admin, "api/ChartData/getData", new { chartId = copy, ChartInfo = new { Id = copy } }, out status)));
            // Finds a chart's place on the imported page by the chart's name.
            string Place(string chart) => Site.Scalar("select mc.Id from tbl_Menu_Chart mc join tbl_Menus m on m.Id = mc.MenuId join tbl_Charts c on c.Id = mc.ChartId where m.Name = 'imported-page' and c.Name = @c", new SqlParameter("c", chart)).ToString();
            // The new page's detail lists the new places in the old order, so the place ids in it
            // are rewritten rather than copied.
            Assert.Equal("[{\"chartIdPageId\":" + Place("exported-page-chart") + "},{\"chartIdPageId\":" + Place("exported-custom") + "}]", (string)Site.Scalar("select Detail from tbl_Menus where Name = 'imported-page'"));

            // processFileOld reads a plain JSON list of charts and returns their names.
            var older = admin.PostAsync("api/Charts/processFileOld", new MultipartFormDataContent { { new StringContent("[{\"Id\":" + id + ",\"Name\":\"exported-page-chart\"}]"), "file", "charts.json" } }).Result;
            Assert.Equal("exported-page-chart", (string)JToken.Parse(older.Content.ReadAsStringAsync().Result)["data"][0]["name"]);
        }

        /// <summary>
        /// Loads a page and pulls the antiforgery token out of its hidden input. If the input is
        /// missing, the group stays unmatched and an empty string is returned, which the caller's
        /// NotEmpty check catches.
        /// </summary>
        internal static string Token(HttpClient client, string url)
        {
            var html = client.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
            return System.Text.RegularExpressions.Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        [Fact]
        public void Older_chart_list_edits_copies_moves_and_deletes()
        {
            var admin = Site.SignIn("admin", "admin");
            // Detail holds the source id as a quoted string. After the source change below it is
            // stored as a number.
            var id = AddChart("moderated", new[] { Level("city", "city") }, new[] { Sum("total") }, detail: "{\"datasourceId\":\"" + Source.Value + "\"}");
            var page = Convert.ToInt32(Site.Scalar("select MenuId from tbl_Menu_Chart where Id = " + OnPage(id, "moderated-page")));
            // Both the Edit post and the ChangeDatasource post need this token.
            var token = Token(admin, "Moderation/Charts/Edit?Id=" + id);
            Assert.NotEmpty(token);
            // Builds the edit form with the token, chart id, a name, a description and
            // RolesActions.
            FormUrlEncodedContent Form(string name) => new FormUrlEncodedContent(new[] { ("__RequestVerificationToken", token), ("Id", id.ToString()), ("Name", name), ("Desc", "by city"), ("RolesActions", "15-1") }
                .Select(m => new System.Collections.Generic.KeyValuePair<string, string>(m.Item1, m.Item2)));
            // Saving stores the description and leaves the chart on no page: the one place made by
            // OnPage is gone.
            var saved = JToken.Parse(admin.PostAsync("Moderation/Charts/Edit", Form("moderated-2")).Result.Content.ReadAsStringAsync().Result);
            Assert.True((bool)saved["Success"], saved.ToString());
            Assert.Equal("by city", (string)Site.Scalar("select Description from tbl_Charts where Id = " + id));
            Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_Menu_Chart where ChartId = " + id)));
            // An empty name is refused, with the message inside the returned page.
            Assert.Contains("نام نمی‌تواند خالی باشد", admin.PostAsync("Moderation/Charts/Edit", Form("")).Result.Content.ReadAsStringAsync().Result);

            var copy = Site.Post(admin, "Moderation/Charts/CloneChart", new { Id = id, PageId = page }, out var status);
            Assert.True((bool)copy["Success"], copy.ToString());
            // CheckColumns from the source to itself succeeds.
            Assert.True((bool)Site.Get(admin, $"Moderation/Charts/CheckColumns?chartId={id}&fromDatasource={Source.Value}&toDatasource={Source.Value}", out status)["Success"]);
            // A second source row, inserted directly, exists only to move the chart to it and
            // back.
            var moved = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_DataSources (Name, Type, ModelType, SystemType, Status, AutoReresh, Version, CreateDate, Trash) VALUES (N'moved-to', 2, 0, 0, 0, 0, 1, getdate(), 0); SELECT CAST(scope_identity() AS int)"));
            // A GET on ChangeDatasource answers 404, so the action takes only POST.
            Assert.Equal(HttpStatusCode.NotFound, admin.GetAsync($"Moderation/Charts/ChangeDatasource?chartId={id}&fromDatasource={Source.Value}&toDatasource={moved}").Result.StatusCode);
            JToken Change(int from, int to) => JToken.Parse(admin.PostAsync("Moderation/Charts/ChangeDatasource", new FormUrlEncodedContent(new[] { ("__RequestVerificationToken", token), ("chartId", id.ToString()), ("fromDatasource", from.ToString()), ("toDatasource", to.ToString()) }
                .Select(m => new System.Collections.Generic.KeyValuePair<string, string>(m.Item1, m.Item2)))).Result.Content.ReadAsStringAsync().Result);
            // The change to moved and the change back both succeed, and they leave the detail
            // holding the source id as a number.
            Assert.True((bool)Change(Source.Value, moved)["Success"]);
            Assert.True((bool)Change(moved, Source.Value)["Success"]);
            Assert.Equal("{\"datasourceId\":" + Source.Value + "}", (string)Site.Scalar("select Detail from tbl_Charts where Id = " + id));
            var folder = Folder("moderated-folder");
            Assert.True((bool)Site.Post(admin, "Moderation/Charts/MoveToPackage", new { Ids = new[] { "ChartId-" + id }, packageId = folder }, out status)["Success"]);
            Assert.Equal(folder, Convert.ToInt32(Site.Scalar("select PackageId from tbl_Charts where Id = " + id)));
            // The copy keeps the name moderated-2, and its id comes back under thisId.
            var copies = Site.Post(admin, "Moderation/Charts/CloneCharts", new { Ids = new[] { "ChartId-" + id } }, out status);
            Assert.Equal("moderated-2", (string)copies["items"][0]["Name"]);
            // Deleting both copies reports two ids. After the original is deleted, no chart named
            // moderated-2 remains.
            var deleted = Site.Post(admin, "Moderation/Charts/DeleteCharts", new { Ids = new[] { "ChartId-" + (int)copy["Id"], "ChartId-" + (int)copies["items"][0]["thisId"] } }, out status);
            Assert.Equal(2, deleted["DeletedIds"].Count());
            Assert.True((bool)Site.Post(admin, "Moderation/Charts/Delete", new { Id = id }, out status)["Success"]);
            Assert.Equal(0, Convert.ToInt32(ChartCount("moderated-2")));
        }

        [Fact]
        public void Report_templates_of_a_form_print_its_rows()
        {
            var admin = Site.SignIn("admin", "admin");
            // The table has the columns a form's table carries, plus fname and fcity. It holds one
            // row, whose _id is 1.
            Site.Scalar("CREATE TABLE frm_people ([_id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, Username NVARCHAR(MAX) NULL, UsernameEdit NVARCHAR(MAX) NULL, InsertDate NVARCHAR(MAX) NULL, InsertTime NVARCHAR(MAX) NULL, EditDate NVARCHAR(MAX) NULL, EditTime NVARCHAR(MAX) NULL, fname NVARCHAR(50) NULL, fcity NVARCHAR(50) NULL); INSERT INTO frm_people (fname, fcity) VALUES (N'Ali', N'Qom')");
            // Each control maps a caption to a column of the table.
            var form = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Forms (Name, TableName, Detail, SystemType, Publish) VALUES (N'people', N'frm_people', @d, 0, 1); SELECT CAST(scope_identity() AS int)",
                new SqlParameter("d", "{\"controls\":[{\"name\":\"c1\",\"caption\":\"Name\",\"columnName\":\"fname\"},{\"name\":\"c2\",\"caption\":\"City\",\"columnName\":\"fcity\"}]}")));
            // Grants role 1 actions 1 and 2 on the form, object type 8.
            Site.Scalar("INSERT INTO security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) VALUES (1, 8, @f, 1), (1, 8, @f, 2)", new SqlParameter("f", form));

            // The default template for scope 4 refers to the form's columns as [table.column].
            var frx = admin.GetAsync($"api/ReportManager/getDefaultFrx?id={form}&scope=4").Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("[frm_people.fcity]", frx);
            // Posts a template file with its id (0 for a new one), the form id and the name
            // people-card.
            JToken Upload(string name, string content, int id = 0) => JToken.Parse(admin.PostAsync("api/ReportManager/uploadFrx", new MultipartFormDataContent
            {
                { new StringContent(id.ToString()), "id" }, { new StringContent(form.ToString()), "formId" }, { new StringContent("people-card"), "name" },
                { new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", name }
            }).Result.Content.ReadAsStringAsync().Result);
            // A .txt name is refused before the content is looked at.
            Assert.Equal("فرمت فایل انتخابی صحیح نیست", (string)Upload("card.txt", frx)["desc"]);
            // The standard antivirus test content is refused, with the message in desc.
            Assert.Equal("فایل ارسال شده آلوده است", (string)Upload("card.frx", "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*")["desc"]);
            // The template is saved with an extra <Old/> element in its Dictionary, and its id is
            // returned. The stored file has no <Old afterwards, so the Dictionary is not kept as
            // uploaded.
            var template = (int)Upload("card.frx", frx.Replace("<Dictionary>", "<Dictionary><Old/>"))["id"];
            // A template of a form without rights on it is not taken over through another form.
            var other = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_Forms (Name, TableName, Detail, SystemType, Publish) VALUES (N'other', N'frm_people', @d, 0, 1); SELECT CAST(scope_identity() AS int)", new SqlParameter("d", "{\"controls\":[]}")));
            // theirs belongs to other, a form on which no rights were granted.
            var theirs = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_ReportTemplates (Name, Scope, ObjectId, Data, DateTime) VALUES (N'theirs', 4, @f, @b, GETDATE()); SELECT CAST(scope_identity() AS int)", new SqlParameter("f", other), new SqlParameter("b", new byte[] { 1 })));
            // Uploading over theirs through this form is refused, and the template still belongs
            // to other.
            Assert.Equal("رد دسترسی", (string)Upload("card.frx", frx, theirs)["title"]);
            Assert.Equal(other, Convert.ToInt32(Site.Scalar("SELECT ObjectId FROM tbl_ReportTemplates WHERE Id = " + theirs)));

            // Only people-card is listed, with admin as its owner.
            var list = Site.Get(admin, $"api/ReportManager/getTemplates?id={form}&scope=4", out var status)["templates"];
            Assert.Equal("people-card|admin", string.Join(",", list.Select(m => m["Name"] + "|" + m["Owner"])));
            // saveChange renames the template, and getFrx then serves it as name.frx.
            Site.Post(admin, "api/ReportManager/saveChange", new { id = template, name = "people-card-2" }, out status);
            var stored = admin.GetAsync("api/ReportManager/getFrx/" + template).Result;
            Assert.Equal("people-card-2.frx", stored.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.DoesNotContain("<Old", stored.Content.ReadAsStringAsync().Result);

            // The PDF for row 1 begins with the %PDF header.
            var pdf = admin.GetAsync($"api/ReportManager/ExportPdfFromForm?templateId={template}&formId={form}&rowId=1").Result.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            // There is no row 99, so the answer's desc names the missing row instead of returning
            // a file.
            var missing = Site.Get(admin, $"api/ReportManager/ExportPdfFromForm?templateId={template}&formId={form}&rowId=99", out status);
            Assert.Equal("ردیف 99 در فرم وجود ندارد", (string)missing["desc"]);
            // After deleteFrx the form has no templates left.
            Site.Post(admin, "api/ReportManager/deleteFrx/" + template, new { }, out status);
            Assert.Empty(Site.Get(admin, $"api/ReportManager/getTemplates?id={form}&scope=4", out status)["templates"]);
        }

        [Fact]
        public void Filters_read_their_values_by_kind_and_the_viewer_variables()
        {
            var admin = Site.SignIn("admin", "admin");
            var id = AddChart("kinds", new[] { Level("city", "city") }, new[] { Sum("total") });
            // Posts one filter, on amount when the type is 1 and on city otherwise, and returns
            // the cities of the rows that come back.
            string Api(int type, params string[] values) => string.Join(",", Site.Post(admin, "api/ChartData/getDataApi", new { chart = id, filters = new[] { new { formula = type == 1 ? F("amount") : F("city"), values, type } } }, out _)["data"].Select(m => (string)m["city"]));
            // Type 1 with 6 to 12 acts on single rows, not on sums. It keeps 10 (Tehran) and 7
            // (Qom) and drops 5 and 20, even though Tehran's sum of 15 lies outside the range.
            Assert.Equal("Qom,Tehran", Api(1, "6", "12"));
            // An empty upper bound leaves the range open, so only 20 is 11 or more.
            Assert.Equal("Shiraz", Api(1, "11", ""));
            // Type 7 matches part of the text: "ehr" lies inside Tehran.
            Assert.Equal("Tehran", Api(7, "ehr"));
            // Type 0 with no values matches no rows.
            Assert.Equal("", Api(0));

            // A global variable whose default value is the JSON list ["Shiraz"]. A level naming it
            // in GlobalViariable is filtered to that list.
            var variable = Convert.ToInt32(Site.Scalar("INSERT INTO tbl_GlobalVariables (Name, Scope, ValuesType, DefaultValue) VALUES (N'chart-variable', 0, 0, N'[\"Shiraz\"]'); SELECT CAST(scope_identity() AS int)"));
            var global = AddChart("by-global-variable", new[] { new { Name = "city", formula = F("city"), sortKey = "NONE", GlobalViariable = new[] { variable.ToString() } } }, new[] { Sum("total") });
            Assert.Equal("Shiraz=20", Rows(Site.Post(admin, "api/ChartData/Drill", new { chartId = global }, out var status)));

            var own = AddChart("by-user-variable", new[] { new { Name = "city", formula = F("city"), sortKey = "NONE", UserProperties = new[] { "firstname" } } }, new[] { Sum("total") });
            // A user in role 1 whose first name is Qom.
            Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "chart-viewer", FirstName = "Qom", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new[] { 1 }, active = true }, out status);
            // UserProperties firstname filters the level by the viewer's own first name, which
            // gives Qom=7.
            Assert.Equal("Qom=7", Rows(Site.Post(Site.SignIn("chart-viewer", "pass-1"), "api/ChartData/Drill", new { chartId = own }, out status)));
            // For admin the same chart returns no rows.
            Assert.Equal("", Rows(Site.Post(admin, "api/ChartData/Drill", new { chartId = own }, out status)));
        }

        [Fact]
        public void Charts_refuse_viewers_without_rights_and_report_bad_formulas()
        {
            var admin = Site.SignIn("admin", "admin");
            var id = AddChart("guarded", new[] { Level("city", "city") }, new[] { Sum("total") });
            // A user with no roles, so none of the rights written by AddChart apply.
            Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "chart-stranger", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = true }, out var status);
            var stranger = Site.SignIn("chart-stranger", "pass-1");
            // Each endpoint refuses in its own shape: a title, a message, or a key of its own on
            // the MVC tree route. This holds for saved charts and for designer trees alike.
            Assert.Equal("رد دسترسی", (string)Site.Get(stranger, "api/ChartData/GetChart?Id=" + id + "&ChartInPageId=-1", out status)["title"]);
            Assert.Equal("رد دسترسی", (string)Site.Post(stranger, "api/ChartData/Drill", new { chartId = id }, out status)["title"]);
            Assert.Equal("Access Denied!", (string)Site.Post(stranger, "api/BarChart/getTreeData", new { chartId = id }, out status)["message"]);
            Assert.Equal("Access Denied!", (string)Site.Post(stranger, "api/BarChart/getTreeData", new { ChartInfo = DesignedTree() }, out status)["message"]);
            Assert.Equal("Access Denied!", (string)Site.Post(stranger, "Charts/BarChart/getTreeData", new { ChartInfo = DesignedTree() }, out status)["this_label_error_chart_is_not_exist"]);
            Assert.Equal("رد دسترسی", (string)Site.Post(stranger, "api/ChartData/getDataApi", new { chart = id, filters = new object[0] }, out status)["title"]);
            Assert.Equal("رد دسترسی", (string)Site.Post(stranger, "api/ChartData/run", new { query = "EVALUATE sales" }, out status)["title"]);

            // A level on a column the source does not have. getData answers with result false and
            // names the column in errorMessage.
            var broken = AddChart("broken", new[] { Level("city", "no_such_column") }, new[] { Sum("total") });
            var answer = Site.Post(admin, "api/ChartData/getData", new { chartId = broken, ChartInfo = new { Id = broken } }, out status);
            Assert.False((bool)answer["result"]);
            Assert.Contains("no_such_column", (string)answer["errorMessage"]);

            // With no analytical model defined, run answers in desc. An empty query gets a message
            // of its own.
            var run = Site.Post(admin, "api/ChartData/run", new { query = "EVALUATE sales" }, out status);
            Assert.Equal("مدل تحلیلی تعریف نشده است", (string)run["desc"]);
            Assert.Equal("پرس و جو خالی است", (string)Site.Post(admin, "api/ChartData/run", new { query = "" }, out status)["desc"]);
        }

        [Fact]
        public void Removing_a_user_variable_takes_it_out_of_charts_and_users()
        {
            var admin = Site.SignIn("admin", "admin");
            // The level uses the user property uv-region, and the detail lists two variables,
            // uv-region with a range.
            var id = AddChart("uv-chart", new[] { new { Name = "city", formula = F("city"), sortKey = "NONE", UserProperties = new[] { "uv-region" } } }, new[] { Sum("total") },
                detail: "{\"chartProp\":{},\"vars\":[{\"Name\":\"uv-other\"},{\"Name\":\"uv-region\",\"range\":{\"from\":1}}]}");
            Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "uv-holder", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = true }, out var status);
            // Sets the holder's Properties directly to a value for uv-region.
            Site.Scalar("update security_Users set Properties = N'[{\"Key\":\"uv-region\",\"Value\":[\"North\"]}]' where Username = 'uv-holder'");
            // Removing the variable answers 204. The variable then drops out of the chart's vars,
            // out of the level's UserProperties, and out of the holder's properties, which become
            // an empty list.
            Assert.Equal(HttpStatusCode.NoContent, admin.PostAsync("api/UserVariables/remove?id=uv-region", null).Result.StatusCode);
            Assert.Equal("[{\"Name\":\"uv-other\"}]", JObject.Parse((string)Site.Scalar("select Detail from tbl_Charts where Id = " + id))["vars"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Empty(JArray.Parse((string)Site.Scalar("select Hierarchies from tbl_Charts where Id = " + id))[0]["UserProperties"]);
            Assert.Equal("[]", (string)Site.Scalar("select Properties from security_Users where Username = 'uv-holder'"));
        }
    }
}
