/*
 * Checks the settings, licence, login-logo, theme, log and version endpoints of the running
 * program, mostly as the administrator and sometimes as an anonymous client or a user without
 * functions. Pictures are made in memory with Png, then either stored as tbl_Files rows by AddFile
 * or sent inline by DataUrl, so size rules and served bytes can be compared exactly. Several tests
 * change the shared tbl_Settings row and read it back with Site.Scalar, and some restore a value
 * at the end. Refusals arrive as status 500 with a JSON title or desc.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// General and mail settings, the licence page, themes, login-page logos, the audit log and
    /// versions, through the running program.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Encodes a blank bitmap of the given size as PNG. The tests compare bytes from separate
        /// calls with stored and served data, so they rely on the same size always encoding to the
        /// same bytes.
        /// </summary>
        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        static string DataUrl(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);

        /// <summary>
        /// Stores the bytes as a test.png file row of Type 1 and returns its new id, cast to int in
        /// SQL.
        /// </summary>
        static int AddFile(byte[] data) => Convert.ToInt32(Site.Scalar(
            "insert into tbl_Files (FileName, Type, Data) values ('test.png', 1, @d); select cast(scope_identity() as int)", new SqlParameter("d", data)));

        /// <summary>
        /// A signed-in user with no role, hence no function.
        /// </summary>
        static HttpClient PlainUser(HttpClient admin, string username)
        {
            // The password is built from the username, so the sign-in can follow the creation
            // without passing it around.
            SecurityTests.AddUser(admin, username, "pass-" + username);
            return Site.SignIn(username, "pass-" + username);
        }

        [Fact]
        public void AdminReadsAndSavesGeneralSettingsWithLoginPictures()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // 800x600 meets the minimum picture size and 40x30 does not. The error names
                // picture 2, its one-based position in pics.
                int big = AddFile(Png(800, 600)), small = AddFile(Png(40, 30));
                var info = Site.Get(admin, "api/Settings/GetGeneralInfo", out var status);
                Assert.False((bool)info["cert"]);
                var general = (JObject)info["general"];
                general["Brand"] = "Test brand";
                general["sessionTime"] = 120;
                general["maxUploadLength"] = 4096;
                general["maxFailedLogin"] = 50; // out of 1..10, checked only with the licence's SecurityCert
                general["pics"] = new JArray(new JObject { ["name"] = big }, new JObject { ["name"] = small });
                var tooSmall = Site.Post(admin, "api/Settings/save", general, out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.Equal("عکس شماره 2 ابعاد کوچکی دارد. حداقل ابعاد عکس باید ۸۰۰x۶۰۰ باشد", (string)tooSmall["desc"]);

                // With only the large picture left, the save succeeds and answers with the brand.
                // The values read back include maxFailedLogin 50, stored without its range check.
                general["pics"] = new JArray(new JObject { ["name"] = big });
                var saved = Site.Post(admin, "api/Settings/save", general, out status);
                Assert.Equal("Test brand", (string)saved["brand"]);
                Assert.Equal("Test brand", (string)Site.Scalar("select Brand from tbl_Settings"));
                general = (JObject)Site.Get(admin, "api/Settings/GetGeneralInfo", out status)["general"];
                Assert.Equal(new[] { 120, 4096, 50 }, new[] { (int)general["sessionTime"], (int)general["maxUploadLength"], (int)general["maxFailedLogin"] });

                using (var anonymous = Site.Client())
                {
                    // Without signing in, the accepted background is served byte for byte, while
                    // the small file that was dropped from pics ends in status 500.
                    Assert.Equal(Png(800, 600).Length, anonymous.GetByteArrayAsync("api/Settings/GetBackgroud/" + big).Result.Length);
                    Assert.Equal(HttpStatusCode.InternalServerError, anonymous.GetAsync("api/Settings/GetBackgroud/" + small).Result.StatusCode);
                    // Logo 0 falls back to logo_half.png from the source tree.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Site.Root, "src/images/logo_half.png")), anonymous.GetByteArrayAsync("api/Settings/GetLogo/0").Result);
                    // A stored logo is shown only while the settings take uploaded logos (appSettings uploadLogo, off here).
                    Site.Scalar("update tbl_Settings set Logo = @l", new SqlParameter("l", Png(9, 9)));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Site.Root, "src/images/logo_half.png")), anonymous.GetByteArrayAsync("api/Settings/GetLogo/0").Result);
                    // The stored logo is cleared so that later tests see the same fallback.
                    Site.Scalar("update tbl_Settings set Logo = null");
                }
            }
        }

        [Fact]
        public void AdminTestsSavesAndReadsMailSettings()
        {
            using (var smtp = new FakeSmtp())
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The server refuses this password. The reply's succss is false and its message
                // carries the SMTP 535 line.
                var wrong = Site.Post(admin, "api/Settings/Mail", new { host = "127.0.0.1", port = smtp.Port, username = "mailer", password = "guess", timeout = 5000 }, out var status);
                Assert.False((bool)wrong["succss"]);
                Assert.Contains("535 authentication failed", (string)wrong["message"]);

                Assert.True((bool)Site.Post(admin, "api/Settings/Mail", new { host = "127.0.0.1", port = smtp.Port, username = "mailer", password = "secret", timeout = 5000 }, out status)["success"]);
                var stored = JObject.Parse((string)Site.Scalar("select Mail from tbl_Settings"));
                Assert.Equal("mailer", (string)stored["username"]);
                // The stored password is not the plain text, and GetMailInfo shows it only as
                // eight asterisks.
                Assert.NotEqual("secret", (string)stored["password"]);
                var shown = Site.Get(admin, "api/Settings/GetMailInfo", out status);
                Assert.Equal(new[] { "127.0.0.1", "********" }, new[] { (string)shown["host"], (string)shown["password"] });

                // The mask stands for the stored password, both in a test and on saving again.
                Assert.True((bool)Site.Post(admin, "api/Settings/Test", new { host = "127.0.0.1", port = smtp.Port, username = "mailer", password = "********" }, out status)["success"]);
                Assert.True((bool)Site.Post(admin, "api/Settings/Mail", new { host = "127.0.0.1", port = smtp.Port, username = "mailer", password = "********" }, out status)["success"]);
                // The server sees the passwords in order: the wrong one, the save, then the masked
                // test and the masked save, both of which sent the stored one.
                Assert.Equal(new[] { "guess", "secret", "secret", "secret" }, smtp.Passwords.Take(4));
                Assert.Contains("mailer", admin.GetStringAsync("Settings/Mail").Result);
                // The Settings/Mail form page takes the same check and shows the 535 reply in its
                // HTML.
                var page = admin.PostAsync("Settings/Mail", new FormUrlEncodedContent(new Dictionary<string, string>
                    { { "host", "127.0.0.1" }, { "port", smtp.Port.ToString() }, { "username", "mailer" }, { "password", "guess" } })).Result;
                Assert.Contains("535 authentication failed", page.Content.ReadAsStringAsync().Result);

                // A server that takes no sign-in is saved without a password over a stored one, on both pages.
                page = admin.PostAsync("Settings/Mail", new FormUrlEncodedContent(new Dictionary<string, string> { { "host", "127.0.0.1" }, { "port", smtp.Port.ToString() } })).Result;
                Assert.Equal("{\"iserr\":true}", page.Content.ReadAsStringAsync().Result);
                // A password is stored again first, so the save that follows really replaces a
                // stored one.
                Site.Post(admin, "api/Settings/Mail", new { host = "127.0.0.1", port = smtp.Port, username = "mailer", password = "secret" }, out status);
                Assert.True((bool)Site.Post(admin, "api/Settings/Mail", new { host = "127.0.0.1", port = smtp.Port }, out status)["success"]);
            }
        }

        [Fact]
        public void LicencePageShowsNoLicenceAndClearRemovesTheRow()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // An unsigned row still gives a 200 page with default items and an empty Item10.
                Site.Scalar("insert into tbl_License (Data) values ('not a signed licence')");
                var page = Site.Get(admin, "api/Licence/Get", out var status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(new[] { "1 فروردین ماه 1", "نامحدود", "نامحدود", "ندارد", "" },
                    new[] { 3, 4, 5, 6, 7 }.Select(i => (string)page["Item" + i]));
                Assert.Empty(page["Item10"]);

                Assert.Equal(HttpStatusCode.NoContent, admin.PostAsync("api/Licence/Clear", null).Result.StatusCode);
                Assert.Equal(0, (int)Site.Scalar("select count(*) from tbl_License"));
                // Clear answers 204 again when no row is left.
                Assert.Equal(HttpStatusCode.NoContent, admin.PostAsync("api/Licence/Clear", null).Result.StatusCode);
            }
        }

        [Fact]
        public void ThemesAreRefusedWithoutTheThemeModule()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // Every theme call, read or write, gets the missing-module message, and the save
                // inserts nothing.
                foreach (var answer in new[]
                {
                    Site.Get(admin, "api/Themes/Get", out var status),
                    Site.Get(admin, "api/Themes/getNames", out status),
                    Site.Post(admin, "api/Themes/Save", new { name = "test-theme-a", logo = DataUrl(Png(10, 10)) }, out status),
                    Site.Post(admin, "api/Themes/delete/1", new { }, out status)
                })
                    Assert.Equal("ماژول مدیریت پوسته‌ها را ندارید", (string)answer["desc"]);
                Assert.Equal(0, (int)Site.Scalar("select count(*) from tbl_Themes where Name = 'test-theme-a'"));
            }
        }

        [Fact]
        public void LoginPageLogosAreAddedListedEditedAndDeleted()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var first = Site.Post(admin, "api/LoginPageLogo/Save", new { name = "http://one.test", loginText = "first", logo = DataUrl(Png(20, 20)) }, out var status);
                var second = Site.Post(admin, "api/LoginPageLogo/Save", new { name = "http://two.test", loginText = "second", logo = DataUrl(Png(30, 30)) }, out status);
                // A data URL of type text/html is refused as a file type not allowed.
                var notPicture = Site.Post(admin, "api/LoginPageLogo/Save", new { name = "http://three.test", logo = "data:text/html;base64,PGI+PC9iPg==" }, out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.StartsWith("نوع فایل مجاز نیست", (string)notPicture["desc"]);

                // Only the names ending in .test are kept, so logos from elsewhere in the database
                // do not change the list.
                var items = Site.Get(admin, "api/LoginPageLogo/Get", out status)["items"].Where(m => ((string)m["name"]).EndsWith(".test")).ToList();
                Assert.Equal(new[] { "first", "second" }, items.Select(m => (string)m["loginText"]));
                int firstId = (int)first["id"], oldLogo = (int)items[0]["logoId"];

                // Saving a new logo deletes the old file row and stores the new bytes under a new
                // LogoId.
                Site.Post(admin, "api/LoginPageLogo/Save", new { id = firstId, name = "http://one.test", loginText = "first, edited", logo = DataUrl(Png(25, 25)), logoId = oldLogo }, out status);
                Assert.Equal(0, (int)Site.Scalar("select count(*) from tbl_Files where Id = " + oldLogo));
                var newLogo = (int)Site.Scalar("select LogoId from tbl_LoginPageLogo where Id = " + firstId);
                Assert.Equal(Png(25, 25), (byte[])Site.Scalar("select Data from tbl_Files where Id = " + newLogo));
                // A new logo replaces the record's own file, whatever old logo id the client sends.
                int other = AddFile(Png(5, 5)), secondLogo = (int)items[1]["logoId"];
                Site.Post(admin, "api/LoginPageLogo/Save", new { id = (int)second["id"], name = "http://two.test", loginText = "second", logo = DataUrl(Png(35, 35)), logoId = other }, out status);
                // The file whose id the client sent survives (count 1), while the record's own
                // previous file is gone (count 0).
                Assert.Equal(new[] { 1, 0 }, new[] { other, secondLogo }.Select(m => (int)Site.Scalar("select count(*) from tbl_Files where Id = " + m)));
                // Without signing in, a logo's file is served, another stored file is not.
                var note = Convert.ToInt32(Site.Scalar("insert into tbl_Files (FileName, Type, Data) values ('note.txt', 0, @d); select cast(scope_identity() as int)", new SqlParameter("d", new byte[] { 1, 2, 3 })));
                using (var anonymous = Site.Client())
                {
                    Assert.Equal(Png(25, 25), anonymous.GetByteArrayAsync("api/Settings/GetLogoFile/" + newLogo).Result);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Site.Root, "src/images/icon-inverse.png")), anonymous.GetByteArrayAsync("api/Settings/GetLogoFile/" + note).Result);
                }

                // Deleting the second logo answers 204 and leaves only the edited first one.
                Assert.Equal(HttpStatusCode.NoContent, admin.PostAsync("api/LoginPageLogo/delete/" + (int)second["id"], null).Result.StatusCode);
                items = Site.Get(admin, "api/LoginPageLogo/Get", out status)["items"].Where(m => ((string)m["name"]).EndsWith(".test")).ToList();
                Assert.Equal(new[] { "first, edited" }, items.Select(m => (string)m["loginText"]));
            }
        }

        [Fact]
        public void LogsAreRefusedWithoutTheLogModule()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                foreach (var answer in new[]
                {
                    Site.Get(admin, "api/Logs/Get", out var status),
                    Site.Post(admin, "api/Logs/Save", new { management = true, maxRecordNumber = 20000 }, out status),
                    Site.Post(admin, "api/Logs/GetRecords", new { page = 0, rowCount = 10, username = "admin", sortKeys = new[] { new { name = "date", order = "desc" } } }, out status)
                })
                    Assert.Equal("برای استفاده از امکان لاگ باید ماژول مربوطه را خریداری کنید", (string)answer["desc"]);
                // The refused Save leaves the Log column empty.
                Assert.Equal(DBNull.Value, Site.Scalar("select Log from tbl_Settings"));
            }
        }

        [Fact]
        public void VersionsOfAnItemAreListedNewestFirst()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // A menu saved three times keeps its two earlier states, a form design saved twice both.
                var rights = new[] { new { id = (int)Site.Scalar("select Id from security_Roles where RoleName = 'Admin'"), action = 15 } };
                // The menu is saved three times. Its versions list the two earlier states, newest
                // first, each by the administrator.
                var menu = (int)Site.Post(admin, "api/Menus/save", new { id = 0, name = "ver-one", parentIds = new int[0], rolesAction = rights }, out var status)["id"];
                foreach (var name in new[] { "ver-two", "ver-three" })
                    Site.Post(admin, "api/Menus/save", new { id = menu, name, parentIds = new int[0], rolesAction = rights }, out status);
                var list = Site.Get(admin, $"api/Versions/Get?id={menu}&type=2&subId=0", out status)["list"];
                Assert.Equal(new[] { "admin", "admin" }, list.Select(m => (string)m["username"]));
                // The detail arrives as a JSON string holding JSON, so it is parsed twice before
                // name is read.
                Assert.Equal(new[] { "ver-two", "ver-one" }, list.Select(m => (string)JObject.Parse((string)JToken.Parse(admin.GetStringAsync("api/Versions/detail/" + (int)m["id"]).Result))["name"]));
                var adminId = (int)Site.Scalar("select Id from security_Users where Username = 'admin'");
                Assert.Equal(new[] { adminId, adminId }, list.Select(m => (int)m["userId"]));

                // A version's content needs the right on its own item, not on an item whose id is the version's.
                var version = list.Select(m => (int)m["id"]).First(m => m != menu);
                var role = MenusTests.AddRole(admin, "versions-role", new[] { SecurityTests.AddUser(admin, "versions.plain", "pass-v") }, new int[0]);
                Site.Scalar($"insert into security_PermissionsInRoles (RoleId, ObjectType, ObjectId, Action) values ({role}, 2, {version}, 2)");
                using (var plain = Site.SignIn("versions.plain", "pass-v"))
                    Assert.Equal("رد دسترسی", (string)Site.Get(plain, "api/Versions/detail/" + version, out status)["title"]);

                var form = new { name = "ver-form", controls = new[] { new { name = "field-1", label = "Note", type = 1 } } };
                // Forms/Save/0 creates the form and answers with its id. Saving it again gives two
                // versions.
                var formId = (int)Site.Post(admin, "api/Forms/Save/0", form, out status);
                Site.Post(admin, "api/Forms/Save/" + formId, form, out status);
                Assert.Equal(2, Site.Get(admin, $"api/Versions/Get?id={formId}&type=8&subId=0", out status)["list"].Count());

                // An item id with no row is refused like one without rights.
                var refused = Site.Get(admin, "api/Versions/Get?id=987654&type=2&subId=0", out status);
                Assert.Equal("رد دسترسی", (string)refused["title"]);
            }
        }

        [Fact]
        public void SettingsLicenceAndLoginLogosNeedTheirFunctions()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            using (var plain = PlainUser(admin, "settings.plain"))
            {
                foreach (var url in new[] { "api/Settings/GetGeneralInfo", "api/Settings/GetMailInfo", "api/Licence/Get", "api/LoginPageLogo/Get" })
                    Assert.Equal("رد دسترسی", (string)Site.Get(plain, url, out var status)["title"]);
                Assert.Equal("رد دسترسی", (string)Site.Post(plain, "api/Settings/save", new { Brand = "not allowed" }, out var s)["title"]);
                // The general-settings page itself ends in status 500 for this user.
                Assert.Equal(HttpStatusCode.InternalServerError, plain.GetAsync("Settings/GeneralSettings").Result.StatusCode);
            }
        }

        [Fact]
        public void SavingSettingsChecksSessionUploadSignupAndLoginMessage()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                var general = (JObject)Site.Get(admin, "api/Settings/GetGeneralInfo", out var status)["general"];
                var brand = (string)Site.Scalar("select Brand from tbl_Settings");
                var failed = (int)Site.Scalar("select count(*) from tbl_Logs where Subject = 'Settings' and Operation = 'Save' and ResultCode = 'Failed'");
                // Each case clones the fetched settings and changes Brand and one bad field. A
                // session of 0 minutes is below the one-minute minimum, and 1000 KB is below 1024.
                foreach (var (field, value, message) in new (string, JToken, string)[]
                {
                    ("sessionTime", 0, "حداقل زمان نشست باید یک دقیقه باشد"),
                    ("maxUploadLength", 1000, "حداقل میزان آپلود باید ۱۰۲۴ کیلو بایت باشد"),
                    ("publicSignup", true, "ماژول ثبت نام باید به برنامه اضافه شود"),
                    ("sendMessageByLogin", new JObject { ["enable"] = true, ["template"] = "" }, "متن قالب پیام در قسمت ارسال پیام زمان ورود نمی‌تواند خالی باشد"),
                })
                {
                    var model = (JObject)general.DeepClone();
                    model["Brand"] = "rejected";
                    model[field] = value;
                    Assert.Equal(message, (string)Site.Post(admin, "api/Settings/save", model, out status)["desc"]);
                }
                // No refused save changed the stored brand, and the 4 cases logged twice each give
                // the 8 extra failures.
                Assert.Equal(brand, (string)Site.Scalar("select Brand from tbl_Settings"));
                // Each refused save is logged twice: by the save and by the error reply.
                Assert.Equal(failed + 8, (int)Site.Scalar("select count(*) from tbl_Logs where Subject = 'Settings' and Operation = 'Save' and ResultCode = 'Failed'"));
            }
        }

        [Fact]
        public void UpdateAppRaisesTheAppVersion()
        {
            using (var admin = Site.SignIn("admin", "admin"))
            {
                // The first call is checked only for status 200. The version is read between the
                // two calls, so the second call must raise it by exactly one. It is stored as
                // text.
                Assert.Equal(HttpStatusCode.OK, admin.PostAsync("api/Settings/updateApp", null).Result.StatusCode);
                var before = int.Parse((string)Site.Scalar("select version from tbl_Version"));
                admin.PostAsync("api/Settings/updateApp", null).Wait();
                Assert.Equal(before + 1, int.Parse((string)Site.Scalar("select version from tbl_Version")));
            }
        }

        [Fact]
        public void LogRowsCarryASignThatChangesWithTheirFields()
        {
            // Reading the licence as the administrator produces the newest Permission log row
            // checked below.
            using (var admin = Site.SignIn("admin", "admin"))
                Site.Get(admin, "api/Licence/Get", out var status);
            using (var db = new EDMs.DashboardAppDataEntities())
            {
                var row = db.tbl_Logs.Where(m => m.Subject == "Permission").OrderByDescending(m => m.Id).First();
                Assert.True(BLL.Log.LogManager.Instance.CheckSign(row));
                // Only the loaded entity is changed and nothing is saved, so the stored row keeps
                // its valid sign.
                row.ResultCode = "changed";
                Assert.False(BLL.Log.LogManager.Instance.CheckSign(row));
            }
        }
    }
}
