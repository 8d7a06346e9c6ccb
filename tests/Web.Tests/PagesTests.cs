/*
 * Drives the program's rendered pages over HTTP and checks them either by searching the returned
 * HTML or by reading the JSON object each page assigns to window.page. Each test signs in through
 * Site and gets back an HttpClient that carries that session. Rows the user interface cannot
 * create, such as published links, themes or forced password changes, are written straight into
 * the database with Site.Scalar before the pages are requested, so the order of setup inside each
 * test matters.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The signed-in pages (main, print, management, OKR, help, form, app), the full-screen
    /// switch, the error page and the published form and dashboard links.
    /// </summary>
    public class PagesTests
    {
        /// <summary>
        /// Takes the text from just after the first "window.page = " up to the next semicolon
        /// followed by a newline, and parses it as JSON. If the marker is missing, IndexOf gives -1
        /// and parsing starts at offset 13 (-1 + 14) instead of failing cleanly. A ";\n" inside the
        /// object would also cut it short.
        /// </summary>
        static JObject PageData(string html)
        {
            var start = html.IndexOf("window.page = ") + "window.page = ".Length;
            return JObject.Parse(html.Substring(start, html.IndexOf(";\n", start) - start));
        }

        [Fact]
        public void SignedInUserOpensEachPage()
        {
            // A client that has not signed in is redirected away from the root, so the main page
            // needs a session.
            Assert.Equal(HttpStatusCode.Found, Site.Client().GetAsync("").Result.StatusCode);
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var main = admin.GetStringAsync("").Result;
                Assert.Equal("main", (string)PageData(main)["page"]);
                Assert.True((bool)PageData(main)["arrangePer"]);
                // The licence travels as a JSON string inside the page object, so it is parsed a
                // second time before SecurityCert is read.
                Assert.False((bool)JObject.Parse((string)PageData(main)["license"])["SecurityCert"]);
                Assert.Equal("print", (string)PageData(admin.GetStringAsync("Solmerio/Print").Result)["page"]);
                Assert.Equal("management", (string)PageData(admin.GetStringAsync("Solmerio/Management").Result)["page"]);
                // Solmerio/Main renders the "app" page, not "main"; the root is what renders
                // "main".
                Assert.Equal("app", (string)PageData(admin.GetStringAsync("Solmerio/Main").Result)["page"]);
                Assert.Contains("id=\"okr\"", admin.GetStringAsync("Solmerio/OKR").Result);
                Assert.Contains("/Solmerio/Management", admin.GetStringAsync("Solmerio/Help").Result);
                Assert.Contains("data-form-id=\"12\"", admin.GetStringAsync("Solmerio/FormRender/12").Result);
            }
        }

        [Fact]
        public void UsersWhoMayNotUseThePagesYetAreSentAway()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Both users are created before their rows are changed, so that their sign-in
                // still succeeds.
                MenusTests.AddUser(admin, "pg-change");
                MenusTests.AddUser(admin, "pg-system");
            }
            // ForceChangePass is set before sign-in, and the root then redirects to the client
            // route #/changepass.
            Site.Scalar("update security_Users set ForceChangePass = 1 where Username = 'pg-change'");
            using (var user = Site.SignIn("pg-change", "pass"))
            {
                var main = user.GetAsync("").Result;
                Assert.Equal(HttpStatusCode.Found, main.StatusCode);
                Assert.EndsWith("/#/changepass", main.Headers.Location.ToString());
            }
            using (var user = Site.SignIn("pg-system", "pass"))
            {
                // Type is changed after this user has signed in, so the later redirect to the
                // login page shows the check runs on each request, not only at sign-in.
                Site.Scalar("update security_Users set Type = 2 where Username = 'pg-system'");
                Assert.Contains("/Account/Login", user.GetAsync("Solmerio/Management").Result.Headers.Location.ToString());
            }
        }

        [Fact]
        public void ThemeComesFromTheMainMenuThenTheUserThenTheRole()
        {
            // Each theme's Detail carries a loginText equal to its name, so the theme a page chose
            // can be read back from its page data. The new id comes from scope_identity.
            int Theme(string name) => Convert.ToInt32(Site.Scalar("insert into tbl_Themes (Name, Detail) values (@n, @d); select scope_identity()",
                new SqlParameter("n", name), new SqlParameter("d", "{\"loginText\":\"" + name + "\"}")));
            int roleTheme = Theme("role-theme"), appTheme = Theme("app-theme");
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var role = (int)Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = "pg-themed", ParentRole = 0, Users = new int[0] }, out var status);
                // The role's theme is set by writing activeTheme into the role's Detail, which the
                // role API call above does not set.
                Site.Scalar("update security_Roles set Detail = @d where Id = " + role, new SqlParameter("d", "{\"activeTheme\":" + roleTheme + "}"));
                MenusTests.AddUser(admin, "pg-theme", new[] { role });
                // A main-menu row of Type 2 carries its own theme in Detail.
                var app = Convert.ToInt32(Site.Scalar("insert into tbl_MainMenus (Name, Detail, Type, Parent) values ('pg-app', @d, 2, 0); select scope_identity()", new SqlParameter("d", "{\"theme\":" + appTheme + "}")));
                using (var user = Site.SignIn("pg-theme", "pass"))
                {
                    // On the root the user has no theme of his own, so his role's theme applies.
                    // Under the main menu's Index page, that menu's theme takes precedence over
                    // the role's.
                    Assert.Equal("role-theme", (string)PageData(user.GetStringAsync("").Result)["theme"]["loginText"]);
                    Assert.Equal("app-theme", (string)PageData(user.GetStringAsync("Solmerio/Index/" + app).Result)["theme"]["loginText"]);
                }
            }
        }

        [Fact]
        public void FullScreenIsSwitchedAndTheErrorPageShown()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                MenusTests.AddUser(admin, "pg-full");
                using (var user = Site.SignIn("pg-full", "pass"))
                {
                    // The answer's value is the new setting, and the next page load still reports
                    // fullScreen, so the choice is kept for this user between requests.
                    var answer = JObject.Parse(user.PostAsync("Solmerio/ToggleFullScreen?IsFullScreen=true", new StringContent("")).Result.Content.ReadAsStringAsync().Result);
                    Assert.True((bool)answer["value"]);
                    Assert.True((bool)PageData(user.GetStringAsync("").Result)["fullScreen"]);
                }
            }
            // The error page answers without a sign-in and shows the msg query value.
            Assert.Contains("page-gone", Site.Client().GetStringAsync("Solmerio/Error?msg=page-gone").Result);
        }

        [Fact]
        public void PublishedLinksOpenForAGuestWithoutSigningIn()
        {
            int guest;
            using (var admin = Site.SignIn("admin", "admin"))
                guest = MenusTests.AddUser(admin, "pg-guest");
            // Form 41 is published and enabled with the guest as its alternate user, 42 is
            // disabled, and 43 is enabled but names a user id no row has.
            Site.Scalar($"insert into tbl_PublishForm (FormId, UserId, Url, Enable, AlternateSystemUser) values (41, 1, 'pg-form', 1, {guest}), (42, 1, 'pg-off', 0, {guest}), (43, 1, 'pg-noguest', 1, 999999)");
            var menu = Convert.ToInt32(Site.Scalar("insert into tbl_Menus (Name, Type, [Order], MenuCategoryId, Active, ShowWhenInactive, showTitle, showTitleFullscreen) values ('pg-page', 4, 0, 0, 1, 0, 1, 1); select scope_identity()"));
            Site.Scalar($"insert into tbl_PublishDashboard (MenuId, UserId, Url, Enable, AlternateSystemUser) values ({menu}, 1, 'pg-dash', 1, {guest})");

            var cookies = new CookieContainer();
            using (var visitor = Site.Client(cookies))
            {
                // PG-FORM finds the row stored as pg-form, so the lookup ignores case. Opening it
                // signs the visitor in as the guest, which leaves the .SADAFAUTH cookie in the
                // container.
                Assert.Contains("data-form-id=\"41\"", visitor.GetStringAsync("Solmerio/Form/PG-FORM").Result);
                Assert.NotNull(cookies.GetCookies(new Uri(Site.BaseUrl))[".SADAFAUTH"]);
            }
            using (var visitor = Site.Client())
                Assert.Contains("data-menu-id=\"" + menu + "\"", visitor.GetStringAsync("Solmerio/Dashboard/pg-dash").Result);
            using (var visitor = Site.Client())
            {
                // An unknown address and a disabled one get the same plain-text message. A link
                // whose alternate user is missing gets a different text, and an unknown dashboard
                // ends in status 500 instead.
                Assert.Equal("آدرس صفحه داشبورد عوض شده یا از حالت انتشار خارج شده است", visitor.GetStringAsync("Solmerio/Form/unknown").Result);
                Assert.Equal("آدرس صفحه داشبورد عوض شده یا از حالت انتشار خارج شده است", visitor.GetStringAsync("Solmerio/Form/pg-off").Result);
                Assert.StartsWith("یک کاربر با عنوان Guest", visitor.GetStringAsync("Solmerio/Form/pg-noguest").Result);
                Assert.Equal(HttpStatusCode.InternalServerError, visitor.GetAsync("Solmerio/Dashboard/unknown").Result.StatusCode);
            }
        }
    }
}
