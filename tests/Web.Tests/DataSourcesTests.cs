/*
 * Exercises the api addresses for data sources end to end against the running program, using real
 * SQL Server and MariaDB databases and local HTTP listeners as the outside systems. Helpers write
 * test data straight into SQL Server through a connection string, or into MariaDB through the
 * mariadb client on the program's socket. Others build source models, add a source and find its id
 * by name, read a source's stored rows through ExploreDatasource, upload files, serve fixed JSON
 * and build a minimal xlsx workbook in memory. Several helpers are internal and reused by
 * DataSourcePagesTests, including the folder move check that both families of addresses must pass.
 * Tests find their rows by name, so each name must be unique in tbl_DataSources.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// Data sources (SQL Server, MySQL, file, web service, join), their refresh and interval
    /// fetch, global and user variables, relations, data compare, uploads and tools, through the
    /// running program.
    /// </summary>
    public class DataSourcesTests
    {
        /// <summary>
        /// Rights string given to every source the tests add, so that admin can list and edit it.
        /// An empty array instead leaves a source hidden from admin.
        /// </summary>
        const string AllRights = "15-1";

        /// <summary>
        /// Runs one non-query batch on the named database of the SQL Server used by the tests. The
        /// database must already exist, and any SQL error is thrown out of the test.
        /// </summary>
        internal static void SqlServer(string database, string sql)
        {
            using (var c = new SqlConnection("Data Source=127.0.0.1,14333;Initial Catalog=" + database + ";User ID=sa;Password=sa;Encrypt=False"))
            using (var cmd = new SqlCommand(sql, c))
            {
                c.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs SQL through the mariadb client on the socket under the program's .run folder and
        /// asserts exit code 0. The SQL is wrapped in double quotes on the command line, so it must
        /// not contain a double quote itself.
        /// </summary>
        static void MariaDb(string sql)
        {
            var p = Process.Start(new ProcessStartInfo("mariadb", "--socket=" + Path.Combine(Site.Root, ".run", "mysql.sock") + " -uroot -e \"" + sql + "\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        /// <summary>
        /// Model for AddMsOlap: SQL Server on port 14333 with sa unless user, pass and port are
        /// given, and the MySQL tests pass 3306. interval, when set, is sent as intervalFetch.
        /// AutoRefresh 0 and the AllRights string are fixed.
        /// </summary>
        static object Source(string name, string database, string query, string user = "sa", string pass = "sa", int port = 14333, object interval = null)
        {
            return new { Name = name, Host = "127.0.0.1", Port = port, Database = database, Username = user, Password = pass, AutoRefresh = "0", Query = query, RolesActions = new[] { AllRights }, intervalFetch = interval };
        }

        /// <summary>
        /// Adds through api/Datasources/AddMsOlap and asserts a 200, showing the answer if it
        /// fails. It returns the new row's id found by name.
        /// </summary>
        internal static int AddSource(HttpClient admin, string name, int type, object model)
        {
            var answer = Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = type, IsEdit = false, model }, out var status);
            Assert.True(status == HttpStatusCode.OK, answer?.ToString());
            return Convert.ToInt32(Site.Scalar("select Id from tbl_DataSources where Name = @n", new SqlParameter("n", name)));
        }

        /// <summary>
        /// Reads the stored rows and asserts that result is true. dataList holds the header row
        /// first, so a source with n rows gives n+1 entries.
        /// </summary>
        static JArray Rows(HttpClient client, int id)
        {
            var answer = Site.Get(client, "api/JoinDataSource/ExploreDatasource?Id=" + id, out _);
            Assert.True((bool)answer["result"], answer.ToString());
            return (JArray)answer["dataList"];
        }

        /// <summary>
        /// Posts the file as multipart with a type field. The answer is parsed as JSON, so a
        /// non-JSON answer makes JToken.Parse throw.
        /// </summary>
        static JToken Upload(HttpClient client, string url, string type, string fileName, byte[] bytes)
        {
            var form = new MultipartFormDataContent { { new StringContent(type), "type" }, { new ByteArrayContent(bytes), "file", fileName } };
            var response = client.PostAsync(url, form).Result;
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A web service at prefix that answers every request with json, its content type set
        /// when one is given; the caller stops it.
        /// </summary>
        internal static HttpListener WebService(string prefix, string json, string contentType = null)
        {
            // Start runs before the method returns, so the prefix is already bound when the caller
            // posts.
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // A background thread serves one request at a time until the caller stops the
            // listener. After that IsListening is false and the loop ends; a HttpListenerException
            // from GetContext is swallowed.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        // The same body goes out for every path and method, so the path in a
                        // source's url makes no difference.
                        var body = Encoding.UTF8.GetBytes(json);
                        if (contentType != null)
                            ctx.Response.ContentType = contentType;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// A workbook of one sheet named Sales, its cells inline strings.
        /// </summary>
        internal static byte[] Xlsx(string[][] rows)
        {
            // leaveOpen is true so the memory stream outlives the archive; the zip is only
            // complete after the archive is disposed, and ToArray then reads it.
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // Writes one entry and disposes its writer before the next entry is made, since
                // Create mode allows only one open entry at a time.
                void Part(string path, string xml) { using (var w = new StreamWriter(zip.CreateEntry(path).Open())) w.Write(xml); }
                // The parts form a chain: the package relationship points to the workbook, the
                // workbook names its one sheet Sales, and the workbook's relationship points to
                // sheet1.xml.
                Part("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                Part("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Part("xl/workbook.xml", "<?xml version=\"1.0\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sales\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
                Part("xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // Cell references join the letter 'A'+j with the row number i+1, so
                // {{region,total},{North,12}} gives A1, B1, A2 and B2. The letter scheme covers
                // columns A to Z only. Values are written as they are inside <t>, so they must not
                // contain < or &.
                Part("xl/worksheets/sheet1.xml", "<?xml version=\"1.0\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(rows.Select((r, i) => "<row r=\"" + (i + 1) + "\">" + string.Concat(r.Select((v, j) => "<c r=\"" + (char)('A' + j) + (i + 1) + "\" t=\"inlineStr\"><is><t>" + v + "</t></is></c>")) + "</row>"))
                    + "</sheetData></worksheet>");
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Folders of a user (prefix-mover) who holds no right on any source move through the
        /// given address (its answer's flag okKey), but not into one of their own sub-folders.
        /// </summary>
        internal static void OwnFoldersMoveButNotIntoEachOther(HttpClient admin, string prefix, string move, string okKey)
        {
            // Each caller passes its own prefix, pg or ds, so the user and folder names differ
            // between the two callers.
            var user = prefix + "-mover";
            Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = user, Password = "pass", PasswordRepeat = "pass", Properties = "[]", Roles = new int[0], active = true }, out var status);
            // Folders are inserted straight into tbl_Packages with scope 2, owned by that user and
            // not in the trash, and the new id is returned.
            int Folder(string name) => Convert.ToInt32(Site.Scalar("insert into tbl_Packages (Name, Scope, Owner, Trash) values (@n, 2, (select Id from security_Users where Username = @u), 0); select cast(scope_identity() as int)", new SqlParameter("n", prefix + name), new SqlParameter("u", user)));
            var (top, sub) = (Folder("-top"), Folder("-sub"));
            using (var mover = Site.SignIn(user, "pass"))
            {
                // Moving the sub folder into the top one succeeds. The flag is read under okKey
                // because the two addresses name it differently.
                Assert.True((bool)Site.Post(mover, move, new { Ids = new[] { new[] { sub, 1 } }, packageId = top }, out status)[okKey]);
                // Top is now sub's parent, so moving top into sub is refused with the fixed
                // message.
                Assert.Equal("امکان انتقال وجود ندارد", (string)Site.Post(mover, move, new { Ids = new[] { new[] { top, 1 } }, packageId = sub }, out status)["message"]);
            }
        }

        [Fact]
        public void SqlServerSourceIsTestedAddedListedRefreshedEditedAndDeleted()
        {
            // CREATE TABLE fails if sales already exists, so this expects a fresh DsShop database
            // with the two rows inserted here.
            SqlServer("DsShop", "CREATE TABLE sales (city nvarchar(50), amount int); INSERT INTO sales VALUES (N'Tehran', 10), (N'Shiraz', 20)");
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Test answers the header plus the rows, ordered by amount and with every value as
                // a string.
                var test = Site.Post(admin, "api/Datasources/TestMsOlap", new { Type = 2, Name = "t", Host = "127.0.0.1", Port = 14333, Database = "DsShop", Username = "sa", Password = "sa", Query = "SELECT city, amount FROM sales ORDER BY amount" }, out var status);
                Assert.Equal("[[\"city\",\"amount\"],[\"Tehran\",\"10\"],[\"Shiraz\",\"20\"]]", test["result"].ToString(Newtonsoft.Json.Formatting.None));
                // A missing table gives a 500.
                var bad = Site.Post(admin, "api/Datasources/TestMsOlap", new { Type = 2, Name = "t", Host = "127.0.0.1", Port = 14333, Database = "DsShop", Username = "sa", Password = "sa", Query = "SELECT * FROM nothing_here" }, out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);

                var id = AddSource(admin, "ds-sales", 2, Source("ds-sales", "DsShop", "SELECT city, amount FROM sales"));
                Assert.Contains(Site.Get(admin, "api/Datasources/Get", out status)["datasources"], m => (string)m["name"] == "ds-sales");
                var info = Site.Get(admin, "api/Datasources/GetInfo?type=2&id=" + id, out status);
                // GetInfo masks the stored password as eight asterisks.
                Assert.Equal("********", (string)info["model"]["Password"]);
                // Two rows plus the header gives 3.
                Assert.Equal(3, Rows(admin, id).Count);

                // A third row is added at the source. Refresh, addressed by the UniqueId column
                // and called without a session, copies it in, so the stored rows grow to 4
                // entries.
                SqlServer("DsShop", "INSERT INTO sales VALUES (N'Qom', 30)");
                var unique = (string)Site.Scalar("select UniqueId from tbl_DataSources where Id = @i", new SqlParameter("i", id));
                var refresh = Site.Get(Site.Client(), "api/Datasources/Refresh?id=" + unique + "&username=admin", out status);
                Assert.True((bool)refresh["success"], refresh.ToString());
                Assert.Equal(4, Rows(admin, id).Count);

                // The edit reuses GetInfo's model. Its masked password keeps the stored one.
                var model = info["model"];
                model["Name"] = "ds-sales-<b>renamed</b>";
                model["Query"] = "SELECT city FROM sales WHERE amount > 15";
                model["saveData"] = true;
                Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = 2, IsEdit = true, model }, out status);
                Assert.Equal(HttpStatusCode.OK, status);
                // After the edit, a # column numbers the rows from 1, and only amounts above 15
                // remain: Shiraz (20) and Qom (30).
                Assert.Equal("[[\"#\",\"city\"],[\"1\",\"Shiraz\"],[\"2\",\"Qom\"]]", Rows(admin, id).ToString(Newtonsoft.Json.Formatting.None));
                // An edit whose refresh fails leaves the source as it was, its signature matching.
                var failing = (JObject)model.DeepClone();
                failing["Name"] = "ds-sales-failing";
                failing["Query"] = "SELECT * FROM nothing_here";
                Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = 2, IsEdit = true, model = failing }, out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.True((bool)Site.Get(admin, "api/Datasources/GetInfo?type=2&id=" + id, out status)["sign"]);
                // Version is 1: it was raised once by the successful edit above and not by the
                // failed one.
                Assert.Equal(1, Convert.ToInt32(Site.Scalar("select Version from tbl_DataSources where Id = @i", new SqlParameter("i", id))));

                // changeTableName prefixes the given name with dsc_, so sales_<id> becomes
                // dsc_sales_<id>.
                var renamed = Site.Post(admin, "api/Datasources/changeTableName?id=" + id, new { name = "sales_" + id }, out status);
                Assert.Equal("dsc_sales_" + id, (string)renamed["tableName"]);
                // A folder with no permissions, deleted below in the same call as the source.
                var folder = (int)Site.Post(admin, "api/Package/Create", new { name = "ds-sales-folder", scope = 2 }, out status)["data"]["id"];
                OwnFoldersMoveButNotIntoEachOther(admin, "ds", "api/Datasources/MoveToPackage", "success");
                // Delete takes [id, kind] pairs in the body, with 2 for a source and 1 for a
                // folder.
                var deleted = Site.Post(admin, "api/Datasources/Delete", new[] { new[] { id, 2 }, new[] { folder, 1 } }, out status);
                Assert.True((bool)deleted["success"]);
                // The source's name, markup included, is HTML-encoded inside bold tags of
                // errorMessage while success is still true.
                Assert.Contains("<b>ds-sales-&lt;b&gt;renamed&lt;/b&gt;</b>", (string)deleted["errorMessage"]);
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_Packages where Id = " + folder)));
                // The source's stored table, dsc_sales_<id>, is dropped with it.
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME = @t", new SqlParameter("t", "dsc_sales_" + id))));
            }
        }

        [Fact]
        public void MySqlSourceReadsMariaDb()
        {
            // IF NOT EXISTS keeps the create steps from failing when the database or table is
            // already there.
            MariaDb("CREATE DATABASE IF NOT EXISTS dsshop; CREATE TABLE IF NOT EXISTS dsshop.orders (id INT, city VARCHAR(50), amount DECIMAL(10,2)); INSERT INTO dsshop.orders VALUES (1,'Tabriz',1.5),(2,'Yazd',2.25);");
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // A wrong password makes the add fail with a 500 and leaves no row named my-bad,
                // so the connection is tried before anything is saved.
                var wrong = Site.Post(admin, "api/Datasources/AddMsOlap", new { Type = 3, IsEdit = false, model = Source("my-bad", "dsshop", "SELECT * FROM orders", "dashboard", "wrong", 3306) }, out var status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Name = 'my-bad'")));
                var id = AddSource(admin, "my-orders", 3, Source("my-orders", "dsshop", "SELECT city, amount FROM orders ORDER BY id", "dashboard", "dashboard", 3306));
                // MySQL decimals come back with ten decimal places, 1.5 as 1.5000000000, after the
                // # numbering column.
                Assert.Equal("[[\"#\",\"city\",\"amount\"],[\"1\",\"Tabriz\",\"1.5000000000\"],[\"2\",\"Yazd\",\"2.2500000000\"]]", Rows(admin, id).ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void FileSourcesFromCsvAndExcelUploads()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // A .txt file is refused, and desc lists the accepted types.
                var refused = Upload(admin, "api/Excel/UploadFiles", "CSV", "notes.txt", Encoding.UTF8.GetBytes("a"));
                Assert.Contains("csv - xls - xlsx", (string)refused["desc"]);

                // The CSV answer holds its rows, header included, and localFileName. Save must
                // pass localFileName back as savedFileName.
                var csv = Upload(admin, "api/Excel/UploadFiles", "CSV", "cities.csv", Encoding.UTF8.GetBytes("city,people\nTehran,9000\nKaraj,2000\n"));
                Assert.Equal(3, csv["result"].Count());
                var saved = Site.Post(admin, "api/Excel/Save", new { savedFileName = (string)csv["localFileName"], type = "CSV", filename = "cities.csv", DataSourceName = "file-cities", RolesActions = new[] { AllRights } }, out var status);
                Assert.True((bool)saved["issuccess"], saved.ToString());
                var csvId = Convert.ToInt32(Site.Scalar("select Id from tbl_DataSources where Name = 'file-cities'"));
                Assert.Equal("[[\"city\",\"people\"],[\"Tehran\",\"9000\"],[\"Karaj\",\"2000\"]]", Site.Get(admin, "api/Excel/Sample?id=" + csvId, out status).ToString(Newtonsoft.Json.Formatting.None));

                // An xlsx upload answers its sheet names and localFileName. Data then reads a
                // sheet by name from that file.
                var xlsx = Upload(admin, "api/Excel/UploadFiles", "XLS", "sales.xlsx", Xlsx(new[] { new[] { "region", "total" }, new[] { "North", "12" }, new[] { "South", "7" } }));
                Assert.Equal("[\"Sales\"]", xlsx["sheets"].ToString(Newtonsoft.Json.Formatting.None));
                var sheet = Site.Get(admin, "api/Excel/Data?sheetName=Sales&file=" + (string)xlsx["localFileName"] + "&name=sales.xlsx", out status);
                // Header plus two rows gives 3.
                Assert.Equal(3, sheet.Count());
                saved = Site.Post(admin, "api/Excel/Save", new { savedFileName = (string)xlsx["localFileName"], type = "XLS", SheetName = "Sales", filename = "sales.xlsx", DataSourceName = "file-sales", KeepHistory = true, RolesActions = new[] { AllRights } }, out status);
                Assert.True((bool)saved["issuccess"], saved.ToString());
                var xlsId = Convert.ToInt32(Site.Scalar("select Id from tbl_DataSources where Name = 'file-sales'"));
                Assert.Equal("[[\"region\",\"total\"],[\"North\",\"12\"],[\"South\",\"7\"]]", Site.Get(admin, "api/Excel/Sample?id=" + xlsId, out status).ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        [Fact]
        public void WebServiceSourceCallsTheGivenUrl()
        {
            // This listener also sets an application/json content type, which the page-level web
            // service test leaves unset.
            var listener = WebService("http://127.0.0.1:8097/", "{\"data\":{\"items\":[{\"city\":\"Tehran\",\"n\":3},{\"city\":\"Qom\",\"n\":4}]}}", "application/json");
            try
            {
                using (var admin = Site.SignIn("admin", "admin"))
                {
                    // The url ends in /cities, which the listener ignores.
                    var model = new JObject { ["id"] = 0, ["name"] = "web-cities", ["url"] = "http://127.0.0.1:8097/cities", ["path"] = "data.items", ["isTest"] = true, ["RolesActions"] = new JArray(AllRights) };
                    var test = Site.Post(admin, "api/WebResource/Add", model, out var status);
                    Assert.Equal("[[\"city\",\"n\"],[\"Tehran\",\"3\"],[\"Qom\",\"4\"]]", test["data"].ToString(Newtonsoft.Json.Formatting.None));
                    // data.rows is not in the answer, so the test ends in a 500.
                    model["path"] = "data.rows";
                    Site.Post(admin, "api/WebResource/Add", model, out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);

                    model["path"] = "data.items";
                    model["isTest"] = false;
                    model["saveData"] = true;
                    Assert.True((bool)Site.Post(admin, "api/WebResource/Add", model, out status)["success"]);
                    var id = Convert.ToInt32(Site.Scalar("select Id from tbl_DataSources where Name = 'web-cities'"));
                    // Two rows plus the header gives 3.
                    Assert.Equal(3, Rows(admin, id).Count);
                    // A test that names a source takes its stored password only with the edit right on it.
                    Site.Scalar("delete from security_PermissionsInRoles where ObjectType = 6 and ObjectId = @i", new SqlParameter("i", id));
                    // With the rights rows gone, naming the source by id with the masked password
                    // answers success false.
                    model["id"] = id;
                    model["isTest"] = true;
                    model["password"] = "********";
                    Assert.False((bool)Site.Post(admin, "api/WebResource/Add", model, out status)["success"]);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void JoinOfTwoSourcesIsAViewOfTheirTables()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Both sources query literal rows in DashboardAppData and share key column k: keys
                // 1 and 2 on the left, 1 and 3 on the right.
                var a = AddSource(admin, "join-left", 2, Source("join-left", "DashboardAppData", "SELECT 1 AS k, N'one' AS name UNION ALL SELECT 2, N'two'"));
                var b = AddSource(admin, "join-right", 2, Source("join-right", "DashboardAppData", "SELECT 1 AS k, 100 AS price UNION ALL SELECT 3, 300"));
                var model = new JObject
                {
                    ["name"] = "joined", ["relationType"] = "JOIN", ["selectedDs"] = new JArray(a + "-0", b + "-0"),
                    ["relationsList"] = new JArray(), ["RolesActions"] = new JArray(AllRights)
                };
                // Without relations, Test answers result false and a message naming join-right.
                var missing = Site.Post(admin, "api/JoinDataSource/Test", model, out var status);
                Assert.False((bool)missing["result"]);
                Assert.Contains("join-right", (string)missing["message"]);

                // A LEFT join on k keeps both left rows; right key 3 has no partner on the left
                // and does not appear.
                model["relationsList"] = new JArray(new JObject { ["left"] = "[id" + a + "].[k]", ["right"] = "[id" + b + "].[k]", ["joinType"] = "LEFT" });
                var test = Site.Post(admin, "api/JoinDataSource/Test", model, out status);
                Assert.True((bool)test["result"], test.ToString());
                // Header plus two rows gives 3.
                Assert.Equal(3, test["dataList"].Count());
                Assert.True((bool)Site.Post(admin, "api/JoinDataSource/SaveRelation", model, out status)["result"]);
                var id = Convert.ToInt32(Site.Scalar("select Id from tbl_DataSources where Name = 'joined'"));
                // The right side's k is listed as k_<b's id>. Key 2 gets empty right-side cells,
                // and the # column numbers the rows.
                Assert.Equal("[[\"#\",\"k\",\"name\",\"k_" + b + "\",\"price\"],[\"1\",\"1\",\"one\",\"1\",\"100\"],[\"2\",\"2\",\"two\",\"\",\"\"]]", Rows(admin, id).ToString(Newtonsoft.Json.Formatting.None));
                // The join's entry counts four fields, k, name, k_<b's id> and price, with no #
                // column; its Id is read as long here.
                Assert.Contains(Site.Get(admin, "api/JoinDataSource/GetDatasourceList", out status), m => (long)m["Id"] == id && m["Fields"].Count() == 4);

                // Deleting a joined source leaves only the join unusable; the join can then be deleted.
                var chart = ChartsTests.AddChart("after-join-delete", new[] { ChartsTests.Level("city", "city") }, new[] { ChartsTests.Sum("total") });
                // Deleting the right source succeeds even though the join uses it, and the join is
                // still listed afterwards.
                Assert.True((bool)Site.Post(admin, "api/Datasources/Delete", new[] { new[] { b, 2 } }, out status)["success"]);
                Assert.Contains(Site.Get(admin, "api/Datasources/Get", out status)["datasources"], m => (int)m["id"] == id);
                // The left source's rows are untouched.
                Assert.Equal(3, Rows(admin, a).Count);
                // getData for the chart still answers result true after the delete.
                Assert.True((bool)Site.Post(admin, "api/ChartData/getData", new { chartId = chart, ChartInfo = new { Id = chart } }, out status)["result"]);
                // Reading the join now fails with a message containing no such table.
                Assert.Contains("no such table", (string)Site.Get(admin, "api/JoinDataSource/ExploreDatasource?Id=" + id, out status)["message"]);
                // The join itself can still be deleted.
                Assert.True((bool)Site.Post(admin, "api/Datasources/Delete", new[] { new[] { id, 2 } }, out status)["success"]);
            }
        }

        [Fact]
        public void SourcesAndFoldersAreListedUnderTheirOwnNames()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var id = AddSource(admin, "own-name", 2, Source("own-name", "DashboardAppData", "SELECT 1 AS k"));
                // A menu category of the same id, renamed in the page editor.
                Site.Scalar("if not exists (select 1 from tbl_MenuCategories where Id = @i) insert into tbl_MenuCategories (Id, Name, Type, [Order]) values (@i, N'cat', 0, 0); " +
                    "insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values (1, 3, @i, 2)", new SqlParameter("i", id));
                // Renames the category that shares the source's id. The source must keep its own
                // name in the list.
                Site.Post(admin, "api/DashboardPage/editMenu", new { menuName = "category-name", menuCategory = id }, out var status);
                Assert.Equal(HttpStatusCode.OK, status);
                var folder = (int)Site.Post(admin, "api/Package/Create", new { name = "own-folder", scope = 2 }, out status)["data"]["id"];
                // The folder is renamed through Edit, then its row's Name column is overwritten
                // directly. The list must still show own-folder-renamed, so it does not read a
                // folder's name from that column.
                Site.Post(admin, "api/Package/Edit", new { id = folder, name = "own-folder-renamed", permissions = new[] { AllRights } }, out status);
                Site.Scalar("update tbl_Packages set Name = N'name-of-row' where Id = " + folder);
                var list = Site.Get(admin, "api/Datasources/Get", out status)["datasources"];
                // Entries are matched by type and id together, since a source and a folder may
                // share an id.
                Assert.Equal("own-name", (string)list.Single(m => (int)m["type"] == 2 && (int)m["id"] == id)["name"]);
                Assert.Equal("own-folder-renamed", (string)list.Single(m => (int)m["type"] == 1 && (int)m["id"] == folder)["name"]);
            }
        }

        [Fact]
        public void IntervalFetchKeepsEachIntervalsRows()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The query holds @{from} and @{to}. Each interval fetch fills them with its dates
                // in yyyy/MM/dd, so each fetch stores one row that echoes its interval.
                var id = AddSource(admin, "interval-src", 2, Source("interval-src", "DashboardAppData", "SELECT N'@{from}' AS f, N'@{to}' AS t", interval: new { enable = true, format = "yyyy/MM/dd" }));
                // The January interval affects one row.
                var first = Site.Post(admin, "api/IntervalFetchs/Add", new { id, from = "2024/01/01", to = "2024/01/31" }, out var status);
                Assert.Equal(1, (int)first["effectedRows"]);
                Site.Post(admin, "api/IntervalFetchs/Add", new { id, from = "2024/02/01", to = "2024/02/29" }, out status);
                var history = Site.Get(admin, "api/IntervalFetchs/Get?id=" + id, out status);
                // History lists the newest interval first: February, then January.
                Assert.Equal(new[] { "2024/02/01", "2024/01/01" }, history.Select(m => (string)m["from"]));
                // One stored row per interval plus the header gives 3.
                Assert.Equal(3, Rows(admin, id).Count);
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "if-plain", Password = "pass", PasswordRepeat = "pass", Properties = "[]", Roles = new int[0], active = true }, out status);
                // A user with no roles is refused Refresh.
                using (var plain = Site.SignIn("if-plain", "pass"))
                    Assert.Equal("رد دسترسی", (string)Site.Get(plain, "api/IntervalFetchs/Refresh?isAnonymous=true&id=" + (int)history[0]["id"], out status)["title"]);
                // RefreshA with an empty token and no session answers status 401.
                Assert.Equal(401, (int)Site.Get(Site.Client(), "api/IntervalFetchs/RefreshA?token=&id=" + (int)history[0]["id"], out status)["status"]);

                // Deleting the January interval removes its rows. _IntervalId ties each row to its
                // interval, so only February's row is left, tagged with that interval's id.
                Site.Post(admin, "api/IntervalFetchs/Delete?id=" + (int)first["id"], new { }, out status);
                Assert.Equal("[[\"#\",\"f\",\"t\",\"_IntervalId\"],[\"1\",\"2024/02/01\",\"2024/02/29\",\"" + (int)history[0]["id"] + "\"]]", Rows(admin, id).ToString(Newtonsoft.Json.Formatting.None));
                // AddAuto with diff 0 is refused with a message in desc.
                var auto = Site.Post(admin, "api/IntervalFetchs/AddAuto", new { id, from = "2024/03/01", to = "2024/03/05", distance = 1440, diff = 0 }, out status);
                Assert.Equal("اختلاف بین افزارها نمی‌تواند صفر یا منفی باشد", (string)auto["desc"]);
            }
        }

        [Fact]
        public void GlobalVariablesAreKeptAndFillQueries()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // gvCity holds three values, one of them containing a quote and a trailing
                // backslash. gvYear, added next, uses Scope 1.
                var city = Site.Post(admin, "api/GlobalVariable/Add", new { Name = "gvCity", Scope = 0, DefaultValue = new[] { "Tehran", "Qom", "O'Brien\\" } }, out var status);
                Site.Post(admin, "api/GlobalVariable/Add", new { Name = "gvYear", Scope = 1, DefaultValue = new[] { "1402" } }, out status);
                // A second add under the same name is refused with a message in desc.
                var dup = Site.Post(admin, "api/GlobalVariable/Add", new { Name = "gvCity", Scope = 0 }, out status);
                Assert.Equal("متغیری با این نام قبلا ثبت شده است", (string)dup["desc"]);
                // Both new variables are listed; the count only looks at names starting with gv.
                Assert.Equal(2, Site.Get(admin, "api/GlobalVariable/GetList", out status).Count(m => ((string)m["Name"]).StartsWith("gv")));

                // The values go to the query as parameters, a quote or backslash in them as it is.
                var id = AddSource(admin, "gv-src", 2, Source("gv-src", "DashboardAppData", "SELECT COUNT(*) AS n FROM (SELECT N'Tehran' AS c UNION ALL SELECT N'Karaj' UNION ALL SELECT N'O''Brien\\') x WHERE c IN (@{gvCity})"));
                // Tehran and O'Brien\ match, Qom has no row and Karaj is not among the values, so
                // the count is 2. The [1][1] index skips the header row and the # column.
                Assert.Equal("2", (string)Rows(admin, id)[1][1]);
                // The MySQL query doubles the backslash because MySQL string literals treat a
                // backslash as an escape, so its literal is O'Brien\ as well. This source reads
                // the mysql database on port 3306.
                var my = AddSource(admin, "gv-my", 3, Source("gv-my", "mysql", "SELECT COUNT(*) AS n FROM (SELECT 'Tehran' AS c UNION ALL SELECT 'Karaj' UNION ALL SELECT 'O''Brien\\\\') x WHERE c IN (@{gvCity})", "dashboard", "dashboard", 3306));
                Assert.Equal("2", (string)Rows(admin, my)[1][1]);
                // Sets admin's own value for gvCity to Qom by the variable's id.
                Assert.True((bool)Site.Post(admin, "api/GlobalVariable/SetValueForUser", new { Id = (int)city["Id"], Values = new[] { "Qom" } }, out status)["success"]);
                Assert.True((bool)Site.Post(admin, "api/GlobalVariable/Delete?Id=" + (int)city["Id"], new { }, out status)["success"]);
            }
        }

        [Fact]
        public void CalendarSourceIsDeletedByItsMaker()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // createDatetimeDatasource makes a calendar source and answers its id. Its maker
                // can then delete it through the usual Delete address.
                var id = (int)Site.Get(admin, "api/Datasources/createDatetimeDatasource?name=cal-own&pId=0&type=0&id=0", out var status)["id"];
                var deleted = Site.Post(admin, "api/Datasources/Delete", new[] { new[] { id, 2 } }, out status);
                Assert.True(status == HttpStatusCode.OK, deleted?.ToString());
                Assert.Equal(0, Convert.ToInt32(Site.Scalar("select count(*) from tbl_DataSources where Id = " + id)));
            }
        }

        [Fact]
        public void LicensedModulesAreRefused()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // SyncUserVariables is refused, with the refusal in title.
                var sync = Site.Get(admin, "api/SyncUserVariables/Get", out var status);
                Assert.Equal("رد دسترسی", (string)sync["title"]);
                // Without conditions, Save answers Status false. With one condition, it answers
                // the module refusal in desc.
                var noCondition = Site.Post(admin, "api/DatasourceInterRelation/Save", new { left = 1, right = 2, conditions = new object[0] }, out status);
                Assert.False((bool)noCondition["Status"]);
                var relation = Site.Post(admin, "api/DatasourceInterRelation/Save", new { left = 1, right = 2, conditions = new[] { new { op = "=" } } }, out status);
                Assert.Contains("ماژول ارتباط بین منابع داده", (string)relation["desc"]);
                // AutoRefresh -2 is refused by the module check, although the host and database
                // are not real.
                var partition = Site.Post(admin, "api/Datasources/TestMsOlap", new { Type = 2, Name = "p", Host = "h", Port = 1, Database = "d", Username = "u", Password = "p", Query = "SELECT 1", AutoRefresh = "-2" }, out status);
                Assert.Contains("ماژول تقسیم کردن", (string)partition["desc"]);
            }
        }

        [Fact]
        public void DataCompareCopiesSettingsTablesToAnotherDatabase()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // A new global variable gives the compare a row to copy.
                Site.Post(admin, "api/GlobalVariable/Add", new { Name = "cmpVar", Scope = 0, DefaultValue = new[] { "1" } }, out var status);
                var model = new { host = "127.0.0.1,14333", database = "DashboardAppData_copy", user = "sa", pass = "sa" };
                // The copy is of the program's version, which another test may have raised.
                var version = Site.Scalar("SELECT TOP 1 version FROM tbl_Version ORDER BY Id DESC");
                // Clears the copy's tbl_Version and, when the program's latest version is a
                // string, inserts it. A null or non-string scalar leaves the table empty.
                SqlServer("DashboardAppData_copy", "DELETE FROM tbl_Version" + (version is string v ? "; INSERT INTO tbl_Version (version) VALUES (N'" + v + "')" : ""));
                // The first compare lists tbl_GlobalVariables with the new variable's id among the
                // rows to insert.
                var first = Site.Post(admin, "api/DataCompare/compare", model, out status);
                Assert.True((bool)first["success"], first.ToString());
                Assert.Contains(first["info"], m => (string)m["table"] == "tbl_GlobalVariables" && m["insertObj"].Any(o => (string)o == Site.Scalar("select Id from tbl_GlobalVariables where Name = 'cmpVar'").ToString()));
                // get answers the database of the last compare.
                Assert.Equal("DashboardAppData_copy", (string)Site.Get(admin, "api/DataCompare/get", out status)["database"]);
                var second = Site.Post(admin, "api/DataCompare/compare", model, out status);
                // A second compare finds nothing to insert or delete in any table, which shows the
                // first compare copied its rows.
                Assert.All(second["info"], m => Assert.Equal(0, (int)m["insert"] + (int)m["delete"]));
            }
        }

        [Fact]
        public void MapDataIsUploadedListedRenamedAndRemoved()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Uploads a GeoJSON file named provinces. The answer's data is the same JSON with
                // its line break removed.
                var form = new MultipartFormDataContent { { new StringContent("provinces"), "name" }, { new ByteArrayContent(Encoding.UTF8.GetBytes("{\"type\":\n\"FeatureCollection\"}")), "file", "p.json" } };
                var up = JToken.Parse(admin.PostAsync("Moderation/Map/Upload", form).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal("{\"type\":\"FeatureCollection\"}", (string)up["data"]);
                var id = (int)up["id"];
                // An upload with no file answers id 0.
                var empty = JToken.Parse(admin.PostAsync("Moderation/Map/Upload", new MultipartFormDataContent { { new StringContent("none"), "name" } }).Result.Content.ReadAsStringAsync().Result);
                Assert.Equal(0, (int)empty["id"]);
                // Edit and remove take the token from the map Index page, added after the other
                // fields.
                var token = ChartsTests.Token(admin, "Moderation/Map/Index");
                FormUrlEncodedContent Form(params (string, string)[] fields) => new FormUrlEncodedContent(fields.Concat(new[] { ("__RequestVerificationToken", token) })
                    .Select(m => new System.Collections.Generic.KeyValuePair<string, string>(m.Item1, m.Item2)));
                admin.PostAsync("Moderation/Map/edit", Form(("id", id.ToString()), ("name", "provinces-2"))).Wait();
                Assert.Contains(Site.Get(admin, "Moderation/Map/GetList", out var status)["list"], m => (int)m["id"] == id && (string)m["name"] == "provinces-2");
                // A GET to remove answers 404. Only the POST with the token removes the map, after
                // which Get answers success false.
                Assert.Equal(HttpStatusCode.NotFound, admin.GetAsync("Moderation/Map/remove?Id=" + id).Result.StatusCode);
                admin.PostAsync("Moderation/Map/remove", Form(("Id", id.ToString()))).Wait();
                Assert.False((bool)Site.Get(admin, "Moderation/Map/Get?Id=" + id, out status)["success"]);
            }
        }

        [Fact]
        public void RulesOnRightsQueriesSchedulesAndTools()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // AutoRefresh -1 with a Schedule of every 5. The AllRights string yields 4
                // permission rows of ObjectType 6 for this source id.
                var id = AddSource(admin, "rules-src", 2, new { Name = "rules-src", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "sa", AutoRefresh = "-1", Schedule = "{\"every\":5}", Query = "SELECT 1 AS one", RolesActions = new[] { AllRights } });
                Assert.Equal(4, Convert.ToInt32(Site.Scalar("select count(*) from security_PermissionsInRoles where ObjectType = 6 and ObjectId = " + id)));
                // setAllDatasourceSchedule answers one result per source. This source's message is
                // built from its every value of 5.
                var set = Site.Post(admin, "api/Datasources/setAllDatasourceSchedule", new { }, out var status);
                Assert.Contains(set["results"], m => (string)m["name"] == "rules-src" && (string)m["message"] == "هر 5 دقیقه");

                // With no rights, the source is missing from the list, and the column, test,
                // rename, clean and schema calls all refuse it.
                var hidden = AddSource(admin, "rules-hidden", 2, new { Name = "rules-hidden", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "sa", AutoRefresh = "0", Query = "SELECT 2 AS two", RolesActions = new string[0] });
                Assert.DoesNotContain(Site.Get(admin, "api/Datasources/Get", out status)["datasources"], m => (string)m["name"] == "rules-hidden");
                Assert.Equal("رد دسترسی!", (string)Site.Get(admin, "api/JoinDataSource/GetDatasourceColumn?id=" + hidden, out status)["message"]);
                var masked = new { Id = hidden, Type = 2, Name = "t", Host = "127.0.0.1", Port = 14333, Database = "DashboardAppData", Username = "sa", Password = "********", Query = "SELECT 2 AS two" };
                Assert.Equal("رد دسترسی", (string)Site.Post(admin, "api/Datasources/TestMsOlap", masked, out status)["title"]);
                Assert.Equal("رد دسترسی", (string)Site.Post(admin, "api/Datasources/changeTableName?id=" + hidden, new { name = "hidden_" + hidden }, out status)["title"]);
                Assert.Equal("رد دسترسی", (string)Site.Post(admin, "api/Datasources/cleanDatasource?id=" + hidden, new { }, out status)["title"]);
                Assert.Equal("رد دسترسی", (string)Site.Post(admin, "api/Datasources/changeSchema?id=" + hidden, new object[0], out status)["title"]);
                // A UNION test over a visible source and the hidden one is refused as a whole.
                var join = new JObject { ["name"] = "x", ["relationType"] = "UNION", ["selectedDs"] = new JArray(id, hidden), ["relationsList"] = new JArray() };
                var refused = Site.Post(admin, "api/JoinDataSource/Test", join, out status);
                Assert.Equal("رد دسترسی!", (string)refused["message"]);
                // A script with a second statement after the SELECT is refused, with a message
                // mentioning SELECT.
                join["script"] = "SELECT * FROM [id" + id + "]; DELETE FROM tbl_Logs";
                Assert.Contains("SELECT", (string)Site.Post(admin, "api/JoinDataSource/Test", join, out status)["message"]);

                // Detail holds the source's settings as JSON. The stored password differs from the
                // plain sa, and tools/dec turns the stored value back into sa.
                var stored = (string)JObject.Parse((string)Site.Scalar("select Detail from tbl_DataSources where Id = @i", new SqlParameter("i", id)))["Password"];
                Assert.NotEqual("sa", stored);
                Assert.Equal("sa", (string)Site.Get(admin, "api/tools/dec?id=" + Uri.EscapeDataString(stored), out status)["data"]);
                // ExportFormToFile answers a desc naming updateEnable.
                var export = Site.Get(admin, "api/tools/ExportFormToFile?formId=1&keyColumn=k&faColumn=f&enColumn=e", out status);
                Assert.Contains("updateEnable", (string)export["desc"]);
                // uploadImage takes a base64 data URL of four bytes and answers the new image id.
                // The list contains that id, and GetPic returns the same 4 bytes to a client with
                // no session.
                var image = Site.Post(admin, "api/Upload/uploadImage", new { data = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4e, 0x47 }) }, out status);
                Assert.Contains((int)image, Site.Get(admin, "api/Upload/getImageList", out status).Select(m => (int)m));
                Assert.Equal(4, Site.Client().GetByteArrayAsync("api/Upload/GetPic/" + (int)image).Result.Length);
            }
        }
    }
}
