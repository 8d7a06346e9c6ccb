/*
 * Drives the older Moderation pages for data sources through HTTP clients signed in to the running
 * program, then checks the JSON or HTML answers and the rows left in the application database.
 * Small helpers build a flat SQL Server source model, add a source through the AddMsOlap page and
 * find its id by name, and send raw requests so that refusals and error pages can be read together
 * with their status. Other helpers read a saved source's rows through the join page's explore
 * address and post multipart uploads. Each test signs in as admin and works through the pages in
 * the order they need: test, add, edit, refresh, delete. Several deletes first show that a GET
 * changes nothing, then post with an anti-forgery token read from the management page through
 * ChartsTests.Token.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The older data source pages of the Moderation area (database, file, web-service and join
    /// sources, relations), through the running program.
    /// </summary>
    public class DataSourcePagesTests
    {
        /// <summary>
        /// Two-row query used as a fixed source. Read back, it yields the header row k,name
        /// followed by the rows 1,one and 2,two, which several asserts compare as compact JSON
        /// text.
        /// </summary>
        const string Two = "SELECT 1 AS k, N'one' AS name UNION ALL SELECT 2, N'two'";

        /// <summary>
        /// Flat model for the TestMsOlap and GetColumnList posts, which take the source fields at
        /// the top level. Add, by contrast, nests the same fields under model, next to Type and
        /// IsEdit.
        /// </summary>
        static object Model(string query) => new { Type = 2, Name = "t", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "sa", Query = query };

        /// <summary>
        /// Adds a type 2 source through the older page and asserts the answer's status flag. It
        /// returns the new row's id by looking up the name, so names passed here must be unique in
        /// tbl_DataSources. With rights left null, the source gets 15-1, the same string
        /// DataSourcesTests keeps as AllRights. An empty array adds a source that admin then cannot
        /// see, which PagesKeepTheRightsOnFunctionsAndSources relies on.
        /// </summary>
        static int Add(HttpClient admin, string name, string query, string[] rights = null)
        {
            var answer = Site.Post(admin, "Moderation/DataSource/AddMsOlap", new { Type = 2, IsEdit = false, model = new { Name = name, Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "sa", AutoRefresh = "0", Query = query, RolesActions = rights ?? new[] { "15-1" } } }, out var status);
            Assert.True((bool)answer["status"]);
            return Id(name);
        }

        /// <summary>
        /// Parameterised lookup by name; if several rows shared a name, the query does not fix
        /// which id comes back.
        /// </summary>
        static int Id(string name) => Convert.ToInt32(Site.Scalar("select Id from tbl_DataSources where Name = @n", new SqlParameter("n", name)));

        /// <summary>
        /// The answer's text (an error page for a refusal) and status.
        /// </summary>
        static string Send(HttpClient client, string url, object body, out HttpStatusCode status)
        {
            // Sends a GET when body is null, otherwise a JSON POST. The body goes through
            // JToken.FromObject, so anonymous objects and JObjects are sent alike. The response is
            // awaited with .Result, so each call blocks until the program answers.
            var response = body == null ? client.GetAsync(url).Result
                : client.PostAsync(url, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
            status = response.StatusCode;
            // The text is returned whatever the status, so callers can search an error page or a
            // refusal for its message.
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Returns a saved source's rows as compact JSON, read through the join page's
        /// ExploreDatasource. The status is discarded, and an answer without a result key makes the
        /// ToString call throw.
        /// </summary>
        static string Rows(HttpClient client, int id) => Site.Post(client, "Moderation/JoinDataSource/ExploreDatasource", new { Id = id.ToString() }, out _)["result"].ToString(Formatting.None);

        /// <summary>
        /// Posts a multipart form with a type field and one file part named file. It returns the
        /// raw text and status, because the upload page answers refusals as plain text or error
        /// pages rather than JSON.
        /// </summary>
        static string Upload(HttpClient client, string type, string fileName, byte[] bytes, out HttpStatusCode status)
        {
            var response = client.PostAsync("Moderation/Excel/UploadFiles", new MultipartFormDataContent { { new StringContent(type), "type" }, { new ByteArrayContent(bytes), "file", fileName } }).Result;
            status = response.StatusCode;
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void SqlServerSourceIsTestedAddedRefreshedEditedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The add page links to the Type=3 form, and the Type=2 form renders a field named
                // model.Query, so each form is built from the type in the query string.
                Assert.Contains("/Moderation/DataSource/AddMsOlap?Type=3", admin.GetStringAsync("Moderation/DataSource/AddDataSource").Result);
                Assert.Contains("name=\"model.Query\"", admin.GetStringAsync("Moderation/DataSource/AddMsOlap?Type=2").Result);
                // TestMsOlap runs the query without saving anything. It answers the header row
                // plus every row, with each value turned into a string (1 becomes "1").
                var test = Site.Post(admin, "Moderation/DataSource/TestMsOlap", Model(Two), out var status);
                Assert.Equal("[[\"k\",\"name\"],[\"1\",\"one\"],[\"2\",\"two\"]]", test["result"].ToString(Formatting.None));
                // GetColumnList answers only the header names of the same query.
                Assert.Equal("[\"k\",\"name\"]", Site.Post(admin, "Moderation/DataSource/GetColumnList", Model(Two), out status)["columns"].ToString(Formatting.None));
                // The page's form names its fields model.*; a source given no port (its host "host,port") is read.
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["model.Type"] = "2", ["model.Name"] = "t", ["model.Host"] = "127.0.0.1,14333", ["model.Database"] = "DashboardAppData", ["model.Username"] = "sa", ["model.Password"] = "sa", ["model.Query"] = Two });
                // The form post is read straight from the response; the whole answer is shown if
                // success is not true.
                var columns = JToken.Parse(admin.PostAsync("Moderation/DataSource/GetColumnList", form).Result.Content.ReadAsStringAsync().Result);
                Assert.True((bool)columns["success"], columns.ToString());
                // A query on a table that does not exist ends in a 500 rather than a JSON error,
                // so Send is used to read the status.
                Send(admin, "Moderation/DataSource/TestMsOlap", Model("SELECT * FROM pg_nothing"), out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);

                var id = Add(admin, "pg-sql", Two);
                // The edit page never sends the stored password back; it shows eight asterisks.
                // Later edits post the same asterisks to keep the stored password.
                var edit = admin.GetStringAsync("Moderation/DataSource/EditDataSource/" + id).Result;
                Assert.Contains("name=\"model.Password\" value=\"********\"", edit);
                // The page carries the source's unique id in a data-unique-id attribute. Refresh
                // is addressed by that value, not by the numeric id.
                var unique = Regex.Match(edit, "data-unique-id=\"(\\w+)\"").Groups[1].Value;
                // Refresh is called from a fresh client that has no session, naming the user as
                // username=admin in the query string, and it must still answer status true.
                Assert.True((bool)Site.Get(Site.Client(), "Moderation/DataSource/Refresh/" + unique + "?username=admin", out status)["status"]);
                // An edit whose refresh fails leaves the source as it was, its signature matching.
                var bad = new { Id = id, Name = "pg-sql-bad", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "********", AutoRefresh = "0", Query = "SELECT * FROM pg_nothing", saveData = true };
                // Edit posts carry IsEdit true and put the source's Id inside model.
                Send(admin, "Moderation/DataSource/AddMsOlap", new { Type = 2, IsEdit = true, model = bad }, out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                // Version stays 0 because the failed edit left the row unchanged. In
                // DataSourcesTests, a successful edit first raises it to 1.
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select Version from tbl_DataSources where Id = @i", new SqlParameter("i", id))));
                Assert.True((bool)Site.Get(admin, "api/Datasources/GetInfo?type=2&id=" + id, out status)["sign"]);

                // A valid edit with the masked password and a new query. With saveData set, Rows
                // then reads the single row of SELECT 5 AS k, which gives the header k followed by
                // 5.
                var model = new { Id = id, Name = "pg-sql-2", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "********", AutoRefresh = "0", Query = "SELECT 5 AS k", saveData = true };
                Assert.True((bool)Site.Post(admin, "Moderation/DataSource/AddMsOlap", new { Type = 2, IsEdit = true, model }, out status)["status"]);
                Assert.Equal("[[\"k\"],[\"5\"]]", Rows(admin, id));
                // A GET to the delete address must leave the row in place, so the count stays 1.
                // Only the POST below, which carries the anti-forgery token, deletes it.
                Send(admin, "Moderation/DataSource/DeleteDataSource/" + id, null, out status);
                Assert.Equal(1, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Id = @i", new SqlParameter("i", id))));
                // The token is read from the management page and posted as a form field under the
                // standard __RequestVerificationToken name.
                var token = new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = ChartsTests.Token(admin, "Solmerio/Management") });
                Assert.True((bool)JToken.Parse(admin.PostAsync("Moderation/DataSource/DeleteDataSource/" + id, token).Result.Content.ReadAsStringAsync().Result)["status"]);
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Id = @i", new SqlParameter("i", id))));
            }
        }

        [Fact]
        public void SourcesAreCopiedMovedToFoldersSearchedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var id = Add(admin, "pg-copy-src", "SELECT 1 AS one");
                // Creates a folder with scope 2 and reads its id from data.id. Folders and sources
                // are then addressed as [id, kind] pairs, with 1 for a folder and 2 for a source.
                var folder = (int)Site.Post(admin, "api/Package/Create", new { name = "pg-folder", scope = 2, permissions = new[] { "15-1" } }, out var status)["data"]["id"];
                // Clone takes the same pairs and answers the copies under dataSources. Each copy's
                // name gets the suffix " - copy".
                var copy = (int)Site.Post(admin, "Moderation/DataSource/Clone", new { Ids = new[] { new[] { id, 2 } } }, out status)["dataSources"][0]["id"];
                Site.Post(admin, "Moderation/DataSource/MoveToPackage", new { Ids = new[] { new[] { copy, 2 } }, packageId = folder }, out status);
                // Listing with packageId shows only that folder's items, so the moved copy is the
                // only entry, and openPackages names the folder.
                var inFolder = Site.Get(admin, "Moderation/DataSource/Index?packageId=" + folder, out status);
                Assert.Equal(new[] { "pg-copy-src - copy" }, inFolder["model"].Select(m => (string)m["name"]));
                Assert.Equal("pg-folder", (string)inFolder["openPackages"][0]["title"]);
                // A search by q matches both pg-copy-src and pg-copy-src - copy, so the count is
                // 2.
                Assert.Equal(2, Site.Get(admin, "Moderation/DataSource/Index?q=pg-copy-src", out status)["model"].Count());

                // Moving a folder into itself is refused with a fixed message that the test
                // compares exactly.
                var self = Site.Post(admin, "Moderation/DataSource/MoveToPackage", new { Ids = new[] { new[] { folder, 1 } }, packageId = folder }, out status);
                Assert.Equal("امکان انتقال وجود ندارد", (string)self["message"]);
                // Cloning a folder answers under packages instead of dataSources, with the same
                // copy suffix on the title.
                Assert.Equal("pg-folder - copy", (string)Site.Post(admin, "Moderation/DataSource/Clone", new { Ids = new[] { new[] { folder, 1 } } }, out status)["packages"][0]["title"]);
                // Runs the same move check the newer api address must pass; here the success flag
                // is named status.
                DataSourcesTests.OwnFoldersMoveButNotIntoEachOther(admin, "pg", "Moderation/DataSource/MoveToPackage", "status");

                // Deleting takes a post with the anti-forgery token; the names go into the message encoded.
                var marked = Add(admin, "pg-<i>marked</i>", "SELECT 1 AS one");
                // A GET to Delete with the ids in the query string deletes nothing, so the count
                // below stays 1.
                Send(admin, "Moderation/DataSource/Delete?Ids[0][0]=" + id + "&Ids[0][1]=2", null, out status);
                Assert.Equal(1, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Id = @i", new SqlParameter("i", id))));
                var token = ChartsTests.Token(admin, "Solmerio/Management");
                // The ids go as indexed form fields: Ids[n][0] holds the id and Ids[n][1] the
                // kind. The three entries are the original source, the folder holding the copy,
                // and the source whose name contains markup.
                var ids = new Dictionary<string, string> { ["__RequestVerificationToken"] = token, ["Ids[0][0]"] = id.ToString(), ["Ids[0][1]"] = "2", ["Ids[1][0]"] = folder.ToString(), ["Ids[1][1]"] = "1", ["Ids[2][0]"] = marked.ToString(), ["Ids[2][1]"] = "2" };
                var deleted = JToken.Parse(admin.PostAsync("Moderation/DataSource/Delete", new FormUrlEncodedContent(ids)).Result.Content.ReadAsStringAsync().Result);
                // All three entries come back in deletedIds.
                Assert.Equal(3, deleted["deletedIds"].Count());
                // The name is HTML-encoded inside the bold tags of the message, so <i> arrives as
                // &lt;i&gt;.
                Assert.Contains("<b>pg-&lt;i&gt;marked&lt;/i&gt;</b>", (string)deleted["messageText"]);
                // The original source's row is gone; the exact name match does not count the copy.
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Name = 'pg-copy-src'")));
            }
        }

        [Fact]
        public void JoinOfTwoSourcesOnTheOlderPage()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Source a holds keys 1 and 2 in column k.
                var a = Add(admin, "pg-join-a", Two);
                // Source b shares column k but holds only key 1, next to a price of 100.
                var b = Add(admin, "pg-join-b", "SELECT 1 AS k, 100 AS price");
                // The join page's list gives each source its columns under cols; b has two, k and
                // price.
                Assert.Contains(Site.Get(admin, "Moderation/JoinDataSource/GetDatasourceList", out var status), m => (int)m["Id"] == b && m["cols"].Count() == 2);
                // selectedDs names each source as its id followed by -0. relationsList starts
                // empty, and RolesActions grants the usual rights string.
                var model = new JObject { ["name"] = "pg-joined", ["relationType"] = "JOIN", ["selectedDs"] = new JArray(a + "-0", b + "-0"), ["relationsList"] = new JArray(), ["RolesActions"] = new JArray("15-1") };
                // With no relation between the two sources, Test answers an error that names the
                // second source.
                Assert.Contains("pg-join-b", (string)Site.Post(admin, "Moderation/JoinDataSource/Test", model, out status)["error"]);

                // Relation sides name columns as [id<source id>].[column]. The LEFT joinType keeps
                // every row of the left source.
                model["relationsList"] = new JArray(new JObject { ["left"] = "[id" + a + "].[k]", ["right"] = "[id" + b + "].[k]", ["joinType"] = "LEFT" });
                // GetScript answers the generated SQL, which must contain LEFT JOIN.
                Assert.Contains("LEFT JOIN", (string)Site.Post(admin, "Moderation/JoinDataSource/GetScript", model, out status)["script"]);
                // Test yields 3 entries: the header plus both rows of a, because the left join
                // keeps the unmatched key 2.
                Assert.Equal(3, Site.Post(admin, "Moderation/JoinDataSource/Test", model, out status)["result"].Count());
                // A schedule of every 30 is saved as JSON in the Schedule column and read back
                // after the save.
                model["isSchedule"] = true;
                model["schedule"] = new JObject { ["every"] = 30 };
                Assert.True((bool)Site.Post(admin, "Moderation/JoinDataSource/SaveRelation", model, out status)["success"]);
                var id = Id("pg-joined");
                Assert.Equal(30, (int)JObject.Parse((string)Site.Scalar("select Schedule from tbl_DataSources where Id = @i", new SqlParameter("i", id)))["every"]);
                // b's k clashes with a's, so it is listed as k_ followed by b's id. Key 2 has no
                // match, so its right-side cells are empty strings.
                Assert.Equal("[[\"k\",\"name\",\"k_" + b + "\",\"price\"],[\"1\",\"one\",\"1\",\"100\"],[\"2\",\"two\",\"\",\"\"]]", Rows(admin, id));
                // The plain edit page does not open a join source; it answers 302 Found.
                Send(admin, "Moderation/DataSource/EditDataSource/" + id, null, out status);
                Assert.Equal(HttpStatusCode.Found, status);
                // A plain source whose Schema is set to an empty NewDataSet exists while the join
                // page loads, so the page must still render with such a source present.
                var bare = Add(admin, "pg-join-bare", "SELECT 1 AS one");
                Site.Scalar("update tbl_DataSources set [Schema] = N'<NewDataSet />' where Id = @i", new SqlParameter("i", bare));
                Assert.Contains("\"name\":\"pg-joined\"", admin.GetStringAsync("Moderation/JoinDataSource/Index/" + id).Result);
                // The helper row is removed straight from the table rather than through a page.
                Site.Scalar("delete from tbl_DataSources where Id = @i", new SqlParameter("i", bare));
                // The join page deletes by id and answers success; no row with that id is left
                // afterwards.
                Assert.True((bool)Site.Post(admin, "Moderation/JoinDataSource/Delete", new { id }, out status)["success"]);
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Id = @i", new SqlParameter("i", id))));
            }
        }

        [Fact]
        public void FileSourceIsUploadedSavedAndSampled()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // A .txt file sent as CSV is refused with a 500, and the text lists the accepted
                // csv - xls - xlsx types.
                Assert.Contains("csv - xls - xlsx", Upload(admin, "CSV", "notes.txt", Encoding.UTF8.GetBytes("a"), out var status));
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                // A .csv sent as XLS is refused with a fixed text that is not JSON, so it is
                // compared as a string.
                Assert.Equal("{err : invalidFileType}", Upload(admin, "XLS", "pg.csv", Encoding.UTF8.GetBytes("a,b\n1,2\n"), out status));
                var xlsx = DataSourcesTests.Xlsx(new[] { new[] { "region", "total" }, new[] { "North", "12" } });
                // An xlsx upload answers its sheet names. The Xlsx helper always names its one
                // sheet Sales.
                Assert.Equal("[\"Sales\"]", Upload(admin, "XLS", "pg-sales.xlsx", xlsx, out status));
                // Data names only the sheet and no file, so it reads the workbook from the upload
                // just made.
                Assert.Equal("[[\"region\",\"total\"],[\"North\",\"12\"]]", Site.Get(admin, "Moderation/Excel/Data?sheetName=Sales", out status).ToString(Formatting.None));

                // A CSV upload answers its rows with the header included: city,people plus two
                // data rows gives 3.
                var rows = JArray.Parse(Upload(admin, "CSV", "pg-cities.csv", Encoding.UTF8.GetBytes("city,people\nTehran,9000\nKaraj,2000\n"), out status));
                Assert.Equal(3, rows.Count);
                // Save names only the source and its rights, taking the file from the last upload;
                // its success flag is Item1.
                Assert.True((bool)Site.Post(admin, "Moderation/Excel/Save", new { DataSourceName = "pg-file", RolesActions = new[] { "15-1" } }, out status)["Item1"]);
                var id = Id("pg-file");
                Assert.Equal("[[\"city\",\"people\"],[\"Tehran\",\"9000\"],[\"Karaj\",\"2000\"]]", Site.Get(admin, "Moderation/Excel/Sample?id=" + id, out status).ToString(Formatting.None));
                Assert.Contains("value=\"pg-file\"", admin.GetStringAsync("Moderation/Excel/Index/" + id).Result);
                // Two further saves, one with Id 0 and one with no Id, name no new upload. Both
                // are refused with the same message.
                Assert.Contains("ابتدا باید فایل را آپلود نمایید", Send(admin, "Moderation/Excel/Save", new { Id = 0, DataSourceName = "pg-file-2" }, out status));
                Assert.Contains("ابتدا باید فایل را آپلود نمایید", Send(admin, "Moderation/Excel/Save", new { DataSourceName = "pg-file-3" }, out status));
            }
        }

        [Fact]
        public void WebServiceSourceIsTestedAndSaved()
        {
            // The local listener answers every request with the fixed JSON. The finally block
            // stops it even when an assert fails.
            var listener = DataSourcesTests.WebService("http://127.0.0.1:8098/", "{\"data\":{\"items\":[{\"city\":\"Tabriz\",\"n\":1},{\"city\":\"Yazd\",\"n\":2}]}}");
            try
            {
                using (var admin = Site.SignIn("admin", "admin"))
                {
                    // path names where the rows sit in the JSON, here data.items. isTest true asks
                    // for the rows without saving anything.
                    var model = new JObject { ["id"] = 0, ["name"] = "pg-web", ["url"] = "http://127.0.0.1:8098/", ["path"] = "data.items", ["isTest"] = true, ["RolesActions"] = new JArray("15-1") };
                    // Each object becomes a row under the header city,n, with the numbers turned
                    // into strings.
                    Assert.Equal("[[\"city\",\"n\"],[\"Tabriz\",\"1\"],[\"Yazd\",\"2\"]]", Site.Post(admin, "Moderation/WebResource/Add", model, out var status)["data"].ToString(Formatting.None));
                    // A path that does not exist in the answer ends in a 500.
                    model["path"] = "data.rows";
                    Send(admin, "Moderation/WebResource/Add", model, out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    model["path"] = "data.items";
                    // To save, isTest is turned off and saveData on; the stored rows are then read
                    // back through the join page.
                    model["isTest"] = false;
                    model["saveData"] = true;
                    Assert.True((bool)Site.Post(admin, "Moderation/WebResource/Add", model, out status)["success"]);
                    Assert.Equal("[[\"city\",\"n\"],[\"Tabriz\",\"1\"],[\"Yazd\",\"2\"]]", Rows(admin, Id("pg-web")));
                    // A test that names a source takes its stored password only with the edit right on it.
                    Site.Scalar("delete from security_PermissionsInRoles where ObjectType = 6 and ObjectId = @i", new SqlParameter("i", Id("pg-web")));
                    // Naming the saved source by id and sending the masked password asks for its
                    // stored password. With the source's right rows deleted, the answer is success
                    // false.
                    model["id"] = Id("pg-web");
                    model["isTest"] = true;
                    model["password"] = "********";
                    Assert.False((bool)Site.Post(admin, "Moderation/WebResource/Add", model, out status)["success"]);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void RelationsPageAndLicensedModulesAreRefused()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The relations page renders its element with id relations.
                Assert.Contains("id=\"relations\"", admin.GetStringAsync("Moderation/DatasourceInterRelation/Index").Result);
                // Save with no conditions is answered with a validation message, not the module
                // refusal. So the condition count is checked first.
                var none = Site.Post(admin, "Moderation/DatasourceInterRelation/Save", new { left = 1, right = 2, conditions = new object[0] }, out var status);
                Assert.Equal("حداقل یک شرط باید تعریف شده باشد", (string)none["message"]);
                // With one condition, Save, Get and Delete are all refused with the same module
                // message.
                Assert.Contains("ماژول ارتباط بین منابع داده", Send(admin, "Moderation/DatasourceInterRelation/Save", new { left = 1, right = 2, conditions = new[] { new { op = "=" } } }, out status));
                Assert.Contains("ماژول ارتباط بین منابع داده", Send(admin, "Moderation/DatasourceInterRelation/Get", null, out status));
                Assert.Contains("ماژول ارتباط بین منابع داده", Send(admin, "Moderation/DatasourceInterRelation/Delete", new { Ids = new[] { 1 } }, out status));
                // Type 1 is refused with the program licence message, even though the rest of the
                // model is valid.
                Assert.Contains("جواز استفاده از برنامه", Send(admin, "Moderation/DataSource/AddMsOlap", new { Type = 1, IsEdit = false, model = Model("x") }, out status));
                // AutoRefresh -2 asks for the partition module. The refusal comes back although h,
                // d, u and p name nothing real.
                var partition = new { Type = 2, Name = "t", Host = "h", Port = 1, Database = "d", Username = "u", Password = "p", Query = "SELECT 1", AutoRefresh = "-2" };
                Assert.Contains("ماژول تقسیم کردن", Send(admin, "Moderation/DataSource/TestMsOlap", partition, out status));
            }
        }

        [Fact]
        public void PagesKeepTheRightsOnFunctionsAndSources()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // An empty rights array leaves even admin without any right on the new source.
                var id = Add(admin, "pg-hidden", "SELECT 7 AS seven", new string[0]);
                // The list leaves the source out.
                Assert.DoesNotContain(Site.Get(admin, "Moderation/DataSource/Index", out var status)["model"], m => (int)m["id"] == id);
                // Reading its rows, opening its edit page, testing it by id with the masked
                // password, and sampling it as a file are each refused.
                Assert.Equal("رد دسترسی!", (string)Site.Post(admin, "Moderation/JoinDataSource/ExploreDatasource", new { Id = id.ToString() }, out status)["error"]);
                Assert.Contains("اجازه دسترسی", Send(admin, "Moderation/DataSource/EditDataSource/" + id, null, out status));
                Assert.Contains("اجازه دسترسی", Send(admin, "Moderation/DataSource/TestMsOlap", new { Id = id, Type = 2, Name = "t", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "********", Query = "SELECT 7 AS seven" }, out status));
                Assert.Contains("اجازه دسترسی", Send(admin, "Moderation/Excel/Sample?id=" + id, null, out status));

                // A user with no roles, used to check the pages that need a right on the function
                // itself.
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "pg-plain", Password = "pass", PasswordRepeat = "pass", FirstName = "pg", LastName = "T", Properties = "[]", Roles = new int[0], active = true }, out status);
                using (var plain = Site.SignIn("pg-plain", "pass"))
                {
                    // This user gets status false from the list, and an error page with a 500 from
                    // the add page.
                    Assert.False((bool)Site.Get(plain, "Moderation/DataSource/Index", out status)["status"]);
                    Assert.Contains("اجازه دسترسی", Send(plain, "Moderation/DataSource/AddMsOlap?Type=2", null, out status));
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    // The join page's source list answers success false, and the upload answers
                    // the access message.
                    Assert.False((bool)Site.Get(plain, "Moderation/JoinDataSource/GetDatasourceList", out status)["success"]);
                    Assert.Contains("اجازه دسترسی", Upload(plain, "CSV", "pg.csv", Encoding.UTF8.GetBytes("a\n1\n"), out status));
                }
            }
        }

        [Fact]
        public void OlderGlobalVariablesPageDeletesByPostWithItsToken()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Inserts a variable straight into the table and returns its new id from
                // scope_identity.
                int Variable(string name) => Convert.ToInt32(Site.Scalar("insert into tbl_GlobalVariables (Name, Scope, ValuesType, DefaultValue) values (@n, 0, 0, '[]'); select cast(scope_identity() as int)", new SqlParameter("n", name)));
                int one = Variable("pg-variable-one"), two = Variable("pg-variable-two");
                // Counts how many of the two variables remain, as text, so "2" means none was
                // deleted.
                string Count() => Site.Scalar($"select count(*) from tbl_GlobalVariables where Id in ({one}, {two})").ToString();
                // A link followed (GET) deletes nothing; the page posts with its anti-forgery token.
                admin.GetAsync("Moderation/GlobalVariable/Delete?Id=" + one).Wait();
                admin.GetAsync("Moderation/GlobalVariable/DeleteAll?ids=" + two).Wait();
                Assert.Equal("2", Count());
                var token = ChartsTests.Token(admin, "Solmerio/Management");
                // Form fields for one delete: the token plus the key that address reads, Id for
                // Delete and ids for DeleteAll.
                FormUrlEncodedContent Form(string key, int id) => new FormUrlEncodedContent(new[] { ("__RequestVerificationToken", token), (key, id.ToString()) }
                    .Select(m => new System.Collections.Generic.KeyValuePair<string, string>(m.Item1, m.Item2)));
                // Delete answers Result true, while DeleteAll answers the deleted ids as a JSON
                // array.
                Assert.Equal("{\"Result\":true}", admin.PostAsync("Moderation/GlobalVariable/Delete", Form("Id", one)).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal($"[{two}]", admin.PostAsync("Moderation/GlobalVariable/DeleteAll", Form("ids", two)).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("0", Count());
            }
        }
    }
}
