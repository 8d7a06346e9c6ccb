/*
 * Each test signs in as admin through Site and drives the program's KPI, alert and
 * event-notification endpoints, then checks the replies and, through Site.Scalar, the rows left in
 * the database. Every chart sits on one SQL Server source of four sales rows, made lazily: Tehran
 * 100 and 20, Shiraz 5, Tabriz 40. Chart inserts a chart row over that source straight into the
 * tables and grants the Admin role on it. This gives KPI value reads and alert rules known numbers
 * to work on. Helpers of DataSourcesTests, SecurityTests and MenusTests add sources, users and
 * roles and read the SMS sent. Each test names its own objects, since all tests share one
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// KPI projects, areas, dimensions, indicators and their values (read from a chart), chart
    /// alerts with their SMS and mail, and event notifications, through the running program.
    /// </summary>
    public class KpiAlertTests
    {
        /// <summary>
        /// Lazy builds the source once per test run, on the first Chart call. Every later chart
        /// reuses the same id, so all tests in this class read the same four rows.
        /// </summary>
        static readonly Lazy<int> sales = new Lazy<int>(() =>
        {
            // A SQL Server source of four sales rows, as the data source page adds one.
            DataSourcesTests.SqlServer("KpiAlertSales", "create table sales (city nvarchar(50), amount int); insert into sales values (N'Tehran', 100), (N'Tehran', 20), (N'Shiraz', 5), (N'Tabriz', 40)");
            // This sign-in is used only to add the source. The source's id is what the lazy value
            // keeps.
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var model = new { Name = "KpiAlertSales", Host = "127.0.0.1", Port = 14333, Database = "KpiAlertSales", Username = "sa", Password = "sa", AutoRefresh = "0", Query = "select city, amount from sales", RolesActions = new[] { "15-1" } };
                // The returned id goes into each chart's formulas as [id<source>]. That is how a
                // chart's hierarchy and series name the source's columns.
                return DataSourcesTests.AddSource(admin, "KpiAlertSales", 2, model);
            }
        });

        /// <summary>
        /// A chart of the sales by city (Amount the sum, Count the rows) owned by admin, whom the
        /// role Admin lets edit it, as the chart designer stores one.
        /// </summary>
        static int Chart(string name, object alerts = null)
        {
            // Alerts, when given, are stored at chartProp.alerts in the chart's Detail JSON. With
            // none given that property is null, so the chart has no saved alerts.
            var detail = new { chartProp = new { alerts } };
            var ds = sales.Value;
            // Selecting from security_Users makes admin the chart's owner in the same statement.
            // The hierarchy groups by city; Amount sums amount and Count counts rows per city. The
            // chart's rows are therefore Tehran 120 and 2, Shiraz 5 and 1, Tabriz 40 and 1.
            Site.Scalar("insert into tbl_Charts (Name, Type, IsCustom, Detail, Hierarchies, SeriesLevel, DatasourceId, UserId, Version, Trash, ExportApi) " +
                "select @n, 2, 0, @d, @h, @s, @ds, Id, 1, 0, 0 from security_Users where Username = N'admin'",
                new SqlParameter("n", name), new SqlParameter("d", JToken.FromObject(detail).ToString()), new SqlParameter("ds", ds),
                new SqlParameter("h", "[{\"Name\":\"City\",\"formula\":\"[id" + ds + "].[city]\"}]"),
                new SqlParameter("s", "[{\"Name\":\"Amount\",\"formula\":\"[id" + ds + "].[amount]\",\"aggregation\":\"SUM\"},{\"Name\":\"Count\",\"formula\":\"count([id" + ds + "].[amount])\"}]"));
            // The insert returns no id, so the newest chart with this name is taken. Names repeat
            // across runs, and max(Id) picks the row just added.
            var id = Convert.ToInt32(Site.Scalar("select max(Id) from tbl_Charts where Name = @n", new SqlParameter("n", name)));
            // The grant is stored for the Admin role rather than for admin, so every member of
            // that role has it. The action value 15 is written as it stands, as one row.
            Site.Scalar("insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) select Id, 1, @c, 15 from security_Roles where RoleName = N'Admin'", new SqlParameter("c", id));
            return id;
        }

        [Fact]
        public void KpiProjectsAndAreasAreAddedRenamedListedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // An id of 0 makes a new project and the reply carries its id. Posting the same
                // call with an existing id, as done for the second project, renames that project
                // instead.
                var first = (int)Site.Post(admin, "api/KpiManagement/AddProject", new { id = 0, name = "Sales KPIs" }, out var status)["id"];
                var second = (int)Site.Post(admin, "api/KpiManagement/AddProject", new { id = 0, name = "Staff KPIs" }, out status)["id"];
                Site.Post(admin, "api/KpiManagement/AddProject", new { id = second, name = "People KPIs" }, out status);
                // Projects are checked by name only, because other tests add projects to the same
                // table.
                var names = Site.Get(admin, "api/KpiManagement/projects", out status)["result"].Select(p => (string)p["name"]).ToList();
                Assert.Contains("Sales KPIs", names);
                Assert.Contains("People KPIs", names);
                // The project is deleted by the id in the path. Its absence is then read from
                // kpi_Projects directly rather than from the API's list.
                Site.Post(admin, "api/KpiManagement/deleteProject/" + second, new { }, out status);
                Assert.Equal(0, MenusTests.Scalar("select count(*) from kpi_Projects where Id = @i", new SqlParameter("i", second)));

                // Areas follow the same rule that id 0 means new. The description lands in the
                // Desc column, which is bracketed in the query because Desc is a SQL keyword.
                var area = (int)Site.Post(admin, "api/KpiManagement/addArea", new { id = 0, name = "North", desc = "northern cities" }, out status)["id"];
                Assert.Equal("northern cities", (string)Site.Scalar("select [Desc] from kpi_Areas where Id = @i", new SqlParameter("i", area)));
                Site.Post(admin, "api/KpiManagement/deleteArea/" + area, new { }, out status);
                Assert.Equal(0, MenusTests.Scalar("select count(*) from kpi_Areas where Id = @i", new SqlParameter("i", area)));
                // Here the project id travels in the request body instead of the path, and the
                // test expects a No Content status for that form.
                Site.Post(admin, "api/KpiManagement/deleteproject", new { id = first }, out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
            }
        }

        [Fact]
        public void KpiDimensionsAddRenameAndDropTheirColumn()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Dimensions also use the rule that id 0 means new. A dimension's name becomes a
                // column of kpi_Values, as the insert below relies on.
                var region = (int)Site.Post(admin, "api/KpiDimentions/save", new { id = 0, name = "dimRegion", desc = "region" }, out var status)["id"];
                var branch = (int)Site.Post(admin, "api/KpiDimentions/save", new { id = 0, name = "dimBranch" }, out status)["id"];
                // Renaming branch to dimShop also renames its column. Without this, the direct
                // insert into dimShop below would fail.
                Site.Post(admin, "api/KpiDimentions/save", new { id = branch, name = "dimShop" }, out status);
                var names = Site.Get(admin, "api/KpiDimentions/get", out status).Select(d => (string)d["name"]).ToList();
                Assert.Contains("dimRegion", names);
                Assert.Contains("dimShop", names);
                // A row for KPI 0 is written straight into kpi_Values, so the column holds data at
                // the moment its dimension is deleted.
                Site.Scalar("insert into kpi_Values (KpiId, Value, dimShop) values (0, 1, N'x')");

                // The dimension is deleted even though a value row uses its column, and the call
                // answers No Content.
                Site.Post(admin, "api/KpiDimentions/delete/" + branch, new { }, out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                Assert.DoesNotContain("dimShop", Site.Get(admin, "api/KpiDimentions/get", out status).Select(d => (string)d["name"]));
                // Selecting the dropped column fails in the database, and the error names the
                // column. This shows the column is gone rather than emptied.
                var gone = Assert.ThrowsAny<Exception>(() => Site.Scalar("select dimShop from kpi_Values"));
                Assert.Contains("dimShop", gone.Message);
                // The stray row for KPI 0 is removed, so later reads of kpi_Values don't meet it.
                Site.Scalar("delete from kpi_Values where KpiId = 0");
                Site.Post(admin, "api/KpiDimentions/delete/" + region, new { }, out status);
            }
        }

        [Fact]
        public void KpisAreAddedAsATreeListedAndDeletedWithTheirChildren()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var project = (int)Site.Post(admin, "api/KpiManagement/AddProject", new { id = 0, name = "Tree KPIs" }, out var status)["id"];
                // A KPI with neither a project nor a parent is refused. Its reply carries an error
                // text in desc instead of an id.
                var noPlace = Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Lost" } }, out status);
                Assert.Equal("شاخص محدوده یا پدر مشخصی ندارد", (string)noPlace["desc"]);

                // The root names its project and a start value, which is read back later from
                // api/Kpis/kpi. Its children below name both the project and root as parent.
                var root = (int)Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Treeroot", project, start = "1400/01/01" }, detail = new { chartId = 0 } }, out status)["id"];
                var leaf = (int)Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Treeleaf", project, parent = root } }, out status)["id"];
                var dim = (int)Site.Post(admin, "api/KpiDimentions/save", new { id = 0, name = "treeDim" }, out status)["id"];
                // The second leaf is linked to a dimension. Deleting that dimension at the end
                // therefore succeeds only once the KPIs are gone.
                Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Treeleaf two", project, parent = root, dims = new[] { new { id = dim } } } }, out status);
                // Saving again with leaf's id renames it rather than adding a KPI. The tree below
                // expects the new name and exactly two children.
                Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = leaf, name = "Treeleaf one", project, parent = root } }, out status);

                // kpiTree returns the project and a list of top KPIs, each holding its children
                // under kpis. Here root is the only top KPI, with Treeleaf one and Treeleaf two
                // under it in that order.
                var tree = Site.Get(admin, "api/Kpis/kpiTree/" + project, out status);
                Assert.Equal("Tree KPIs", (string)tree["project"]["name"]);
                var top = Assert.Single(tree["list"]);
                Assert.Equal(new[] { "Treeleaf one", "Treeleaf two" }, top["kpis"].Select(k => (string)k["name"]));
                Assert.Equal("1400/01/01", (string)Site.Get(admin, "api/Kpis/kpi/" + root, out status)["data"]["start"]);
                // The query matches names containing Treeleaf. At this point only the two leaves
                // exist with that text, so the count is 2.
                Assert.Equal(2, Site.Get(admin, "api/Kpis/kpis?query=Treeleaf", out status)["data"].Count());
                Assert.Equal("Treeleaf one", (string)Site.Get(admin, "api/Kpis/getname/" + leaf, out status)["data"]["name"]);
                // The Areas endpoint builds the same tree for the project, so it also has a single
                // top entry.
                Assert.Single(Site.Get(admin, "api/KpiManagement/Areas/" + project, out status)["result"]);
                // A KPI moved under a later one is listed before its parent: both trees are built all the same.
                var branch = (int)Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Treebranch", project, parent = root } }, out status)["id"];
                // The branch was made after leaf and so has the higher id. Moving leaf under it
                // puts a child before its parent in id order.
                Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = leaf, name = "Treeleaf one", project, parent = branch } }, out status);
                // Both endpoints are checked in turn. In each, Treebranch sits under root and
                // holds the moved leaf as its only child.
                foreach (var list in new[] { Site.Get(admin, "api/Kpis/kpiTree/" + project, out status)["list"], Site.Get(admin, "api/KpiManagement/Areas/" + project, out status)["result"] })
                    Assert.Equal("Treeleaf one", (string)list.Single()["kpis"].Single(k => (string)k["name"] == "Treebranch")["kpis"].Single()["name"]);

                // A KPI put under one of another project heads its own project's trees.
                var other = (int)Site.Post(admin, "api/KpiManagement/AddProject", new { id = 0, name = "Other KPIs" }, out status)["id"];
                // The stray KPI's parent, root, belongs to the Tree project, while the stray
                // itself belongs to Other. In Other's trees it therefore shows as the single top
                // entry.
                Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Treestray", project = other, parent = root } }, out status);
                foreach (var list in new[] { Site.Get(admin, "api/Kpis/kpiTree/" + other, out status)["list"], Site.Get(admin, "api/KpiManagement/Areas/" + other, out status)["result"] })
                    Assert.Equal("Treestray", (string)list.Single()["name"]);

                // Deleting root takes every KPI below it along. The count over the whole Tree
                // project is zero because all of its KPIs descend from root.
                Site.Post(admin, "api/Kpis/deleteKpi/" + root, new { }, out status);
                Assert.Equal(0, MenusTests.Scalar("select count(*) from kpi_Kpis where Project = @p", new SqlParameter("p", project)));
                // The KPIs' links to their dimension went with them: the dimension is no longer in use.
                Site.Post(admin, "api/KpiDimentions/delete/" + dim, new { }, out status);
                // No Content here shows the dimension had no remaining links to block its
                // deletion.
                Assert.Equal(HttpStatusCode.NoContent, status);
            }
        }

        [Fact]
        public void KpiValuesAreReadFromAChartListedSummedUpAndRemoved()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The chart sums amounts per city: Tehran 100 + 20 = 120, Shiraz 5, Tabriz 40.
                var chart = Chart("Sales for KPI");
                var city = (int)Site.Post(admin, "api/KpiDimentions/save", new { id = 0, name = "kpiCity" }, out var status)["id"];
                var project = (int)Site.Post(admin, "api/KpiManagement/AddProject", new { id = 0, name = "Value KPIs" }, out status)["id"];
                // The column map ties the chart's City column to the kpiCity dimension and takes
                // the KPI's value from the Amount series.
                var detail = new { chartId = chart, columnMap = new { dims = new[] { new { name = "City", dim = city } }, valueColumn = "Amount" } };
                var kpi = (int)Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Sales", project, aggregation = "sum", period = "monthly", dims = new[] { new { id = city } } }, detail }, out status)["id"];
                Assert.Equal(chart, (int)Site.Get(admin, "api/Kpis/kpiDetail/" + kpi, out status)["chartId"]);

                // Reading the chart writes one value row per city, dated within the current month.
                Site.Post(admin, "api/KpiManagement/processChartData/" + kpi, new { }, out status);
                Site.Post(admin, "api/KpiManagement/processChartData/" + kpi, new { }, out status); // a second read replaces the month's values
                Assert.Equal(HttpStatusCode.OK, status);
                // sampleData returns a header and then rows of strings. The columns are row id,
                // value, date, then one column per dimension of the KPI.
                var sample = Site.Get(admin, "api/Kpis/sampleData/" + kpi, out status);
                Assert.Equal(new[] { "#", "مقدار", "تاریخ", "kpiCity" }, sample["header"].Select(h => (string)h));
                var rows = sample["values"].Select(r => r.Select(c => (string)c).ToArray()).ToList();
                // Column 3 is the city and column 1 the value. Sorted, the three pairs match the
                // chart exactly, so the second read did not add to the first.
                Assert.Equal(new[] { "Shiraz:5", "Tabriz:40", "Tehran:120" }, rows.Select(r => r[3] + ":" + r[1]).OrderBy(s => s));
                // The date column of a monthly KPI ends in /01.
                Assert.EndsWith("/01", rows[0][2]);
                // The KPI's value aggregates its rows by sum: 120 + 40 + 5 = 165.
                Assert.Equal(165, (double)Site.Get(admin, "api/Kpis/kpi/" + kpi, out status)["data"]["value"]);

                // A linked KPI takes the rows of the KPI it links to and applies its own
                // aggregation. Max over 120, 40 and 5 gives 120.
                var linked = (int)Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Sales again", project, dataMode = "link", link = kpi, aggregation = "max" }, detail = new { chartId = 0 } }, out status)["id"];
                Assert.Equal(120, (double)Site.Get(admin, "api/Kpis/kpi/" + linked, out status)["data"]["value"]);
                // The link also gives the new KPI the linked KPI's dimensions, here only kpiCity.
                Assert.Equal(city, (int)Site.Get(admin, "api/KpiDimentions/getKpiDimentions/" + linked, out status).Single()["id"]);
                // A link to an id with no KPI behind it is refused with an error text in desc.
                var selfLink = Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = 0, name = "Loop", project, dataMode = "link", link = 999999 } }, out status);
                Assert.Equal("شاخص مقصد پیوند پیدا نشد", (string)selfLink["desc"]);

                // Both KPIs still use the dimension, so its deletion is refused, and the message
                // names both of them.
                var inUse = Site.Post(admin, "api/KpiDimentions/delete/" + city, new { }, out status);
                Assert.Contains("Sales - Sales again", (string)inUse["desc"]);

                // Column 0 of a sample row is that row's id, which removeKpiValue uses to delete a
                // single value. Two of the three rows remain.
                Site.Post(admin, "api/Kpis/removeKpiValue", new { id = kpi, rowId = int.Parse(rows[0][0]) }, out status);
                Assert.Equal(2, Site.Get(admin, "api/Kpis/sampleData/" + kpi, out status)["values"].Count());
                // After all values are removed, the KPI has no rows and its value comes back as
                // JSON null rather than 0.
                Site.Post(admin, "api/Kpis/removeKpiAllValue", new { id = kpi }, out status);
                Assert.Empty(Site.Get(admin, "api/Kpis/sampleData/" + kpi, out status)["values"]);
                Assert.Equal(JTokenType.Null, Site.Get(admin, "api/Kpis/kpi/" + kpi, out status)["data"]["value"].Type);

                // A schedule gets a job that reads the chart again through scheduleData.
                var scheduled = new { detail.chartId, detail.columnMap, schedule = new { every = 60 } };
                // Saving the KPI again with a schedule in its detail creates the job, and the
                // detail read back holds the job's guid.
                Site.Post(admin, "api/Kpis/AddKpi", new { model = new { id = kpi, name = "Sales", project, aggregation = "sum", period = "monthly", dims = new[] { new { id = city } } }, detail = scheduled }, out status);
                Assert.NotNull((string)Site.Get(admin, "api/Kpis/kpiDetail/" + kpi, out status)["schedule"]["jobGuid"]);
                // scheduleData runs the chart read for the named user and reports success. Since
                // every value was removed above, the three cities come back as three rows.
                Assert.True((bool)Site.Get(admin, "api/Kpis/scheduleData?id=" + kpi + "&username=admin", out status)["data"]);
                Assert.Equal(3, Site.Get(admin, "api/Kpis/sampleData/" + kpi, out status)["values"].Count());
            }
        }

        [Fact]
        public void KpiPagesNeedTheirFunctions()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The new user holds no role, and so none of the KPI functions.
                SecurityTests.AddUser(admin, "kpiviewer", "Pass1234");
                using (var viewer = Site.SignIn("kpiviewer", "Pass1234"))
                {
                    Site.Get(viewer, "api/Kpis/kpis", out var status);
                    // Each refused KPI call answers with status 500. The count on kpi_Projects
                    // then shows the refused AddProject wrote nothing.
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    Site.Post(viewer, "api/KpiManagement/AddProject", new { id = 0, name = "Not mine" }, out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    Assert.Equal(0, MenusTests.Scalar("select count(*) from kpi_Projects where Name = N'Not mine'"));
                    Site.Post(viewer, "api/KpiManagement/processChartData/0", new { }, out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    Site.Get(viewer, "api/Kpis/scheduleData?id=0&username=admin", out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                }
                // The new role gives the user function 44. After signing in again, the same list
                // call answers 200.
                MenusTests.AddRole(admin, "KPI editors", new[] { (int)Site.Scalar("select Id from security_Users where Username = N'kpiviewer'") }, new[] { 44 });
                using (var viewer = Site.SignIn("kpiviewer", "Pass1234"))
                {
                    Site.Get(viewer, "api/Kpis/kpis", out var status);
                    Assert.Equal(HttpStatusCode.OK, status);
                }
            }
        }

        /// <summary>
        /// Builds an alert definition with id 1, sent to the given role's members and watching the
        /// Amount series. Its single rule compares Amount with the given text value using operand
        /// 3. The title, Big cities, opens each message.
        /// </summary>
        static object SalesAlert(string type, int role, string above) => new
        {
            Id = 1, title = "Big cities", type, contactType = "role", roles = new[] { role }, selectedSeries = new[] { "Amount" },
            rules = new[] { new { ifRow = new[] { new { firstField = "Amount", operand = 3, secondFieldIsText = true, secondFieldInput = above } } } }
        };

        [Fact]
        public void AlertsArePreviewedAndSentBySmsToTheirRoles()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var chart = Chart("Sales for SMS alert");
                // The mobile number stored for this user is where the role's SMS goes.
                var user = SecurityTests.AddUser(admin, "alertsms", "Pass1234", mobile: "09120000111");
                var role = MenusTests.AddRole(admin, "Alert readers", new[] { user }, new int[0]);

                // A preview evaluates the rules and builds the messages without sending them. With
                // 30 as the value, Tabriz 40 and Tehran 120 are listed and Shiraz 5 is not.
                var preview = Site.Post(admin, "api/Alert/preview", new { isPreview = true, id = chart, alert = SalesAlert("sms", role, "30") }, out var status);
                Assert.True((bool)preview["result"], preview.ToString());
                var message = preview["messages"].Single();
                // Each matching row becomes one line of city, series and value under the title.
                // Carriage returns are stripped so the check holds with either line ending.
                Assert.StartsWith("Big cities\nTabriz :: Amount:40\nTehran :: Amount:120\n", ((string)message["text"]).Replace("\r", ""));
                Assert.Equal(new[] { "09120000111" }, message["recipients"].Select(r => (string)r));
                Assert.False((bool)message["sent"]);
                // SmsTo lists the texts sent to a number. An empty list confirms the preview sent
                // nothing.
                Assert.Empty(SecurityTests.SmsTo("09120000111"));

                // The same alert with isPreview false sends the SMS. It also stores one
                // notification row for the user, tied to the chart and the alert's title.
                var sent = Site.Post(admin, "api/Alert/preview", new { isPreview = false, id = chart, alert = SalesAlert("sms", role, "30") }, out status);
                Assert.True((bool)sent["messages"][0]["sent"]);
                Assert.Contains("Tehran :: Amount:120", SecurityTests.SmsTo("09120000111").Single());
                Assert.Equal(1, MenusTests.Scalar("select count(*) from tbl_Notifications where UserId = @u and ChartId = @c and AlertTitle = N'Big cities'", new SqlParameter("u", user), new SqlParameter("c", chart)));

                // With 1000 no row passes the rule, so nothing is sent. The reply has result false
                // and an error message, and the user still holds only the earlier SMS.
                var none = Site.Post(admin, "api/Alert/preview", new { isPreview = false, id = chart, alert = SalesAlert("sms", role, "1000") }, out status);
                Assert.False((bool)none["result"]);
                Assert.StartsWith("هیچ شرط درستی در نمودار پیدا نشد", (string)none["errorMessage"]);
                Assert.Single(SecurityTests.SmsTo("09120000111"));
            }
        }

        [Fact]
        public void AlertsAreMailedWithTheirRowsThroughTheSavedMailServer()
        {
            // FakeSmtp receives mail on a local port, and its Mails list is read once the alert
            // has been sent.
            using (var smtp = new FakeSmtp())
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var chart = Chart("Sales for mail alert");
                var user = SecurityTests.AddUser(admin, "alertmail", "Pass1234", email: "reader@example.org");
                var role = MenusTests.AddRole(admin, "Alert mail readers", new[] { user }, new int[0]);
                // The program's saved mail setting is pointed at the fake server's port, since the
                // alert mails through that setting.
                Assert.True((bool)Site.Post(admin, "api/Settings/Mail", new { host = "127.0.0.1", port = smtp.Port, password = "none", timeout = 5000 }, out var status)["success"]);

                var alert = JObject.FromObject(SalesAlert("email", role, "10"));
                // sendDataAsFile is not part of SalesAlert's shape, so the JObject is edited to
                // add it. It makes the matching rows travel as a spreadsheet attachment.
                alert["sendDataAsFile"] = true;
                var sent = Site.Post(admin, "api/Alert/preview", new { isPreview = false, id = chart, alert }, out status);
                Assert.True((bool)sent["messages"][0]["sent"], sent.ToString());
                // Exactly one mail is expected. It goes to the user's address and holds a
                // spreadsheet part named after the chart followed by a dash.
                var mail = smtp.Mails.Single();
                Assert.Contains("reader@example.org", mail);
                Assert.Contains("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", mail);
                Assert.Contains("Sales for mail alert-", mail);
            }
        }

        [Fact]
        public void AlertRulesSeriesContactsRightsAndLicenceAreChecked()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The chart is stored with the same alert, id 1, in its detail. The Check call
                // below looks up that saved alert.
                var chart = Chart("Sales for alert rules", new[] { SalesAlert("sms", 1, "30") });
                var alert = JObject.FromObject(SalesAlert("sms", 1, "30"));
                // With no series selected, the preview is refused, and the reply's errorMessage
                // holds the text.
                alert["selectedSeries"] = null;
                var noSeries = Site.Post(admin, "api/Alert/preview", new { isPreview = true, id = chart, alert }, out var status);
                Assert.Equal("حداقل یک شاخص را انتخاب کنید", (string)noSeries["errorMessage"]);

                // Series compared with each other, text compared, and contacts from the data (a licensed module).
                alert = JObject.FromObject(SalesAlert("sms", 1, "30"));
                // One ifRow with two conditions: Amount against the Count series with operand 4,
                // and Amount against the text 5 with operand 2. Tabriz (40, count 1) and Tehran
                // (120, count 2) pass; Shiraz (5, count 1) does not.
                alert["rules"] = JArray.FromObject(new[] { new { ifRow = new object[] {
                    new { firstField = "Amount", operand = 4, secondFieldIsText = false, secondFieldSelect = "Count" },
                    new { firstField = "Amount", operand = 2, secondFieldIsText = true, secondFieldInput = "5" } } } });
                var compared = Site.Post(admin, "api/Alert/preview", new { isPreview = true, id = chart, alert }, out status);
                Assert.Equal(new[] { "Tabriz :: Amount:40", "Tehran :: Amount:120" }, ((string)compared["messages"][0]["text"]).Split('\n').Where(l => l.Contains("::")));
                // Taking recipients from a chart column needs a module the program lacks, so the
                // preview answers with that error instead of messages.
                alert["contactType"] = "mobilelist";
                alert["chartMobileColumn"] = new JArray("City");
                var licensed = Site.Post(admin, "api/Alert/preview", new { isPreview = true, id = chart, alert }, out status);
                Assert.Equal("ماژول ارسال هشدار براساس داده‌های نمودار باید به برنامه اضافه شود", (string)licensed["errorMessage"]);

                // Contains on a series of text searches its text.
                var towns = Chart("Towns for alert rules");
                // The towns chart's only series is the max of city. Its value per row is therefore
                // the city name itself, a text.
                Site.Scalar("update tbl_Charts set SeriesLevel = @s where Id = @c", new SqlParameter("c", towns), new SqlParameter("s", "[{\"Name\":\"Town\",\"formula\":\"max([id" + sales.Value + "].[city])\"}]"));
                alert = JObject.FromObject(SalesAlert("sms", 1, "30"));
                alert["selectedSeries"] = new JArray("Town");
                // The text hra occurs in Tehran only, not in Shiraz or Tabriz, so a single
                // matching line is expected.
                alert["rules"] = JArray.FromObject(new[] { new { ifRow = new[] { new { firstField = "Town", operand = 7, secondFieldIsText = true, secondFieldInput = "hra" } } } });
                var contains = Site.Post(admin, "api/Alert/preview", new { isPreview = true, id = towns, alert }, out status);
                Assert.True((bool)contains["result"], contains.ToString());
                Assert.Equal(new[] { "Tehran :: Town:Tehran" }, ((string)contains["messages"][0]["text"]).Split('\n').Where(l => l.Contains("::")));

                // Checking the stored alert fails with status 500, and desc says the program does
                // not include this feature.
                var check = Site.Get(admin, "api/Alert/Check?chartId=" + chart + "&alertId=1", out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.Contains("شامل این امکان نمی‌باشد", (string)check["desc"]);

                // A user with no role and no grant on the chart gets status 500 from the preview.
                SecurityTests.AddUser(admin, "alertstranger", "Pass1234");
                using (var stranger = Site.SignIn("alertstranger", "Pass1234"))
                {
                    Site.Post(stranger, "api/Alert/preview", new { isPreview = true, id = chart, alert = SalesAlert("sms", 1, "30") }, out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                }
            }
        }

        [Fact]
        public void EventNotificationsAreDefinedListedSentAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Only the first user has a mobile number, so only that user can receive an SMS
                // below.
                var first = SecurityTests.AddUser(admin, "notified1", "Pass1234", mobile: "09120000222");
                var second = SecurityTests.AddUser(admin, "notified2", "Pass1234");
                var role = MenusTests.AddRole(admin, "Notified role", new[] { second }, new int[0]);
                // Object type 2 with object id 0 names no chart, so saving is refused with an
                // error text in desc.
                var noChart = Site.Post(admin, "api/EventNotification/save/0", new { objectType = 2, objectId = 0, data = new { items = new[] { new { types = new[] { 0 } } } } }, out var status);
                Assert.Equal("نمودار را انتخاب کنید", (string)noChart["desc"]);

                // One rule item: two delivery types, event 1, the first user named directly, and a
                // role whose member is the second user.
                var rule = new { objectType = 3, objectId = 0, data = new { items = new[] { new { color = "red", types = new[] { 0, 1 }, events = new[] { 1 }, users = new[] { first }, roles = new[] { role } } } } };
                // Saving with 0 in the path creates the rule and returns its id under data.
                var id = (int)Site.Post(admin, "api/EventNotification/save/0", rule, out status)["data"]["id"];
                Assert.Contains(id, Site.Get(admin, "api/EventNotification/Get", out status)["data"].Select(n => (int)n["id"]));
                var item = Site.Get(admin, "api/EventNotification/Get/" + id, out status)["data"]["items"][0];
                // Users and roles come back as their ids and are compared here as strings.
                Assert.Equal(new[] { "red", first.ToString(), role.ToString() }, new[] { (string)item["color"], (string)item["users"][0], (string)item["roles"][0] });

                // sendSingle reaches the listed users and the role's members. The second user is
                // both listed and in the role, yet only two rows are expected, one per user.
                Site.Post(admin, "api/EventNotification/sendSingle", new { title = "Hello", content = "Read me", data = new { items = new[] { new { types = new[] { 0, 1 }, users = new[] { first, second }, roles = new[] { role } } } } }, out status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(2, MenusTests.Scalar("select count(*) from tbl_Notifications where AlertTitle = N'Hello' and Content = N'Read me' and UserId in (@a, @b)", new SqlParameter("a", first), new SqlParameter("b", second)));
                // The SMS text is the title and the content on two lines, sent to the first user's
                // mobile only.
                Assert.Equal(new[] { "Hello\nRead me" }, SecurityTests.SmsTo("09120000222"));

                // The rule fires when a user is edited (event 1 of users): its users and its role's members are told.
                Site.Post(admin, "api/EventNotification/save/" + id, new { data = new { items = new[] { new { types = new[] { 0 }, events = new[] { 1 }, users = new[] { first }, roles = new[] { role } } } } }, out status);
                // The second user's info is read, changed and posted back, so the edit fires the
                // rule's user event.
                var info = Site.Get(admin, "api/Users/GetInfo/" + second, out status)["user"];
                info["Email"] = "notified2@example.org";
                Site.Post(admin, "api/Users/Edit", info, out status);
                // Both the directly named user and the role's member receive a notification whose
                // content names the edited user.
                Assert.Equal(2, MenusTests.Scalar("select count(*) from tbl_Notifications where Content like N'%notified2%' and UserId in (@a, @b)", new SqlParameter("a", first), new SqlParameter("b", second)));

                // Deleting the rule removes its row from tbl_NotificationEvents.
                Site.Post(admin, "api/EventNotification/delete/" + id, new { }, out status);
                Assert.Equal(0, MenusTests.Scalar("select count(*) from tbl_NotificationEvents where Id = @i", new SqlParameter("i", id)));
            }
        }
    }
}
