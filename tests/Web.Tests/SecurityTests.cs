/*
 * Exercises user, role and permission administration, online sessions, SMS and identity alerts
 * through the program's JSON API, checking both the replies and the rows left in the database.
 * Most tests sign in an administrator, create their own users and roles with AddUser and AddRole,
 * then sign those users in and watch what they may do. Refusals come back as status 500 with a
 * JSON body whose title or desc holds the message. Site.Scalar prepares state the API cannot
 * reach, such as old activity times or hand-written permission rows, and reads results back. SmsTo
 * reads the messages recorded by the local SMS endpoint, so the SMS tests compare counts.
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
    /// Users, roles, permission checks, online users, Active Directory import, SMS, the
    /// authentication alert and IP locations, through the running program.
    /// </summary>
    public class SecurityTests
    {
        /// <summary>
        /// Id 0 makes Users/Edit create a user. When roles is null, an empty int array is sent. The
        /// edit answers 204 with no body, so the new id is looked up afterwards by username.
        /// </summary>
        internal static int AddUser(HttpClient admin, string username, string password, object roles = null, string mobile = null, string email = null)
        {
            var answer = Site.Post(admin, "api/Users/Edit", new
            {
                Id = 0, Username = username, Password = password, PasswordRepeat = password, FirstName = username,
                LastName = "Test", Mobile = mobile, Email = email, Properties = "[]", Roles = roles ?? new int[0], active = true
            }, out var status);
            Assert.Equal(HttpStatusCode.NoContent, status);
            return (int)Site.Scalar("select Id from security_Users where Username = @u", new SqlParameter("u", username));
        }

        /// <summary>
        /// Roles/Edit answers 200 with the new role's id as its whole body. Admins is sent as null
        /// when omitted.
        /// </summary>
        static int AddRole(HttpClient admin, string name, int[] users, int[] functions, int[] admins = null)
        {
            var id = Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = name, ParentRole = 0, Users = users, Functionals = functions, Admins = admins }, out var status);
            Assert.Equal(HttpStatusCode.OK, status);
            return (int)id;
        }

        /// <summary>
        /// Reads every recorded message and keeps the texts whose "to" equals the given number
        /// exactly, in the order the endpoint lists them.
        /// </summary>
        internal static string[] SmsTo(string mobile)
        {
            using (var client = new HttpClient())
                return JArray.Parse(client.GetStringAsync("http://127.0.0.1:8095/messages").Result)
                    .Where(m => (string)m["to"] == mobile).Select(m => (string)m["text"]).ToArray();
        }

        [Fact]
        public void AdminAddsListsEditsExpiresAndDeletesUsers()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                int u1 = AddUser(admin, "ali", "pass-1"), u2 = AddUser(admin, "alireza", "pass-2");
                // A password that differs from its repeat is refused with status 500 and a desc
                // message.
                var mismatch = Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "bad", Password = "a", PasswordRepeat = "b", Properties = "[]", Roles = new int[0] }, out var status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.Equal("کلمه عبور و تکرار آن یکسان نیست", (string)mismatch["desc"]);
                // ALI is refused as a duplicate of ali, so usernames are compared without regard
                // to case.
                var duplicate = Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "ALI", Password = "a", PasswordRepeat = "a", Properties = "[]", Roles = new int[0] }, out status);
                Assert.Contains("نام کاربری تکراری است", (string)duplicate["desc"]);

                var list = Site.Get(admin, "api/Users/Get?query=ali", out status)["result"];
                // The result is sorted before comparing, so the order the server returns does not
                // matter.
                Assert.Equal(new[] { "ali", "alireza" }, list.Select(m => (string)m["username"]).OrderBy(m => m));

                // The user object from GetInfo is changed and posted back whole. The expiry, given
                // as a Persian calendar date, is stored as its Gregorian equivalent. Setting
                // active to false stores State 1, after which the user can no longer sign in.
                var info = Site.Get(admin, "api/Users/GetInfo/" + u1, out status)["user"];
                info["Expire"] = "1400/01/01";
                info["active"] = false;
                Site.Post(admin, "api/Users/Edit", info, out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                Assert.Equal(new DateTime(2021, 3, 21), (DateTime)Site.Scalar("select ExpireTime from security_Users where Id = " + u1));
                Assert.Equal(1, (int)Site.Scalar("select State from security_Users where Id = " + u1));
                Assert.Throws<Exception>(() => Site.SignIn("ali", "pass-1"));

                // Deleting id 1, the Admin user, is refused with its own message.
                var adminRefused = Site.Post(admin, "api/Users/Delete", new[] { 1 }, out status);
                Assert.Equal("کاربر Admin را نمی‌توان حذف کرد", (string)adminRefused["desc"]);
                // alireza signs in once before the delete, so that the deleted users include one
                // with sign-in rows.
                Site.SignIn("alireza", "pass-2").Dispose();
                // Delete answers with the ids it removed.
                Assert.Equal(new[] { u1, u2 }, Site.Post(admin, "api/Users/Delete", new[] { u1, u2 }, out status).Select(m => (int)m).OrderBy(m => m));
                Assert.Equal(0, (int)Site.Scalar("select count(*) from security_Users where Username like 'ali%'"));
                // A user may be added without properties, and edited without a list of roles.
                Site.Post(admin, "api/Users/Edit", new { Id = 0, Username = "sara", Password = "p", PasswordRepeat = "p", Roles = new int[0], active = true }, out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                var sara = (JObject)Site.Get(admin, "api/Users/GetInfo/" + (int)Site.Scalar("select Id from security_Users where Username = 'sara'"), out status)["user"];
                // Roles is taken out of the fetched object, so the edit is posted with no list of
                // roles at all.
                sara.Remove("Roles");
                Site.Post(admin, "api/Users/Edit", sara, out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                // A deleted user's sign-ins go with him: the online users' list still answers.
                Site.Get(admin, "api/OnLineUsers/Get", out status);
                Assert.Equal(HttpStatusCode.OK, status);
            }
        }

        [Fact]
        public void UserChangesOwnPasswordUnderItsRules()
        {
            using (var admin = Site.SignIn("admin", "admin"))
                AddUser(admin, "mina", "old-pass");
            using (var mina = Site.SignIn("mina", "old-pass"))
            {
                // A wrong old password ends in status 500. A new password that differs from its
                // repeat instead returns result false with a normal reply.
                Site.Post(mina, "api/Users/changePass", new { passwordOld = "wrong", passwordNew = "x", passwordRepeat = "x" }, out var status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                var mismatch = Site.Post(mina, "api/Users/changePass", new { passwordOld = "old-pass", passwordNew = "new-1", passwordRepeat = "new-2" }, out status);
                Assert.False((bool)mismatch["result"]);
                // PasswordPolicy is switched on directly. "simple" is then refused with a title,
                // while a password mixing upper and lower case, digits and a symbol passes.
                Site.Scalar("update security_Users set PasswordPolicy = 1 where Username = 'mina'");
                var weak = Site.Post(mina, "api/Users/changePass", new { passwordOld = "old-pass", passwordNew = "simple", passwordRepeat = "simple" }, out status);
                Assert.Equal("کلمه عبور ساده", (string)weak["title"]);
                Assert.True((bool)Site.Post(mina, "api/Users/changePass", new { passwordOld = "old-pass", passwordNew = "Str0ng!Pass", passwordRepeat = "Str0ng!Pass" }, out status)["result"]);
            }
            // Signing in with the new password shows that the change was stored.
            Site.SignIn("mina", "Str0ng!Pass").Dispose();
            // The administrator shipped with the schema, who has no detail yet, may change his too.
            using (var admin = Site.SignIn("admin", "admin"))
                Assert.True((bool)Site.Post(admin, "api/Users/changePass", new { passwordOld = "admin", passwordNew = "admin", passwordRepeat = "admin" }, out var status)["result"]);
        }

        [Fact]
        public void RolesCarryMembersFunctionsAndAdmins()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                int member = AddUser(admin, "neda", "pass"), boss = AddUser(admin, "omid", "pass");
                // The Viewers role gets neda as a member, function 38 and omid as its
                // administrator. Others has none of these, for comparison.
                var role = AddRole(admin, "Viewers", new[] { member }, new[] { 38 }, new[] { boss });
                var other = AddRole(admin, "Others", new int[0], new int[0]);
                Assert.Contains(Site.Get(admin, "api/Roles/GetList/0", out var status)["Data"], m => (string)m["name"] == "Viewers");
                // GetRoleFunctional answers with a plain array of the role's function ids.
                Assert.Equal(new[] { 38 }, Site.Get(admin, "api/Roles/GetRoleFunctional/" + role, out status).Select(m => (int)m));

                // A complex-password policy of length 7 is refused, because the message requires
                // at least 8.
                var shortPolicy = Site.Post(admin, "api/Roles/Edit", new { Id = role, RoleName = "Viewers", passwordPolicy = true, passwordPolicyLength = 7 }, out status);
                Assert.Equal("حداقل طول کلمه عبور در کلمه عبور پیچیده باید ۸ کاراکتر باشد", (string)shortPolicy["desc"]);
                var child = Site.Post(admin, "api/Roles/Edit", new { Id = 0, RoleName = "Child", ParentRole = role }, out status);
                // A role with a parent is refused unless the hierarchical-roles module is present.
                Assert.Equal("ماژول نقش‌های سلسله مراتبی باید به برنامه اضافه شود", (string)child["desc"]);

                // The role's administrator is told he administers it, and not the other role.
                using (var omid = Site.SignIn("omid", "pass"))
                {
                    var roles = Site.Get(omid, "api/Roles/Get", out status)["Data"];
                    Assert.True((bool)roles.First(m => (int)m["id"] == role)["isAdmin"]);
                    Assert.False((bool)roles.First(m => (int)m["id"] == other)["isAdmin"]);
                    // omid does not administer Others, so his delete of it ends in status 500.
                    Site.Post(omid, "api/Roles/Delete", new[] { other }, out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                }
                // Function 38 lets the member list the users of his own roles only.
                using (var neda = Site.SignIn("neda", "pass"))
                    Assert.Equal(new[] { "neda" }, Site.Get(neda, "api/Users/Get", out status)["result"].Select(m => (string)m["username"]));

                // Role id 1, Admin, cannot be deleted directly.
                Assert.Equal("نقش Admin را نمی‌توان حذف کرد", (string)Site.Post(admin, "api/Roles/Delete", new[] { 1 }, out status)["desc"]);
                // Nor with the branch above it; a grandchild of deleted roles goes up to theirs.
                Site.Scalar("update security_Roles set ParentRole = " + role + " where Id = 1");
                Assert.Equal("نقش Admin را نمی‌توان حذف کرد", (string)Site.Post(admin, "api/Roles/Delete?withChild=true", new[] { role }, out status)["desc"]);
                // Admin's parent is put back to 0 so that the deletes below, and other tests, are
                // not blocked by it.
                Site.Scalar("update security_Roles set ParentRole = 0 where Id = 1");
                var grandchild = AddRole(admin, "Grandchild", new int[0], new int[0]);
                // This builds the chain Viewers, then Others, then Grandchild. Both parents are
                // then deleted without withChild, and Grandchild moves up to Viewers' own parent,
                // 0.
                Site.Scalar($"update security_Roles set ParentRole = {role} where Id = {other}; update security_Roles set ParentRole = {other} where Id = {grandchild}");
                Site.Post(admin, "api/Roles/Delete", new[] { other, role }, out status);
                Assert.Equal(0, (int)Site.Scalar("select ParentRole from security_Roles where Id = " + grandchild));
                Assert.Equal(0, (int)Site.Scalar("select count(*) from security_Roles where RoleName in ('Viewers', 'Others')"));
            }
        }

        [Fact]
        public void UserWithoutThePermissionIsRefusedAndTheCheckLogged()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var user = AddUser(admin, "hadi", "pass");
                using (var hadi = Site.SignIn("hadi", "pass"))
                {
                    // Each of the three reads is refused with status 500 and a title. Together
                    // with the delete below, this makes the four logged Permission failures
                    // counted afterwards.
                    foreach (var url in new[] { "api/OnLineUsers/Get", "api/LocationIp/get", "api/Permissions/GetMenuPermissions/9007" })
                    {
                        var refused = Site.Get(hadi, url, out var status);
                        Assert.Equal(HttpStatusCode.InternalServerError, status);
                        Assert.Equal("رد دسترسی", (string)refused["title"]);
                    }
                    Site.Post(hadi, "api/Users/Delete", new[] { user }, out var s2);
                    // The refused delete leaves hadi's own row in place.
                    Assert.Equal(1, (int)Site.Scalar("select count(*) from security_Users where Id = " + user));
                    Assert.Equal(4, (int)Site.Scalar("select count(*) from tbl_Logs where Username = 'hadi' and Subject = 'Permission' and ResultCode = 'Failed'"));

                    // ModifyObject (8) on menu 9007 through a role of his; menu and main-menu rows add up.
                    var role = AddRole(admin, "MenuEditors", new[] { user }, new int[0]);
                    Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({role}, 2, 9007, 8), ({role}, 2, 9007, 1), ({role}, 4, 9007, 2)");
                    var rights = Site.Get(hadi, "api/Permissions/GetMenuPermissions/9007", out var s3)["roles"];
                    // The menu rows give 8 + 1 and the main-menu row gives 2, so the role's sum is
                    // 11.
                    Assert.Equal(11, (int)rights.Single(m => (int)m["roleId"] == role)["actionSum"]);
                    // A role holding only rights above ModifyObject on a chart sums to 0.
                    Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({role}, 1, 9008, 8), (1, 1, 9008, 16)");
                    var chart = Site.Get(hadi, "api/Permissions/GetChartPermissions/9008", out s3)["roles"];
                    // Role 1 holds only 16 on chart 9008. Only role 1's sum is checked here.
                    Assert.Equal(0, (int)chart.Single(m => (int)m["roleId"] == 1)["actionSum"]);
                }
            }
        }

        [Fact]
        public void OnlineUsersAreListedKeptAliveAndKicked()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var id = AddUser(admin, "sina", "pass");
                using (var a = Site.SignIn("sina", "pass"))
                using (var b = Site.SignIn("sina", "pass"))
                using (var c = Site.SignIn("sina", "pass"))
                {
                    // All three sessions of sina are back-dated. After one heartbeat from A, all
                    // three are still listed, alongside the administrator.
                    Site.Scalar("update tbl_OnlineUsers set LastActivity = '2020-01-01' where UserId = " + id);
                    Site.Post(a, "api/OnLineUsers/Heartbeat", new { }, out var status);
                    Assert.Equal(HttpStatusCode.OK, status);
                    var users = Site.Get(admin, "api/OnLineUsers/Get", out status)["Users"];
                    Assert.Equal(3, users.Count(m => (string)m["Username"] == "sina"));
                    Assert.Contains(users, m => (string)m["Username"] == "admin");

                    // A ends B, one of the user's own sign-ins (listed in sign-in order).
                    var sessions = Site.Get(a, "api/Users/getActiveSessions", out status).OrderBy(m => (int)m["Id"]).ToList();
                    Site.Post(a, "api/Users/kick/" + (int)sessions[1]["Id"], new { }, out status);
                    var ended = Site.Get(b, "api/Users/GetCurrent", out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    Assert.True((bool)ended["forceSignout"]);
                    Assert.Contains("/Account/Login", b.GetAsync("Profile/Index").Result.Headers.Location.ToString());
                    Assert.Equal(HttpStatusCode.OK, c.GetAsync("api/Users/GetCurrent").Result.StatusCode);

                    // Logging off in C, from the same browser, ends C alone.
                    c.GetAsync("Account/LogOff").Wait();
                    // After C logs off, the only session left is A's, so B's kick and C's log-off
                    // each ended just one session.
                    Assert.Equal((int)sessions[0]["Id"], (int)Site.Get(a, "api/Users/getActiveSessions", out status).Single()["Id"]);

                    // The administrator's kick: A is told why, and the user is no longer listed.
                    Site.Post(admin, "api/OnLineUsers/Kick/" + id, new { }, out status);
                    var kicked = Site.Get(a, "api/Users/GetCurrent", out status);
                    Assert.Equal(HttpStatusCode.InternalServerError, status);
                    Assert.Equal("خروج توسط مدیر سیستم", (string)kicked["desc"]);
                    Assert.True((bool)kicked["forceSignout"]);
                    Assert.DoesNotContain(Site.Get(admin, "api/OnLineUsers/Get", out status)["Users"], m => (string)m["Username"] == "sina");
                }
                using (var again = Site.SignIn("sina", "pass"))
                {
                    Assert.Equal("sina", (string)Site.Get(again, "api/Users/GetCurrent", out var status)["name"]);
                    // A fresh sign-in after the kick counts as the user's only active session.
                    Assert.Single(Site.Get(again, "api/Users/getActiveSessions", out status));
                }
                // Without a heartbeat for longer than the session time a sign-in is dropped.
                Site.Scalar("update tbl_OnlineUsers set LastActivity = '2020-01-01' where UserId = 1");
                Site.Get(admin, "api/OnLineUsers/Get", out var s);
                // The administrator's own rows are back-dated. Listing online users leaves no row
                // with that old time, whether the row was dropped or refreshed by the call.
                Assert.Equal(0, (int)Site.Scalar("select count(*) from tbl_OnlineUsers where UserId = 1 and LastActivity = '2020-01-01'"));
            }
        }

        [Fact]
        public void ActiveDirectoryImportIsRefusedWithoutItsLicence()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Both Active Directory calls answer with the same upgrade title, and no ad.*
                // users are created.
                var list = Site.Post(admin, "api/ActiveDirectory/GetUserList", new { server = "127.0.0.1", ssl = false }, out var status);
                Assert.Equal("ارتقا نسخه", (string)list["title"]);
                var save = Site.Post(admin, "api/ActiveDirectory/SaveUsers", new { users = new[] { new { user = "ad.one", pass = "One" }, new { user = "ad.two", pass = "Two" } }, roles = new object[0] }, out status);
                Assert.Equal("ارتقا نسخه", (string)save["title"]);
                Assert.Equal(0, (int)Site.Scalar("select count(*) from security_Users where Username like 'ad.%'"));
            }
        }

        [Fact]
        public void SmsGatewayIsTestedAndItsCertificateApproved()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Messages to "0" are counted before the check, because VerifyUrlCert sends one
                // test message there. The gateway answers, but validation is false.
                var before = SmsTo("0").Length;
                var check = Site.Get(admin, "api/Sms/VerifyUrlCert", out var status);
                Assert.True((bool)check["smsStatus"]);
                Assert.False((bool)check["validation"]);
                Assert.Equal(before + 1, SmsTo("0").Length);
                // The approved hash is stored in the settings' JsonProps and comes back through
                // GetGeneralInfo.
                Site.Post(admin, "api/Sms/ApproveCert", new { hash = "AB12" }, out status);
                Assert.Contains("\"smsApprovedHash\":\"AB12\"", (string)Site.Scalar("select JsonProps from tbl_Settings"));
                Assert.Equal("AB12", (string)Site.Get(admin, "api/Settings/GetGeneralInfo", out status)["general"]["smsApprovedHash"]);
            }
        }

        [Fact]
        public void AuthenticationAlertRemindsUnverifiedUsersOnTheirDays()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                int due = AddUser(admin, "taha", "pass", mobile: "09121110001"), early = AddUser(admin, "tara", "pass", mobile: "09121110002");
                // The check of taha started three days ago (alertPeriod 3), tara's one day ago.
                Site.Post(admin, "api/Users/verify/" + due, new { }, out var status);
                Site.Post(admin, "api/Users/verify/" + early, new { }, out status);
                // FirstAlertDate is written in the sortable "s" format. With alertPeriod 3, a
                // start three days back is due and one day back is not.
                Site.Scalar("update security_Users set Detail = @d where Id = " + due, new SqlParameter("d", "{\"Authentication\":{\"FirstAlertDate\":\"" + DateTime.Now.AddDays(-3).ToString("s") + "\"}}"));
                Site.Scalar("update security_Users set Detail = @d where Id = " + early, new SqlParameter("d", "{\"Authentication\":{\"FirstAlertDate\":\"" + DateTime.Now.AddDays(-1).ToString("s") + "\"}}"));
                // The alert job is run from a client that has not signed in and answers 204. Only
                // taha gets a reminder, and its text carries "7 روز".
                Site.Get(Site.Client(), "api/authenticationAlert/exec", out status);
                Assert.Equal(HttpStatusCode.NoContent, status);
                Assert.Contains(SmsTo("09121110001"), m => m.Contains("7 روز"));
                Assert.Empty(SmsTo("09121110002"));

                // Once approved, no reminder.
                Site.Post(admin, "api/Users/approve/" + due, new { }, out status);
                Site.Get(Site.Client(), "api/authenticationAlert/exec", out status);
                // After approval, running the job again sends nothing new, so taha still has
                // exactly one message.
                Assert.Single(SmsTo("09121110001"));
                // So may a user whose detail holds no identity check.
                var tina = AddUser(admin, "tina", "pass");
                // With Authentication set to null in Detail, approval still answers 200.
                Site.Scalar("update security_Users set Detail = '{\"Authentication\":null}' where Id = " + tina);
                Site.Post(admin, "api/Users/approve/" + tina, new { }, out status);
                Assert.Equal(HttpStatusCode.OK, status);
            }
        }

        [Fact]
        public void LocationIpListsEachCountryOnce()
        {
            // Iran is inserted twice, but the list holds it once. It is sorted before comparing.
            Site.Scalar("insert into tbl_Location_Ip (Country) values ('Iran'), ('Germany'), ('Iran')");
            using (var admin = Site.SignIn("admin", "admin"))
                Assert.Equal(new[] { "Germany", "Iran" }, Site.Get(admin, "api/LocationIp/get", out var status).Select(m => (string)m).OrderBy(m => m));
        }
    }
}
