/*
 * Drives the form builder through HTTP calls to the running site. Tests read or insert database
 * rows directly through Site.Scalar where the API offers no view. Helpers build designs and row
 * submissions: Values names controls field-1, field-2 and so on by position, and a rowId of 0 adds
 * a row while any other value edits that row. Each test signs in, creates its own forms, users and
 * roles under distinct names, and checks the answers, the stored rows and the error texts
 * returned. Rows are read back in _id order and flattened into pipe-joined strings so whole tables
 * compare as one array.
 */
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The form builder through the running program: designs, rows, lookups, backups,
    /// workflows and processes. Without the licence's Forms module a form's table takes rows
    /// only while it holds 3 or fewer.
    /// </summary>
    public class FormsTests
    {
        /// <summary>
        /// Posting to Save with id 0 creates a form, and a non-zero id rewrites that form's design.
        /// The answer is the form id, cast to int. On a non-OK status, the assertion message
        /// carries the answer text.
        /// </summary>
        static int SaveForm(HttpClient client, object model, int id = 0)
        {
            var answer = Site.Post(client, "api/Forms/Save/" + id, model, out var status);
            Assert.True(status == HttpStatusCode.OK, answer?.ToString());
            return (int)answer;
        }

        /// <summary>
        /// People: name (required), city; with rows of the given names and cities.
        /// </summary>
        static int PeopleForm(HttpClient admin, string name, params string[] rows)
        {
            // Each row string is split on spaces into consecutive fields. "Ali Tehran" becomes
            // field-1 "Ali" and field-2 "Tehran". Rows are submitted in the order given, and other
            // tests address them as rows 1, 2, 3 in that order.
            var id = SaveForm(admin, new
            {
                name,
                controls = new object[]
                {
                    new { name = "field-1", label = "Name", type = 1, validations = new { required = true } },
                    new { name = "field-2", label = "City", type = 1 }
                }
            });
            foreach (var row in rows)
                Submit(admin, id, new { controls = Values(row.Split(' ')) });
            return id;
        }

        /// <summary>
        /// Maps position i to control field-(i+1). For example, ["e","5"] with rowId 0 gives
        /// field-1 "e" and field-2 "5" for a new row.
        /// </summary>
        static object[] Values(string[] values, int rowId = 0)
        {
            return values.Select((v, i) => (object)new { name = "field-" + (i + 1), value = v, rowId }).ToArray();
        }

        /// <summary>
        /// Fails unless both the status is OK and the answer's success flag is true. The answer is
        /// returned so callers can read extra values such as byhandlink.
        /// </summary>
        static JToken Submit(HttpClient client, int form, object model)
        {
            var answer = Site.Post(client, "api/FormsSubmit/Submit/" + form, model, out var status);
            Assert.True(status == HttpStatusCode.OK && (bool)answer["success"], answer?.ToString());
            return answer;
        }

        /// <summary>
        /// Each form stores its rows in its own table, whose name is read from tbl_Forms.
        /// </summary>
        static string Table(int form) => (string)Site.Scalar("select TableName from tbl_Forms where Id = " + form);

        /// <summary>
        /// Reads rows through the site's query endpoint rather than the database, in _id order.
        /// Each row's cells are joined with "|", so a three-column row reads like
        /// "pens|12.5|R-100". The table name is bracketed because it is used as a raw identifier.
        /// </summary>
        static string[] Rows(HttpClient admin, int form, string columns)
        {
            var answer = Site.Post(admin, "api/Forms/query", new { query = "select " + columns + " from [" + Table(form) + "] order by [_id]" }, out var status);
            Assert.Equal(HttpStatusCode.OK, status);
            return answer["Rows"].Select(r => string.Join("|", r.Select(v => (string)v))).ToArray();
        }

        [Fact]
        public void DesignsListsCopiesAndDeletesForms()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Two controls sharing the name field-1 must be refused with an answer naming the
                // duplicate.
                var twice = Site.Post(admin, "api/Forms/Save/0", new { name = "f-twice", controls = new[] { new { name = "field-1", type = 1 }, new { name = "field-1", type = 3 } } }, out var status);
                Assert.Equal("نام «field-1» برای بیش از یک کنترل به کار رفته است", (string)twice["desc"]);

                // These controls carry no names, and the editor view below shows they are named
                // field-1 and field-2 in design order.
                var id = SaveForm(admin, new { name = "f-design", controls = new object[] { new { label = "Title", type = 1 }, new { label = "Amount", type = 3 } } });
                var forms = Site.Get(admin, "api/Forms/Get", out status)["forms"];
                var item = forms.Single(m => (int)m["id"] == id);
                Assert.True((bool)item["permissions"]["EditPermission"]);
                Assert.Equal(5, (int)Site.Scalar("select SystemType from tbl_DataSources where Id = " + (int)item["dsid"]));

                var form = Site.Get(admin, "api/Forms/Get/" + id + "?fromEditor=true", out status);
                Assert.Equal(new[] { "field-1", "field-2" }, form["model"]["controls"].Select(m => (string)m["columnName"]));
                // Re-saving with the id replaces the controls; field-3 must then exist as a column
                // of the form's table.
                SaveForm(admin, new { name = "f-design", controls = new object[] { new { name = "field-1", label = "Title", type = 1 }, new { name = "field-3", label = "Note", type = 2 } } }, id);
                Assert.Equal(1, (int)Site.Scalar("select count(*) from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @t and COLUMN_NAME = 'field-3'", new SqlParameter("t", Table(id))));

                // The copy is named after the original with the expected prefix.
                var copy = Site.Post(admin, "api/Forms/copy/" + id, "", out status);
                Assert.Equal("تکرار f-design", (string)copy["name"]);
                // The copy's table name is read before deleting, since Table looks it up in
                // tbl_Forms and the form's entry is removed by the delete.
                var copyTable = Table((int)copy["id"]);
                Site.Post(admin, "api/Forms/Delete/" + (int)copy["id"], "", out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                Assert.DoesNotContain(Site.Get(admin, "api/Forms/Get", out status)["forms"], m => (int)m["id"] == (int)copy["id"]);
                // Deleting the form also drops its table.
                Assert.Equal(0, (int)Site.Scalar("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME = @t", new SqlParameter("t", copyTable)));
            }
        }

        [Fact]
        public void SubmitsEditsCopiesAndDeletesRows()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var id = SaveForm(admin, new
                {
                    name = "f-rows",
                    controls = new object[]
                    {
                        new { name = "field-1", label = "Title", type = 1, validations = new { required = true } },
                        new { name = "field-2", label = "Amount", type = 3 },
                        new { name = "field-3", label = "Tags", type = 4, dropdown = new { multiSelectDropdown = true } },
                        new { name = "field-4", label = "Items", type = 13, multiRowForm = new { rows = new[] { new object[] { new { name = "field-1", label = "Item", type = 1 } } } } },
                        new { name = "field-5", label = "No", type = 10, numbering = new { template = "R-@counter", start = 100 } }
                    }
                });
                // Builds one submission. Tags get a single value "t" plus the amount. Items
                // carries the sub-form rows to add, and deleted lists the sub-row ids to remove.
                // rowId 0 adds a row, and any other value edits that row.
                object Row(string title, string amount, int rowId = 0, int[] deleted = null, params string[] items) => new
                {
                    controls = new object[]
                    {
                        new { name = "field-1", value = title, rowId }, new { name = "field-2", value = amount, rowId },
                        new { name = "field-3", rowId, dropdown = new { listValue = new[] { "t" + amount } } },
                        new { name = "field-4", rowId, multiRowForm = new { deletedIds = deleted, rows = items.Select(i => new[] { new { name = "field-1", value = i } }) } }
                    }
                };
                Submit(admin, id, Row("pens", "12.5", 0, null, "red", "blue"));
                Submit(admin, id, Row("ink", "3", 0, null, "black"));
                // A null title breaks the required rule and "many" is not a valid amount, so both
                // fields come back as errors and nothing is stored.
                var wrong = Site.Post(admin, "api/FormsSubmit/Submit/" + id, Row(null, "many"), out var status);
                Assert.Equal(new[] { "field-1", "field-2" }, wrong["errors"].Select(m => (string)m["name"]));
                // Numbering starts at 100 with the template R-@counter. The first saved row gets
                // R-100 and the second R-101.
                Assert.Equal(new[] { "pens|12.5|R-100", "ink|3|R-101" }, Rows(admin, id, "[field-1], [field-2], [field-5]"));

                // Edits row 1 to pencils and 7, which turns its tag into t7. It removes sub-row 2
                // (blue, added with pens) and adds no items, so only red stays under row 1.
                Submit(admin, id, Row("pencils", "7", 1, new[] { 2 }));
                // The controls come back in design order: index 0 is the title, 2 the tags and 3
                // the items.
                var row = Site.Get(admin, "api/FormsSubmit/getData/" + id + "?rowId=1", out status)["model"]["controls"];
                Assert.Equal("pencils", (string)row[0]["value"]);
                Assert.Equal(new[] { "t7" }, row[2]["dropdown"]["listValue"].Select(m => (string)m));
                Assert.Equal(new[] { "red" }, row[3]["multiRowForm"]["rows"].Select(r => (string)r[0]["value"]));

                // SubmitCell writes one column of one row, named as [id1].[column]. A column the
                // form lacks is answered with a description instead.
                Site.Post(admin, "api/FormsSubmit/SubmitCell/" + id, new { uniquename = "[id1].[field-2]", rowId = 2, value = "4" }, out status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal("Invalid Column Name", (string)Site.Post(admin, "api/FormsSubmit/SubmitCell/" + id, new { uniquename = "[id1].[nope]", rowId = 2, value = "4" }, out status)["desc"]);

                // Copying row 1 adds row 3 with the same values, and row 2 is then deleted. That
                // leaves two pencils|7 rows.
                Assert.True((bool)Site.Post(admin, "api/FormsSubmit/Copy/" + id, 1, out status)["success"]);
                Assert.True((bool)Site.Post(admin, "api/FormsSubmit/Delete/" + id, 2, out status)["success"]);
                Assert.Equal(new[] { "pencils|7", "pencils|7" }, Rows(admin, id, "[field-1], [field-2]"));
                // Multi-row and multi-select values live in side tables named after the form's
                // table plus the control, keyed by the "-FK" column. Row 1's red and its copy
                // under row 3 make 2.
                Assert.Equal(2, (int)Site.Scalar("select count(*) from [" + Table(id) + "-field-4] where [" + Table(id) + "-FK] in (1, 3)"));
                // Deleting row 2 also removed its tag rows.
                Assert.Equal(0, (int)Site.Scalar("select count(*) from [" + Table(id) + "-field-3] where [" + Table(id) + "-FK] = 2"));
            }
        }

        [Fact]
        public void FormTakesRowsUpToTheLimitOfNoFormsModule()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The fourth row is still taken because the table held 3 at that time. The fifth
                // is refused once it holds 4.
                var id = PeopleForm(admin, "f-limit", "a 1", "b 2", "c 3", "d 4");
                var refused = Site.Post(admin, "api/FormsSubmit/Submit/" + id, new { controls = Values(new[] { "e", "5" }) }, out var status);
                Assert.Equal("نیاز به ماژول فرم\u200Cساز", (string)refused["title"]);
                Assert.Equal(4, Rows(admin, id, "[field-1]").Length);
            }
        }

        [Fact]
        public void ListsAndSearchesRowsForLookupsAndDropdowns()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Rows 1 Ali Tehran, 2 Reza Shiraz, 3 Sara Tehran are used by every lookup below.
                var people = PeopleForm(admin, "f-people", "Ali Tehran", "Reza Shiraz", "Sara Tehran");
                // Scalar returns the data source id as long here, and the lookups below pass it in
                // that form.
                var ds = (long)Site.Scalar("select Id from tbl_DataSources where TableName = @t", new SqlParameter("t", Table(people)));
                // field-1 looks up people by name and city. field-2 lists the City column of
                // people's data source, where columns are named by their labels and not by field
                // names.
                var orders = SaveForm(admin, new
                {
                    name = "f-orders",
                    controls = new object[]
                    {
                        new { name = "field-1", label = "Customer", type = 12, formLookup = new { form = people, keyControls = new[] { "field-1", "field-2" } } },
                        new { name = "field-2", label = "City", type = 4, dropdown = new { remoteDatasource = new { value = ds.ToString() }, remoteColumnKey = "City", remoteColumnLabel = "City" } }
                    }
                });
                string Labels(JToken list) => string.Join(",", list.Select(m => (string)m["label"]));
                // The query a matches all three names. The filter on field-2 with Teh keeps the
                // Tehran rows, leaving Ali and Sara.
                Assert.Equal("Ali,Sara", Labels(Site.Get(admin, "api/Forms/getFormColumnData/" + orders + "?name=field-1&query=a&filters[0].type=1&filters[0].sourceField=field-2&filters[0].staticValue=Teh", out var status)["value"]));
                // Binding value 2 returns the key controls of row 2 in their listed order.
                var bound = Site.Get(admin, "api/Forms/getFormLookupBindValue/" + orders + "?name=field-1&value=2", out status)["values"];
                Assert.Equal("Reza,Shiraz", string.Join(",", bound.Select(m => (string)m["value"])));
                // Rows whose field-2 equals Tehran are 1 and 3.
                Assert.Equal(new[] { "1", "3" }, Site.Post(admin, "api/Forms/getFormLookupIds/" + people, new[] { new { label = "field-2", value = "Tehran" } }, out status).Select(m => (string)m));
                Assert.Equal("Sara", Labels(Site.Post(admin, "api/Forms/getTableLookup", new { tableLookup = new { id = people, type = "form", resultField = "field-1" }, values = new[] { "3" } }, out status)));
                // Through the data source, lookup and result fields are column labels. Both cities
                // together match all three rows.
                Assert.Equal("Ali,Reza,Sara", Labels(Site.Post(admin, "api/Forms/getTableLookup", new { tableLookup = new { id = ds, type = "datasource", lookupField = "City", resultField = "Name" }, values = new[] { "Shiraz", "Tehran" } }, out status)));
                // With this result field, the formula is evaluated per row instead. Its column is
                // written as [id<data source id>].[field-1], so row 1 gives ALI.
                Assert.Equal("ALI", Labels(Site.Post(admin, "api/Forms/getTableLookup", new { tableLookup = new { id = people, type = "form", resultField = "سفارشی...", resultFieldFormula = "upper([id" + ds + "].[field-1])" }, values = new[] { "1" } }, out status)));
                // An empty query lists each city once, sorted.
                Assert.Equal("Shiraz,Tehran", Labels(Site.Get(admin, "api/Forms/GetDropDownData/" + orders + "?name=field-2&query=", out status)["value"]));
                Assert.Equal("Tehran", Labels(Site.Get(admin, "api/Forms/GetDropDownData/" + orders + "?name=field-2&query=&filters[0].type=1&filters[0].sourceField=field-2&filters[0].staticValue=Tehran", out status)["value"]));
                // The Default variant returns entries only for the values asked for.
                Assert.Equal("Shiraz", Labels(Site.Get(admin, "api/Forms/GetDropDownDataDefault/" + orders + "?name=field-2&values=Shiraz", out status)["value"]));
                // Key Name and label City keep one entry per person. The query eh matches only the
                // label Tehran, so Ali and Sara both show as Tehran.
                Assert.Equal("Tehran,Tehran", Labels(Site.Get(admin, "api/Forms/GetDropDownData?datasourceId=" + ds + "&remoteColumnKey=Name&remoteColumnLabel=City&query=eh", out status)["value"]));
                // A label that holds a bracket names its column too.
                var branches = SaveForm(admin, new { name = "f-branches", controls = new object[] { new { name = "field-1", label = "City [main]", type = 1 } } });
                Submit(admin, branches, new { controls = Values(new[] { "Tabriz" }) });
                var branchSource = (long)Site.Scalar("select Id from tbl_DataSources where TableName = @t", new SqlParameter("t", Table(branches)));
                // The column name is sent URL-encoded, with %20 for the space.
                Assert.Equal("Tabriz", Labels(Site.Get(admin, "api/Forms/GetDropDownData?datasourceId=" + branchSource + "&remoteColumnKey=City%20[main]&remoteColumnLabel=City%20[main]&query=", out status)["value"]));
                // The label is compared exactly, trailing space included.
                Assert.Equal("admin - admin ", Labels(Site.Get(admin, "api/Forms/getUsers/1?name=x&query=adm", out status)["value"]));
                Assert.Equal("Admin", Labels(Site.Post(admin, "api/Forms/getRoles", new[] { 1 }, out status)["value"]));
                Assert.Contains(Site.Get(admin, "api/Forms/getRelatedForm/1", out status)["value"], m => (string)m["label"] == "f-orders");

                // Cells are turned into text through JToken's ToString. Grouped by city and
                // ordered by count, this gives Shiraz:1 then Tehran:2.
                var counts = Site.Post(admin, "api/Forms/query", new { query = "select [field-2], count(*) as n from [" + Table(people) + "] group by [field-2] order by n" }, out status);
                Assert.Equal("Shiraz:1,Tehran:2", string.Join(",", counts["Rows"].Select(r => r[0] + ":" + r[1])));
                // Queries naming a system table such as tbl_Forms are refused with a description.
                Assert.Equal("دسترسی به جداول غیر مجاز", (string)Site.Post(admin, "api/Forms/query", new { query = "select * from tbl_Forms" }, out status)["desc"]);

                // Lookups and queries need the forms' lookups function (21).
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "f-looker", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = true }, out status);
                using (var user = Site.SignIn("f-looker", "pass-1"))
                {
                    Assert.Equal("رد دسترسی", (string)Site.Get(user, "api/Forms/getFormLookupBindValue/" + orders + "?name=field-1&value=2", out status)["title"]);
                    Assert.Equal("رد دسترسی", (string)Site.Post(user, "api/Forms/query", new { query = "select [field-1] from [" + Table(people) + "]" }, out status)["title"]);
                }
            }
        }

        [Fact]
        public void ChangesAndDeletesTheRowsPickedOnAChart()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var id = PeopleForm(admin, "f-batch", "Ali Tehran", "Reza Shiraz", "Sara Tehran");
                var ds = (long)Site.Scalar("select Id from tbl_DataSources where TableName = @t", new SqlParameter("t", Table(id)));
                // The chart is inserted directly into the database. Its one hierarchy, City, reads
                // field-2 of the form's data source through the [id<ds>] notation.
                var chart = (int)Site.Scalar("insert into tbl_Charts (Name, Type, IsCustom, Hierarchies, DatasourceId, Version, Trash, ExportApi) values ('f-batch', 1, 0, @h, @ds, 0, 0, 0); select cast(scope_identity() as int)",
                    new SqlParameter("h", "[{\"Name\":\"City\",\"formula\":\"[id" + ds + "].[field-2]\"}]"), new SqlParameter("ds", (int)ds));
                // Placing the chart on menu 1 gives the placement id that the filters refer to.
                var onPage = (int)Site.Scalar("insert into tbl_Menu_Chart (MenuId, ChartId) values (1, " + chart + "); select cast(scope_identity() as int)");
                // Stands for a click on one city of that chart placement. command chooses what the
                // submission does to the matching rows, and null is used for the delete.
                object Picked(string city, string command = null) => new { command, chartInPageId = onPage, otherFilters = new[] { new { dimensionName = "City", values = new[] { city } } } };

                // edit-all writes only the controls given values, so rows 1 and 3 get the name
                // Same and keep Tehran.
                Submit(admin, id, new { controls = new object[] { new { name = "field-1", value = "Same" }, new { name = "field-2" } }, filters = Picked("Tehran", "edit-all") });
                // copy-all adds a copy of each Shiraz row with the given city, so Reza|Qom is
                // added as a new row.
                Submit(admin, id, new { controls = new object[] { new { name = "field-1" }, new { name = "field-2", value = "Qom" } }, filters = Picked("Shiraz", "copy-all") });
                Assert.Equal(new[] { "Same|Tehran", "Reza|Shiraz", "Same|Tehran", "Reza|Qom" }, Rows(admin, id, "[field-1], [field-2]"));
                // Deleting with the Tehran pick removes rows 1 and 3 and leaves the two Reza rows.
                Assert.True((bool)Site.Post(admin, "api/FormsSubmit/DeleteAll/" + id, new { filters = Picked("Tehran") }, out var status)["success"]);
                Assert.Equal(new[] { "Reza|Shiraz", "Reza|Qom" }, Rows(admin, id, "[field-1], [field-2]"));
            }
        }

        [Fact]
        public void BacksUpAndRestoresFormData()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var id = PeopleForm(admin, "f-backup", "Ali Tehran", "Reza Shiraz");
                // The backup answer reports the rows it saved, here 2, and its id is listed among
                // the form's changes.
                var backup = Site.Post(admin, "api/FormBackups/Backup/" + id, "", out var status);
                Assert.Equal(2, (int)backup["row_count"]);
                Assert.Contains(Site.Get(admin, "api/Forms/Get", out status)["forms"].Single(m => (int)m["id"] == id)["changes"], m => (int)m["id"] == (int)backup["id"]);

                Site.Post(admin, "api/FormsSubmit/Delete/" + id, 1, out status);
                Submit(admin, id, new { controls = Values(new[] { "Reza2", "Qom" }, 2) });
                // Restore undoes both the delete of row 1 and the edit of row 2, keeping the
                // original _id values.
                Site.Post(admin, "api/FormBackups/Restore/" + (int)backup["id"], "", out status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(new[] { "1|Ali", "2|Reza" }, Rows(admin, id, "[_id], [field-1]"));

                // BackupAll answers with the set's own entry under item and a list of tables.
                var all = Site.Post(admin, "api/FormBackups/BackupAll", "", out status);
                Site.Post(admin, "api/FormsSubmit/Delete/" + id, 2, out status);
                Site.Post(admin, "api/FormBackups/RestoreAll/" + (int)all["item"]["id"], "", out status);
                Assert.Equal(new[] { "1|Ali", "2|Reza" }, Rows(admin, id, "[_id], [field-1]"));

                Site.Post(admin, "api/FormBackups/Delete/" + (int)backup["id"], "", out status);
                // Deleting the full backup returns one more id than the tables listed in it.
                var children = Site.Post(admin, "api/FormBackups/DeleteAll/" + (int)all["item"]["id"], "", out status)["ids"];
                Assert.Equal(all["tables"].Count() + 1, children.Count());
                // The people form has no side-table controls, so after both deletions no table
                // named with the form's table and a hyphen may remain.
                Assert.Equal(0, (int)Site.Scalar("select count(*) from INFORMATION_SCHEMA.TABLES where TABLE_NAME like @t", new SqlParameter("t", Table(id) + "-%")));
                // Restoring a deleted backup is answered with a description instead.
                Assert.Equal("شناسه نامعتبر", (string)Site.Post(admin, "api/FormBackups/Restore/" + (int)backup["id"], "", out status)["desc"]);
            }
        }

        /// <summary>
        /// Builds a workflow model as a JSON string. The BPMN process runs start, Request, a
        /// gateway, then either Approve or the end. Settings are keyed by element id: the process
        /// names the form and the roles that may start it, Task_2 names its assignee role, and flow
        /// F3 to Approve is taken only when field-2 is Tehran. An empty task2 leaves Task_2
        /// unnamed.
        /// </summary>
        static string Workflow(int form, string task2 = "Approve", int approvers = 1) => JsonConvert.SerializeObject(new
        {
            xml = "<bpmn:definitions xmlns:bpmn=\"http://www.omg.org/spec/BPMN/20100524/MODEL\"><bpmn:process id=\"P\">"
                + "<bpmn:startEvent id=\"Start_1\" name=\"start\"/><bpmn:userTask id=\"Task_1\" name=\"Request\"/><bpmn:exclusiveGateway id=\"Gate_1\"/>"
                + "<bpmn:userTask id=\"Task_2\" name=\"" + task2 + "\"/><bpmn:endEvent id=\"End_1\" name=\"done\"/>"
                + "<bpmn:sequenceFlow id=\"F1\" sourceRef=\"Start_1\" targetRef=\"Task_1\"/><bpmn:sequenceFlow id=\"F2\" name=\"send\" sourceRef=\"Task_1\" targetRef=\"Gate_1\"/>"
                + "<bpmn:sequenceFlow id=\"F3\" sourceRef=\"Gate_1\" targetRef=\"Task_2\"/><bpmn:sequenceFlow id=\"F4\" sourceRef=\"Gate_1\" targetRef=\"End_1\"/>"
                + "<bpmn:sequenceFlow id=\"F5\" sourceRef=\"Task_2\" targetRef=\"End_1\"/></bpmn:process></bpmn:definitions>",
            settings = new JObject
            {
                ["main_process"] = JObject.FromObject(new { form, initiators = new { roles = new[] { 1 } } }),
                ["Task_2"] = JObject.FromObject(new { assignees = new { roles = new[] { approvers } } }),
                ["F3"] = JObject.FromObject(new { condition = new { field = "field-2", op = "=", value = "Tehran" } })
            }
        });

        [Fact]
        public void DefinesListsCopiesAndDeletesWorkflows()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var form = PeopleForm(admin, "f-wf-define");
                // A task without a name makes the save fail with a description.
                var unnamed = Site.Post(admin, "api/Workflows/save", new { id = 0, name = "wf-unnamed", model = Workflow(form, "") }, out var status);
                Assert.StartsWith("تمام وظایفی که تعریف کرده‌اید باید دارای نام باشند", (string)unnamed["desc"]);

                // The saved workflow id comes back as long.
                var id = (long)Site.Post(admin, "api/Workflows/save", new { id = 0, name = "wf-define", model = Workflow(form) }, out status)["id"];
                Assert.Contains(Site.Get(admin, "api/Workflows/getForCreate?q=wf-def", out status)["items"], m => (long)m["id"] == id && (int)m["form"] == form);
                Assert.Equal("wf-define", (string)Site.Get(admin, "api/Workflows/get/" + id, out status)["name"]);
                // Saving also registers a data source over the workflow's cartable table.
                Assert.Equal(1, (int)Site.Scalar("select count(*) from tbl_DataSources where TableName = 'wrk_cartable_" + id + "'"));
                // A form used by a workflow cannot be deleted.
                Assert.Contains("در گردش کار به کار رفته است", (string)Site.Post(admin, "api/Forms/Delete/" + form, "", out status)["desc"]);

                var copy = Site.Post(admin, "api/Workflows/copy/" + id, "", out status);
                Assert.Equal("تکرار wf-define", (string)copy["name"]);
                Site.Post(admin, "api/Workflows/delete/" + (long)copy["id"], "", out status);
                Assert.DoesNotContain(Site.Get(admin, "api/Workflows/get?q=wf-define", out status)["items"], m => (long)m["id"] == (long)copy["id"]);
            }
        }

        [Fact]
        public void RunsWorkflowsOnRowsAndStartsProcesses()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var form = PeopleForm(admin, "f-wf-run", "Ali Tehran", "Reza Shiraz", "Sara Tehran");
                // The role starts with no users, so Approve has no one to assign yet.
                var approvers = (int)Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = "f-approvers", ParentRole = 0, Users = new int[0] }, out var status);
                var wf = (long)Site.Post(admin, "api/Workflows/save", new { id = 0, name = "wf-run", model = Workflow(form, "Approve", approvers) }, out status)["id"];
                // max(Id) takes the newest instance of the row, since a row may be started again.
                long Instance(int row) => (long)Site.Scalar("select max(Id) from wrk_WorkflowInstances where WorkflowId = " + wf + " and FormRowId = " + row);
                string State(int row) => (string)Site.Scalar("select StateName from wrk_WorkflowInstances where Id = " + Instance(row));

                Assert.True((bool)Site.Post(admin, "api/FormsSubmit/startProcess", new { process = wf, rowId = 1 }, out status)["success"]);
                // A row whose instance is still running cannot be started a second time.
                Assert.Equal("فرم جاری در حال گردش است و نمیتوان دوباره گردش داده شود.", (string)Site.Post(admin, "api/FormsSubmit/startProcess", new { process = wf, rowId = 1 }, out status)["desc"]);
                // Here rowId carries the instance id, and isProcess asks for the process step
                // along with the data.
                var step = Site.Get(admin, "api/FormsSubmit/getData/" + form + "?rowId=" + Instance(1) + "&isProcess=true", out status)["process"];
                Assert.Equal("Request", (string)step["state"]);
                Assert.True((bool)step["showNext"]);

                // Tehran goes on to Approve; a row of another city ends at once.
                Submit(admin, form, new { controls = Values(new[] { "Ali", "Tehran" }, 1), process = new { id = wf, enable = true, instance = Instance(1), goNext = true, hamesh = "please" } });
                Assert.Equal("Approve", State(1));
                // The step is its role's: a user who joins the role is assigned it.
                Assert.Equal(0, (int)Site.Scalar("select count(*) from wrk_WorkflowAssignees where InstanceId = " + Instance(1)));
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "f-approver", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new[] { approvers }, active = true }, out status);
                Assert.Equal("f-approver", (string)Site.Scalar("select u.Username from wrk_WorkflowAssignees a join security_Users u on u.Id = a.UserId where a.InstanceId = " + Instance(1)));
                // The Approve step now belongs to the approver. The owner's reject is refused both
                // without and with a hamesh, while a withdraw with one succeeds.
                Assert.False((bool)Site.Post(admin, "api/FormsSubmit/RejectProcess", new { id = Instance(1), type = "reject" }, out status)["success"]);
                Assert.False((bool)Site.Post(admin, "api/FormsSubmit/RejectProcess", new { id = Instance(1), type = "reject", hamesh = "no" }, out status)["success"]);
                Assert.True((bool)Site.Post(admin, "api/FormsSubmit/RejectProcess", new { id = Instance(1), type = "withdraw", hamesh = "no" }, out status)["success"]);
                // A withdrawal leaves state type 6, and the reject further down leaves 5.
                Assert.Equal(6, (int)Site.Scalar("select StateType from wrk_WorkflowInstances where Id = " + Instance(1)));
                using (var approver = Site.SignIn("f-approver", "pass-1"))
                {
                    Assert.Equal("شما اجازه شروع دوباره گردش ایجاد شده را ندارید", (string)Site.Post(approver, "api/FormsSubmit/ResetProcess", new { id = Instance(1) }, out status)["desc"]);
                    Assert.Equal("رد دسترسی", (string)Site.Post(approver, "api/FormsSubmit/DeleteProcess", new { id = Instance(1) }, out status)["title"]);
                }
                // Resetting sends the instance back to the first task.
                Site.Post(admin, "api/FormsSubmit/ResetProcess", new { id = Instance(1) }, out status);
                Assert.Equal("Request", State(1));
                // The owner, assigned to the step, may both withdraw and reject: a reject is a reject.
                Assert.True((bool)Site.Post(admin, "api/FormsSubmit/RejectProcess", new { id = Instance(1), type = "reject", hamesh = "no" }, out status)["success"]);
                Assert.Equal(5, (int)Site.Scalar("select StateType from wrk_WorkflowInstances where Id = " + Instance(1)));
                // Karaj does not match F3, so the new row's instance goes straight to the end.
                // byhandlink carries the new row id.
                var added = Submit(admin, form, new { controls = Values(new[] { "Nima", "Karaj" }), process = new { id = wf, enable = true, goNext = true } });
                Assert.Equal("done", State((int)added["byhandlink"]));

                Assert.True((bool)Site.Post(admin, "api/Process/start", new { process = wf, rowId = 2 }, out status)["result"]);
                Assert.Equal("Request", State(2));
                // The batch names row 3 twice and is refused, and the check below shows it started
                // neither entry.
                Assert.Contains("ردیف 3", (string)Site.Post(admin, "api/Process/startBatch", new[] { new { process = wf, rowId = 3 }, new { process = wf, rowId = 3 } }, out status)["desc"]);
                Assert.Equal(0, (int)Site.Scalar("select count(*) from wrk_WorkflowInstances where WorkflowId = " + wf + " and FormRowId = 3"));
                // Starting the workflow itself gives row 3, which has no instance, one at Request.
                Site.Get(admin, "api/Workflows/start/" + wf, out status);
                Assert.Equal("Request", State(3));

                // Deleting the instance removes row 3's record from the instances table.
                Site.Post(admin, "api/FormsSubmit/DeleteProcess", new { id = Instance(3) }, out status);
                Assert.Equal(0, (int)Site.Scalar("select count(*) from wrk_WorkflowInstances where WorkflowId = " + wf + " and FormRowId = 3"));
                Assert.Equal(4, (int)Site.Scalar("select count(*) from wrk_cartable_" + wf));
            }
        }

        [Fact]
        public void RightsOnFormsAndTheLicenceRefuseWhatTheyDoNotAllow()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var form = PeopleForm(admin, "f-rights", "Ali Tehran");
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "f-clerk", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = true }, out var status);
                var clerk = (int)Site.Scalar("select Id from security_Users where Username = 'f-clerk'");
                // Role function 21 is the only right given. At first the clerk has no permission
                // on any form.
                var role = (int)Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = "f-clerks", ParentRole = 0, Users = new[] { clerk }, Functionals = new[] { 21 } }, out status);
                using (var user = Site.SignIn("f-clerk", "pass-1"))
                {
                    Assert.Equal("رد دسترسی", (string)Site.Post(user, "api/Forms/Save/0", new { name = "f-not-mine", controls = new object[0] }, out status)["title"]);
                    Assert.Equal("رد دسترسی", (string)Site.Get(user, "api/Forms/Get/" + form, out status)["title"]);
                    // With no form permissions, the clerk's full list of forms is empty.
                    Assert.Empty(Site.Get(user, "api/Forms/Get?all=true", out status)["forms"]);
                    Assert.Equal("رد دسترسی", (string)Site.Get(user, "api/Forms/GetDropDownData/" + form + "?name=field-2&query=", out status)["title"]);
                    var ds = (long)Site.Scalar("select Id from tbl_DataSources where TableName = @t", new SqlParameter("t", Table(form)));
                    Assert.Equal("رد دسترسی", (string)Site.Get(user, "api/Forms/GetDropDownData?datasourceId=" + ds + "&remoteColumnKey=Name&remoteColumnLabel=Name&query=", out status)["title"]);
                    // Grants the role permission rows of action 1 and action 16 on this form.
                    foreach (var flag in new[] { 1, 16 })
                        Site.Scalar("insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values (" + role + ", 8, " + form + ", " + flag + ")");
                    Assert.Equal("f-rights", (string)Site.Get(user, "api/Forms/Get/" + form, out status)["model"]["name"]);
                    Assert.Equal(new[] { "f-rights" }, Site.Get(user, "api/Forms/Get?all=true", out status)["forms"].Select(m => (string)m["name"]));
                    // With these two actions the clerk can read, list and submit, but the row
                    // delete and adding to a dashboard are still refused.
                    Submit(user, form, new { controls = Values(new[] { "Reza", "Shiraz" }) });
                    Assert.Equal("رد دسترسی", (string)Site.Post(user, "api/FormsSubmit/Delete/" + form, 1, out status)["title"]);
                    Assert.Equal("رد دسترسی", (string)Site.Post(user, "api/Forms/AddFormToDashboard/1", new[] { form }, out status)["title"]);
                }
                var publish = Site.Post(admin, "api/Forms/publish", new { id = form, name = "f-public", publish = true }, out status);
                // Publishing is refused because the licence lacks the public dashboard module.
                Assert.Equal("ماژول انتشار عمومی داشبورد باید به برنامه اضافه شود", (string)publish["desc"]);
            }
        }

        [Fact]
        public void FileFieldsTakeTheFilesTheyAccept()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // A file control whose accept list holds one extension or MIME pattern, passed as
                // serialized JSON.
                object Field(string name, string accept) => new { name, type = 11, uiConfigSerialized = "{\"accept\":[\"" + accept + "\"]}" };
                var id = SaveForm(admin, new { name = "f-files", controls = new[] { Field("field-1", ".doc"), Field("field-2", "video/*"), Field("field-3", ".txt"), Field("field-4", ".xlsx") } });
                // Posts the form id, control name and file as multipart, and parses the raw
                // answer. A success is an array of file entries, and a refusal is an object with
                // desc.
                JToken Upload(string field, string file, byte[] data) => JToken.Parse(admin.PostAsync("api/Upload/PostFile", new MultipartFormDataContent
                {
                    { new StringContent(id.ToString()), "id" }, { new StringContent(field), "name" }, { new ByteArrayContent(data), "file", file }
                }).Result.Content.ReadAsStringAsync().Result);
                var doc = new byte[] { 0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1, 0, 0, 0, 0 };
                Assert.Equal("a.doc", (string)Upload("field-1", "a.doc", doc)[0]["realName"]);
                // field-4 accepts only .xlsx, so the same .doc content is refused there.
                Assert.Equal("فایل با پسوند غیر مجاز", (string)Upload("field-4", "a.doc", doc)["desc"]);
                Assert.Equal("a.mp4", (string)Upload("field-2", "a.mp4", new byte[] { 0, 0, 0, 0x18 }.Concat(Encoding.ASCII.GetBytes("ftypisom\0\0\x02\0isomiso2")).ToArray())[0]["realName"]);
                // name in the answer is the stored path that Upload/Get takes back.
                var text = (string)Upload("field-3", "a.txt", Encoding.UTF8.GetBytes("plain text\n"))[0]["name"];

                // The uploaded file is read back by those who may upload.
                Assert.Equal("plain text\n", admin.GetStringAsync("api/Upload/Get?path=" + text + "&name=a.txt").Result);
                // The new user has no roles and so may not upload, nor read the file back.
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "f-reader", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = true }, out var status);
                using (var user = Site.SignIn("f-reader", "pass-1"))
                    Assert.Equal("رد دسترسی", (string)Site.Get(user, "api/Upload/Get?path=" + text + "&name=a.txt", out status)["title"]);
            }
        }

        [Fact]
        public void FormSendsItsTextMessagesWhenARowIsAdded()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // On event 1 the trigger texts the listed number and the number in the row's
                // Mobile field. @field-1 in the text is replaced by the row's Name.
                var id = SaveForm(admin, new
                {
                    name = "f-sms",
                    controls = new object[] { new { name = "field-1", label = "Name", type = 1 }, new { name = "field-2", label = "Mobile", type = 1 } },
                    smsTriggers = new[] { new { events = new[] { 1 }, numbers = new[] { "09120000013" }, mobileControl = "field-2", text = "new row @field-1" } }
                });
                Submit(admin, id, new { controls = Values(new[] { "Ali", "09350000013" }) });
                using (var client = new HttpClient())
                {
                    // The test reads the messages recorded by a local message service. Only the
                    // ones with this row's text are kept, since other tests send messages too.
                    var sent = JArray.Parse(client.GetStringAsync("http://127.0.0.1:8095/messages").Result).Where(m => (string)m["text"] == "new row Ali");
                    // Recipients are sorted before comparing, since the order in which the two
                    // messages are sent is not checked.
                    Assert.Equal(new[] { "09120000013", "09350000013" }, sent.Select(m => (string)m["to"]).OrderBy(m => m));
                }
            }
        }
    }
}
