/*
 * Drives the running site over HTTP to check how users get, or are refused, the sign-in cookie
 * through the login form and log-off, the CAS round trip and the JSON login endpoints, and what
 * each path writes to tbl_LoginHistory or tbl_Logs. Every site client comes from Site.Client with
 * redirects turned off, so each 302 and its Location header is asserted instead of followed.
 * Database rows are read and seeded through Site.Scalar. Several tests take a count before the
 * request and compare it with the count after, so they hold when earlier runs have left rows
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The login page, log-off, CAS and the mobile sign-in API, with the administrator that the
    /// schema ships (admin / admin).
    /// </summary>
    public class SignInTests
    {
        /// <summary>
        /// Posts the login form as a browser would; ReturnUrl is where a successful sign-in
        /// redirects to, which the first test checks against the Location header.
        /// </summary>
        static HttpResponseMessage PostLogin(HttpClient client, string username, string password, string returnUrl = "/Profile/Index")
        {
            return client.PostAsync("Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "username", username }, { "password", password }, { "ReturnUrl", returnUrl }
            })).Result;
        }

        [Fact]
        public void AdminSignsInReachesProfileAndLogsOff()
        {
            // Counted first so the final check needs exactly one new history row, whatever earlier
            // runs left.
            var signIns = (int)Site.Scalar("select count(*) from tbl_LoginHistory where username = 'admin'");
            // The container is handed to the client's handler, so cookies the site sets can be
            // inspected here after each response.
            var cookies = new CookieContainer();
            using (var client = Site.Client(cookies))
            {
                Assert.Contains("name=\"password\"", client.GetStringAsync("Account/Login").Result);
                // Without the cookie the profile page sends the browser to the login page.
                var before = client.GetAsync("Profile/Index").Result;
                // A 302 rather than the page, because Site.Client never follows redirects.
                Assert.Equal(HttpStatusCode.Found, before.StatusCode);
                Assert.Contains("/Account/Login", before.Headers.Location.ToString());

                // A successful sign-in answers 302 to the posted ReturnUrl and puts the sign-in
                // cookie into the shared container, after which the profile page answers 200.
                var login = PostLogin(client, "admin", "admin");
                Assert.Equal(HttpStatusCode.Found, login.StatusCode);
                Assert.Equal("/Profile/Index", login.Headers.Location.ToString());
                Assert.NotNull(cookies.GetCookies(new Uri(Site.BaseUrl))[".SADAFAUTH"]);
                Assert.Equal(HttpStatusCode.OK, client.GetAsync("Profile/Index").Result.StatusCode);

                // Log-off also redirects, and afterwards the profile page redirects again, so the
                // cookie left in the container no longer signs the client in.
                var logOff = client.GetAsync("Account/LogOff").Result;
                Assert.Equal(HttpStatusCode.Found, logOff.StatusCode);
                Assert.Equal(HttpStatusCode.Found, client.GetAsync("Profile/Index").Result.StatusCode);
            }
            // The whole visit, from page load through sign-in to log-off, must add exactly one
            // history row for admin.
            Assert.Equal(signIns + 1, (int)Site.Scalar("select count(*) from tbl_LoginHistory where username = 'admin'"));
        }

        [Fact]
        public void WrongPasswordAndEmptyUsernameComeBackWithTheirMessages()
        {
            var cookies = new CookieContainer();
            using (var client = Site.Client(cookies))
            {
                var wrong = PostLogin(client, "admin", "not-the-password");
                // A refused login answers 200 and renders the form again with an error message in
                // the body, instead of redirecting.
                Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
                Assert.Contains("نام کاربری یا کلمه عبور اشتباه است", wrong.Content.ReadAsStringAsync().Result);
                // An empty username gets a different message than a wrong password, so the two
                // assertions tell the cases apart.
                var empty = PostLogin(client, "", "admin");
                Assert.Contains("نام کاربری را وارد کنید", empty.Content.ReadAsStringAsync().Result);
                // Neither failed attempt may leave the sign-in cookie behind.
                Assert.Null(cookies.GetCookies(new Uri(Site.BaseUrl))[".SADAFAUTH"]);
            }
        }

        [Fact]
        public void ApiCallWithoutSignInIsRefusedWith401AndLogged()
        {
            // Counts logoff log rows with result End before an anonymous call; the refused call
            // must still add exactly one.
            var logged = (int)Site.Scalar("select count(*) from tbl_Logs where Subject = 'Account' and Operation = 'Logoff' and ResultCode = 'End'");
            using (var client = Site.Client())
            {
                // Sent with no cookie at all, and the API answers 401 instead of redirecting as
                // the MVC pages do.
                var response = client.PostAsync("api/account/logoff", new StringContent("")).Result;
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
            Assert.Equal(logged + 1, (int)Site.Scalar("select count(*) from tbl_Logs where Subject = 'Account' and Operation = 'Logoff' and ResultCode = 'End'"));
        }

        [Fact]
        public void InactiveUserIsRefusedAndBulkAddedUserSignsIn()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Id 0 creates a new user, active false makes it inactive, and 204 means the save
                // succeeded with an empty reply.
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "si-inactive", Password = "pass-1", PasswordRepeat = "pass-1", Properties = "[]", Roles = new int[0], active = false }, out var status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                var bulk = Site.Post(admin, "api/Users/BulkInsert", new { users = new[] { new { name = "si", family = "bulk", username = "si-bulk", password = "pass-2" } }, roles = new object[0] }, out status);
                // BulkInsert answers with the users it created under added, each carrying its
                // username.
                Assert.Equal("si-bulk", (string)bulk["added"][0]["username"]);
            }
            var cookies = new CookieContainer();
            using (var client = Site.Client(cookies))
            {
                // The right password for an inactive account still gets the form back with 200,
                // its own message and no cookie.
                var refused = PostLogin(client, "si-inactive", "pass-1");
                Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
                Assert.Contains("حساب کاربری شما غیرفعال است", refused.Content.ReadAsStringAsync().Result);
                Assert.Null(cookies.GetCookies(new Uri(Site.BaseUrl))[".SADAFAUTH"]);
            }
            // The count is absolute rather than a difference, so it needs this username to be new
            // to the database.
            Assert.Equal(1, (int)Site.Scalar("select count(*) from tbl_Logs where Username = 'si-inactive' and Subject = 'Account' and Operation = 'Login' and ResultCode = 'Failed'"));
            // The bulk-added user signs in through the form, and GetCurrent returns the name given
            // in the bulk insert.
            using (var added = Site.SignIn("si-bulk", "pass-2"))
                Assert.Equal("si", (string)Site.Get(added, "api/Users/GetCurrent", out var status)["name"]);
        }

        [Fact]
        public void CasSignInGivesTheCookie()
        {
            var cookies = new CookieContainer();
            using (var client = Site.Client(cookies))
            using (var cas = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // The site's CAS entry point redirects to the CAS login with a service parameter
                // that names where the ticket must be sent back.
                var toCas = client.GetAsync("login/cas").Result;
                Assert.Equal(HttpStatusCode.Found, toCas.StatusCode);
                var casLogin = toCas.Headers.Location;
                Assert.StartsWith("http://127.0.0.1:8090/cas/login", casLogin.ToString());
                // Takes everything after service= to the end of the query and unescapes it; the 8
                // is the length of service=, and this works only while service is the last query
                // parameter.
                var service = Uri.UnescapeDataString(casLogin.Query.Substring(casLogin.Query.IndexOf("service=") + 8));
                // A second client, also not following redirects, acts as the browser at the CAS
                // server and posts the credentials together with the service URL.
                var back = cas.PostAsync("http://127.0.0.1:8090/cas/login", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "service", service }, { "username", "admin" }, { "password", "admin" }
                })).Result;
                // CAS redirects to the service URL with a ticket; requesting that URL on the site
                // client lets the site validate the ticket and set the cookie.
                Assert.Contains("ticket=", back.Headers.Location.ToString());
                client.GetAsync(back.Headers.Location).Wait();
                Assert.NotNull(cookies.GetCookies(new Uri(Site.BaseUrl))[".SADAFAUTH"]);
                Assert.Equal(HttpStatusCode.OK, client.GetAsync("Profile/Index").Result.StatusCode);
            }
        }

        /// <summary>
        /// Posts body as JSON and parses the reply as an object; unlike Site.Post, an empty or
        /// non-object reply throws here.
        /// </summary>
        static JObject PostJson(HttpClient client, string url, object body, out HttpStatusCode status)
        {
            var response = client.PostAsync(url, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
            status = response.StatusCode;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void MobileLoginStaysBehindTheLicence()
        {
            using (var client = Site.Client())
            {
                var refused = PostJson(client, "api/account/login", new { username = "admin", pass = "admin" }, out var status);
                // Correct credentials still end in 500 with a desc message, so this endpoint
                // issues no session in this setup.
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.Equal("اشکال در جواز استفاده برنامه", (string)refused["desc"]);

                // A Hash type gets a different desc than the credentials above, so the password
                // type is refused before that failure is reached.
                var hash = PostJson(client, "api/account/login", new { username = "admin", pass = "x", type = "Hash" }, out status);
                Assert.Equal("نوع رمز عبور معتبر نیست", (string)hash["desc"]);
            }
        }

        [Fact]
        public void LoginByAuthinTakesTheSessionRowThenMeetsTheLicence()
        {
            // Two sessions for user 1 under the same Model, one dated now and one two days old;
            // the tbl_Authin_UserId row ties user 1 to that same value.
            Site.Scalar("insert into tbl_Sessions (session, UserId, Model, Date) values (@s, 1, '777', @d)",
                new SqlParameter("@s", "verifier-fresh"), new SqlParameter("@d", DateTime.Now));
            Site.Scalar("insert into tbl_Sessions (session, UserId, Model, Date) values (@s, 1, '777', @d)",
                new SqlParameter("@s", "verifier-old"), new SqlParameter("@d", DateTime.Now.AddDays(-2)));
            Site.Scalar("insert into tbl_Authin_UserId (UserId, AuthinUserId) values (1, '777')");
            using (var client = Site.Client())
            {
                // The fresh verifier gets past the session lookup and fails only with the same
                // desc as the mobile login refusal.
                var fresh = PostJson(client, "api/account/loginByAuthin", new { verifier_code = "verifier-fresh" }, out var status);
                Assert.Equal("اشکال در جواز استفاده برنامه", (string)fresh["desc"]);
                // A verifier code signs in once.
                Assert.Equal("login process failed!", (string)PostJson(client, "api/account/loginByAuthin", new { verifier_code = "verifier-fresh" }, out status)["desc"]);
                // The two-day-old row gets the generic failure, so the lookup refuses sessions
                // past an age limit below two days.
                var old = PostJson(client, "api/account/loginByAuthin", new { verifier_code = "verifier-old" }, out status);
                Assert.Equal("login process failed!", (string)old["desc"]);
            }
        }
    }
}
