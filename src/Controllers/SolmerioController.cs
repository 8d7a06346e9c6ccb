/*
 * Builds the signed-in dashboard pages and the anonymous published form and dashboard pages. Most
 * signed-in actions resolve the user from the forms-authentication name and send them to log off,
 * login or their profile when needed. They then fill ViewBag with profile, language, brand, theme,
 * cookie flags, default dashboard and license data before picking a view. Theme choice follows one
 * precedence chain in setTheme, with an inline copy in Print. The published-page actions sign in a
 * per-publication guest when there is no visitor or the visitor is a system user, and the two
 * boolean fields pick the view variant each action returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using Sadaf.Controllers;

namespace Web.Controllers
{
    public class SolmerioController : Controller
    {
        /// <summary>
        /// When true (and dualBoot is false, for Index and Management), actions return their
        /// webpack view variants such as "index-t3", "print-v2", "main-v2", "Form-v2" and
        /// "Dashboard-v2" instead of the default views.
        /// </summary>
        private bool useWebpack = true;
        /// <summary>
        /// When true, Index and Management return their newest views ("index-t4", "management-v3")
        /// before useWebpack is checked. The same value is also passed to the view.
        /// </summary>
        private bool dualBoot = true;
        
        public ActionResult react()
        {
            return View();
        }

        /// <summary>
        /// Decides whether a signed-in user may see a full page. A null user yields null, meaning
        /// no redirect, and so does a user who needs no change; callers return any non-null result
        /// at once.
        /// </summary>
        private RedirectResult needRedirectProfile(security_Users user)
        {
            if (user == null)
                return null;

            // System users are sent to the login page instead of getting a normal page.
            if (user.Type == (int)BLL.Security.Users.UserTypes.SystemUser)
                return this.Redirect(this.Url.Action("Login", "Account"));

            // Profile-only users and users forced to change their password go to the profile page;
            // with ForceChangePass the Url.Action result gets "/#/changepass" appended, otherwise
            // only "/".
            if (user.State == BLL.Security.Users.State_JustProfile || user.ForceChangePass)
                return this.Redirect(this.Url.Action("Index", "profile") + "/" + (user.ForceChangePass ? "#/changepass" : ""));

            return null;
        }

        /// <summary>
        /// Main signed-in page. A positive id is read as a main-menu row whose Detail may carry a
        /// theme that overrides the user's own; such an id must name an existing row, since the row
        /// is read without a null check.
        /// </summary>
        public ActionResult Index(int id = 0)
        {
            security_Users _user;
            // An empty or missing identity name, a user not found, or a lookup that throws all
            // lead to LogOff rather than an error page.
            if (User.Identity == null || string.IsNullOrEmpty(User.Identity.Name))
                return RedirectToAction("LogOff", "Account");
            else
            {
                try
                {
                    _user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                    if (_user == null)
                        return RedirectToAction("LogOff", "Account");
                }
                catch (Exception)
                {
                    return RedirectToAction("LogOff", "Account");
                }
            }

            // The profile check runs only after the user is known to exist, so
            // needRedirectProfile's null branch is not reached here.
            RedirectResult result = needRedirectProfile(_user);
            if (result != null)
                return result;

            // getDefaultPage returns an indexable pair: position 0 becomes defaultId and position
            // 1 appId; appId may be replaced by TempData further down.
            var defaultPage = BLL.Security.Users.getDefaultPage(_user);
            ViewBag.defaultId = defaultPage[0];
            ViewBag.appId = defaultPage[1];
            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];

            // The user's Detail text is decoded once and reused for the profile, digits, language
            // and theme settings below.
            var detail = BLL.Security.Users.UsersDetail.Decode(_user.Detail);
            ViewBag.UserProfile = detail; //بازگرداندن مشخصات لازم کاربر
            ViewBag.englishDigit = detail.englishDigit ?? false; //نمایش اعداد لاتین
            ViewBag.arrangePer = BLL.Security.Permissions.HasFunctionalPermission(Permission_FunctionalInterface.ChangeLog, User.Identity.Name, null); //دسترسی مدیریت مرتب سازی داشبورد اصلی

            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var settings = BLL.Process.Settings.GetSettings(db);
            // Right-to-left is chosen only when Language is null or 0; for example, Language 1
            // gives isRtl false.
            ViewBag.isRtl = 0 == (detail.Language ?? 0);
            ViewBag.lang = detail.Language;
            ViewBag.Title = settings.Brand;


            int themeId = 0;
            // With id 0 (the default), themeId stays 0 and setTheme falls back to the user's and
            // role's themes; a menu whose decoded detail is null also gives 0.
            if (id > 0)
            {
                MainMenuModel menuDetail = BLL.Process.MainMenu.Detail.Decode(db.tbl_MainMenus.Find(id).Detail);
                themeId = menuDetail?.theme ?? 0;
            }
            // setTheme writes ViewBag.theme only when a positive theme id results.
            setTheme(ViewBag, db, detail, _user, themeId);


            // Reads flags stored in the forms-authentication cookie's UserData; the cookie must be
            // present in the request, as its Value is read directly.
            var userCookie = UserCookie.DecodeUserData(FormsAuthentication.Decrypt(Request.Cookies[FormsAuthentication.FormsCookieName].Value).UserData);
            ViewBag.isLoginByLink = userCookie.IsLoginByLink ?? false;
            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];
            ViewBag.noframe = userCookie.NoFrame;
            ViewBag.userVariable = TempData["userVariable"];

            // Takes the first settings row; First throws if the settings table is empty.
            ViewBag.customChartVersion = db.tbl_Settings.First().CustomChartVersion;


            // -1 means no default dashboard. It stays -1 when no role has a non-empty Detail or
            // when parsing FirstMenuId fails, since the catch swallows every exception.
            var defaultDashboard = -1;
            try
            {
                var user2 = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                if (_user != null)
                {
                    // Only the first role with a non-empty Detail is used; later roles are ignored
                    // even if they also name a first menu.
                    security_Roles active = _user.security_Roles.Where(m => !string.IsNullOrEmpty(m.Detail)).FirstOrDefault();
                    if (active != null)
                    {
                        // FirstMenuId must parse as an int; a role detail with FirstMenuId "12"
                        // gives defaultDashboard 12, while a non-numeric value throws and leaves
                        // -1.
                        defaultDashboard = int.Parse(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<BLL.Security.RoleDetail>(active.Detail).FirstMenuId);
                    }
                }
            }
            catch { }
            // A default dashboard placed in TempData by an earlier request takes precedence over
            // the role-derived value.
            ViewBag.defaultDashboard = TempData["defaultDashboard"] ?? defaultDashboard;
            // A non-empty defaultApp in TempData overrides the appId from getDefaultPage; an empty
            // string leaves it unchanged.
            if (!string.IsNullOrEmpty(TempData["defaultApp"]?.ToString()))
                ViewBag.appId = TempData["defaultApp"];

            // With no license manager instance or no license, CommentOnChart falls back to false.
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance()?.License;
            ViewBag.CommentOnChart = license?.CommentOnChart ?? false;


            // An empty CDN list is supplied when none is configured, so the view can iterate items
            // without null checks.
            ViewBag.cdn = GeneralSetting.GetInstance().cdn ?? new GeneralSetting.CDN { items = new List<GeneralSetting.CDN.CdnItem>() };
            ViewBag.license = BLL.ApplicationLicense.ClientLicenseManager.getSerializedForUi();

            var setting = GeneralSetting.GetInstance();
            // The support block is shown only when a support link is set; title and description
            // are passed through as they are.
            ViewBag.hasSupport = !string.IsNullOrEmpty(setting.supportLink);
            ViewBag.supportLink = setting.supportLink;
            ViewBag.supportTitle = setting.supportTitle;
            ViewBag.supportDesc = setting.supportDesc;

            ViewBag.dualBoot = dualBoot;

            // Order of precedence: dualBoot, then useWebpack, then the oldest view.
            if (dualBoot)
                return View("index-t4");
            // Reached only when dualBoot is false.
            return useWebpack ? View("index-t3") : View("index-t2");
        }



        /// <summary>
        /// Print page. It repeats Index's setup but resolves the theme inline, with the same
        /// precedence as setTheme minus any menu-level theme, and skips the profile redirect check.
        /// </summary>
        public ActionResult Print()
        {
            security_Users _user;
            if (User.Identity == null || string.IsNullOrEmpty(User.Identity.Name))
                return RedirectToAction("LogOff", "Account");
            else
            {
                try
                {
                    _user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                    if (_user == null)
                        return RedirectToAction("LogOff", "Account");
                }
                catch (Exception)
                {
                    return RedirectToAction("LogOff", "Account");
                }
            }

            var defaultPage = BLL.Security.Users.getDefaultPage(_user);
            ViewBag.defaultId = defaultPage[0];
            ViewBag.appId = defaultPage[1];
            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];

            var detail = BLL.Security.Users.UsersDetail.Decode(_user.Detail);
            ViewBag.UserProfile = detail; //بازگرداندن مشخصات لازم کاربر
            ViewBag.englishDigit = detail.englishDigit ?? false; //نمایش اعداد لاتین
            ViewBag.arrangePer = BLL.Security.Permissions.HasFunctionalPermission(Permission_FunctionalInterface.ChangeLog, User.Identity.Name, null); //دسترسی مدیریت مرتب سازی داشبورد اصلی

            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var settings = BLL.Process.Settings.GetSettings(db);
            ViewBag.isRtl = 0 == (detail.Language ?? 0);
            ViewBag.lang = detail.Language;
            ViewBag.Title = settings.Brand;


            int themeId = 0;
            // The user's own positive theme wins; otherwise the theme comes from a role.
            if (detail.theme > 0)
                themeId = detail.theme;
            else
            {
                // A positive mainRole is looked up by id; otherwise the user's first role is used,
                // and that may be null.
                var role = (detail.mainRole > 0) ? db.security_Roles.Find(detail.mainRole) : _user.security_Roles.FirstOrDefault();
                // When URL-based roles are enabled, a role mapped to the current host replaces the
                // role chosen above.
                if (detail.urlbaseActiveRole?.enable == true)
                {
                    // The host is lowercased before comparing, so a request to "Example.com"
                    // matches an item whose host is "example.com" but not one stored as
                    // "Example.com".
                    var host = ControllerContext.HttpContext.Request.Url.Host?.ToLower();
                    var hostRole = detail.urlbaseActiveRole?.items?.FirstOrDefault(m => m.host == host);
                    if (hostRole?.role > 0)
                        role = db.security_Roles.Find(hostRole.role);
                }
                // activeTheme of the chosen role's decoded detail; role may be null here, so
                // Decode receives null.
                themeId = RoleDetail.Decode(role?.Detail).activeTheme;
            }

            // A missing theme row yields an empty JSON object, so ViewBag.theme is a ThemeModel
            // with default values rather than null.
            if (themeId > 0)
            {
                var theme = db.tbl_Themes.Find(themeId);

                ViewBag.theme = JsonConvert.DeserializeObject<BLL.Process.ThemeModel>(theme?.Detail ?? "{}");
            }


            // As in Index, the forms cookie must be present; its flags drive isLoginByLink and
            // noframe.
            var userCookie = UserCookie.DecodeUserData(FormsAuthentication.Decrypt(Request.Cookies[FormsAuthentication.FormsCookieName].Value).UserData);
            ViewBag.isLoginByLink = userCookie.IsLoginByLink ?? false;
            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];
            ViewBag.noframe = userCookie.NoFrame;
            ViewBag.userVariable = TempData["userVariable"];

            ViewBag.customChartVersion = db.tbl_Settings.First().CustomChartVersion;


            var defaultDashboard = -1;
            try
            {
                var user2 = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                if (_user != null)
                {
                    security_Roles active = _user.security_Roles.Where(m => !string.IsNullOrEmpty(m.Detail)).FirstOrDefault();
                    if (active != null)
                    {
                        defaultDashboard = int.Parse(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<BLL.Security.RoleDetail>(active.Detail).FirstMenuId);
                    }
                }
            }
            catch { }
            ViewBag.defaultDashboard = TempData["defaultDashboard"] ?? defaultDashboard;
            if (!string.IsNullOrEmpty(TempData["defaultApp"]?.ToString()))
                ViewBag.appId = TempData["defaultApp"];

            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance()?.License;
            ViewBag.CommentOnChart = license?.CommentOnChart ?? false;


            ViewBag.cdn = GeneralSetting.GetInstance().cdn ?? new GeneralSetting.CDN { items = new List<GeneralSetting.CDN.CdnItem>() };
            ViewBag.license = BLL.ApplicationLicense.ClientLicenseManager.getSerializedForUi();

            // Print has no dualBoot branch; only useWebpack picks between "print-v2" and the
            // default view.
            return useWebpack ? View("print-v2") : View();
        }

        /// <summary>
        /// Management page: same user checks, profile, language and theme as Index (no menu theme),
        /// without default dashboard or support data.
        /// </summary>
        public ActionResult Management()
        {
            // Unlike Index, an empty identity name is not checked first; a lookup that finds
            // nobody sends the user to LogOff.
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            if (user == null)
                return RedirectToAction("LogOff", "Account");


            RedirectResult result = needRedirectProfile(user);
            if (result != null)
                return result;


            var detail = BLL.Security.Users.UsersDetail.Decode(user.Detail);
            ViewBag.UserProfile = detail; //بازگرداندن مشخصات لازم کاربر
            ViewBag.englishDigit = detail.englishDigit ?? false; //نمایش اعداد لاتین
            ViewBag.arrangePer = BLL.Security.Permissions.HasFunctionalPermission(Permission_FunctionalInterface.ChangeLog, User.Identity.Name, null); //دسترسی مدیریت مرتب سازی داشبورد اصلی

            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var settings = BLL.Process.Settings.GetSettings(db);
            ViewBag.isRtl = 0 == (detail.Language ?? 0);
            ViewBag.lang = detail.Language;
            ViewBag.Title = settings.Brand;
            // No appThemeId is passed, so the chain starts at the user's own theme.
            setTheme(ViewBag, db, detail, user);

            var userCookie = UserCookie.DecodeUserData(FormsAuthentication.Decrypt(Request.Cookies[FormsAuthentication.FormsCookieName].Value).UserData);
            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];
            ViewBag.noframe = userCookie.NoFrame;

            ViewBag.customChartVersion = db.tbl_Settings.First().CustomChartVersion;
            ViewBag.cdn = GeneralSetting.GetInstance().cdn ?? new GeneralSetting.CDN { items = new List<GeneralSetting.CDN.CdnItem>() };
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance()?.License;
            ViewBag.license = BLL.ApplicationLicense.ClientLicenseManager.getSerializedForUi();

            ViewBag.dualBoot = dualBoot;

            // Precedence matches Index: dualBoot, then useWebpack, then the plain "management"
            // view.
            if (dualBoot)
                return View("management-v3");
            if (useWebpack)
                return View("management-v2");

            return View("management");
        }

        public ActionResult OKR()
        {
            return View();
        }

        /// <summary>
        /// Help page: needs an existing user who passes the profile check; only profile, language
        /// and brand data are set.
        /// </summary>
        public ActionResult Help()
        {
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            if (user == null)
                return RedirectToAction("LogOff", "Account");


            RedirectResult result = needRedirectProfile(user);
            if (result != null)
                return result;


            var detail = BLL.Security.Users.UsersDetail.Decode(user.Detail);
            ViewBag.UserProfile = detail; //بازگرداندن مشخصات لازم کاربر
            ViewBag.englishDigit = detail.englishDigit ?? false; //نمایش اعداد لاتین
            ViewBag.arrangePer = BLL.Security.Permissions.HasFunctionalPermission(Permission_FunctionalInterface.ChangeLog, User.Identity.Name, null); //دسترسی مدیریت مرتب سازی داشبورد اصلی


            // A fresh data context is created just to read settings for the brand title.
            var settings = BLL.Process.Settings.GetSettings(new EDMs.DashboardAppDataEntities());
            ViewBag.isRtl = 0 == (detail.Language ?? 0);
            ViewBag.lang = detail.Language;
            ViewBag.Title = settings.Brand;

            return View();
        }


        /// <summary>
        /// Renders a form page for a signed-in user; id is bound but not used in the action body.
        /// Unlike Help, no profile redirect check runs.
        /// </summary>
        public ActionResult FormRender(int id)
        {
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            if (user == null)
                return RedirectToAction("LogOff", "Account");


            var detail = BLL.Security.Users.UsersDetail.Decode(user.Detail);
            ViewBag.UserProfile = detail; //بازگرداندن مشخصات لازم کاربر
            ViewBag.englishDigit = detail.englishDigit ?? false; //نمایش اعداد لاتین
            ViewBag.arrangePer = BLL.Security.Permissions.HasFunctionalPermission(Permission_FunctionalInterface.ChangeLog, User.Identity.Name, null); //دسترسی مدیریت مرتب سازی داشبورد اصلی


            var settings = BLL.Process.Settings.GetSettings(new EDMs.DashboardAppDataEntities());
            ViewBag.isRtl = 0 == (detail.Language ?? 0);
            ViewBag.lang = detail.Language;
            ViewBag.Title = settings.Brand;

            return View();
        }

        /// <summary>
        /// Stores the full-screen preference in the user's encoded Detail and answers with a JSON
        /// success value.
        /// </summary>
        public ActionResult ToggleFullScreen(bool IsFullScreen)
        {
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            // The user is read through the security layer and must exist, since Detail is read
            // without a null check.
            var userDetail = BLL.Security.Users.UsersDetail.Decode(user.Detail);

            userDetail.IsFullScreen = IsFullScreen;
            var encodedUserDetail = BLL.Security.Users.UsersDetail.Encode(userDetail);
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            // The row is fetched again through a new context so the change is tracked by the
            // context that saves it.
            db.security_Users.Find(user.Id).Detail = encodedUserDetail;
            db.SaveChanges();

            return Json(new BLL.Process.mdl_ReturnValue<bool>(true));
        }




        /// <summary>
        /// Open to anonymous callers and accepts both GET and POST; msg is shown as given.
        /// </summary>
        [AllowAnonymous, AcceptVerbs(HttpVerbs.Get | HttpVerbs.Post)]//AllowAnonymous به دلیل اضافه شدن کد قبل و بعد از کالبک
        public ActionResult Error(string msg)
        {
            ViewBag.msg = msg;

            return View();
        }

        /// <summary>
        /// Public entry for a published form, addressed by its URL key. OutputCache with zero
        /// duration stops the response from being reused from cache across visitors.
        /// </summary>
        [AllowAnonymous, OutputCache(Duration = 0)]
        public ActionResult Form(string id)
        {
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            // The URL key is compared without regard to case, so "Sales" and "sales" find the same
            // published form; the first match is used.
            var publishedForm = db.tbl_PublishForm.FirstOrDefault(m => m.Url.Equals(id, StringComparison.InvariantCultureIgnoreCase));
            // A missing or disabled publication returns a plain text message instead of a view.
            if (publishedForm == null || !publishedForm.Enable)
                return Content("آدرس صفحه داشبورد عوض شده یا از حالت انتشار خارج شده است");

            ViewBag.id = publishedForm.FormId;

            // Real, non-system users keep their own identity; anonymous visitors and system users
            // are signed in as the publication's guest.
            var _user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            if (_user == null || _user.Type == (int)BLL.Security.Users.UserTypes.SystemUser)
            {
                //با guest یک کاربر مهمان لاگین میگیریم
                var guest = BLL.Security.Users.getUserByUserId(publishedForm.AlternateSystemUser);
                if (guest == null)
                    return Content("یک کاربر با عنوان Guest ایجاد کرده و دسترسی‌های مورد نظر خود را به آن بدهید");
                else
                {
                    // Route information for the current request is rebound to the guest's username
                    // and hashed into the cookie data.
                    BLL.Log.LogManager.RouteInfo route = BLL.Log.LogManager.GetRouteInfo(this);
                    route.username = guest.Username;
                    BLL.Security.UserCookie userCookie = new BLL.Security.UserCookie()
                    {
                        IsLoginByLink = true,
                        NoFrame = false,
                        RouteInfoHash = route.GetHash(),
                        Name = guest.Username,
                        UserId = guest.Id,
                        UserType = guest.Type
                    };
                    // Set on the guest object before GetCookie, which receives that object when
                    // building the cookie; int.MaxValue is the largest int value.
                    guest.sessionTime = int.MaxValue;
                    // The false argument and the UserCookie data are passed through to the account
                    // controller's cookie builder.
                    HttpCookie cookie = Sadaf.Controllers.AccountController.GetCookie(guest, false, userCookie);
                    Response.Cookies.Add(cookie);
                    // A separate session cookie is issued holding a random 24-character string.
                    Response.Cookies.Add(new HttpCookie("solmerio-session-id", BLL.Process.CommonUtils.RandomString(24, true, true)));
                    // Replacing the current principal makes the guest the signed-in user for the
                    // rest of this request, before the browser sends the new cookie back.
                    System.Web.HttpContext.Current.User = new System.Web.Security.RolePrincipal(new System.Web.Security.FormsIdentity(System.Web.Security.FormsAuthentication.Decrypt(cookie.Value)));
                }
            }


            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];

            // Language and brand come from the global settings, not from a user profile.
            var setting = BLL.Process.Settings.GetSettings(db);
            ViewBag.isRtl = 0 == (setting.Language ?? 0);
            ViewBag.lang = setting.Language;
            ViewBag.Title = setting.Brand;

            ViewBag.cdn = GeneralSetting.GetInstance().cdn ?? new GeneralSetting.CDN { items = new List<GeneralSetting.CDN.CdnItem>() };
            ViewBag.license = BLL.ApplicationLicense.ClientLicenseManager.getSerializedForUi();

            // The form id for the view is the publication's FormId, set earlier in ViewBag.id.
            return useWebpack ? View("Form-v2") : View();
        }



        /// <summary>
        /// Public entry for a published dashboard, with the same guest sign-in flow as Form.
        /// </summary>
        [AllowAnonymous, OutputCache(Duration = 0)]
        public ActionResult Dashboard(string id)
        {
            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            // Case-insensitive match on the URL key, as in Form.
            var publishedDashboard = db.tbl_PublishDashboard.FirstOrDefault(m => m.Url.Equals(id, StringComparison.InvariantCultureIgnoreCase));
            // Unlike Form, a missing or disabled publication throws instead of returning a
            // message.
            if (publishedDashboard == null || !publishedDashboard.Enable)
                throw new Exception("");

            ViewBag.id = publishedDashboard.Id;

            var _user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            if (_user == null || _user.Type == (int)BLL.Security.Users.UserTypes.SystemUser)
            {
                //با guest یک کاربر مهمان لاگین میگیریم
                var guest = BLL.Security.Users.getUserByUserId(publishedDashboard.AlternateSystemUser);
                if (guest == null)
                    throw new Exception("");
                else
                {
                    BLL.Log.LogManager.RouteInfo route = BLL.Log.LogManager.GetRouteInfo(this);
                    route.username = guest.Username;
                    BLL.Security.UserCookie userCookie = new BLL.Security.UserCookie()
                    {
                        IsLoginByLink = true,
                        NoFrame = false,
                        RouteInfoHash = route.GetHash(),
                        Name = guest.Username,
                        UserId = guest.Id,
                        UserType = guest.Type
                    };
                    guest.sessionTime = int.MaxValue;
                    HttpCookie cookie = Sadaf.Controllers.AccountController.GetCookie(guest, false, userCookie);
                    Response.Cookies.Add(cookie);
                    Response.Cookies.Add(new HttpCookie("solmerio-session-id", BLL.Process.CommonUtils.RandomString(24, true, true)));
                    System.Web.HttpContext.Current.User = new System.Web.Security.RolePrincipal(new System.Web.Security.FormsIdentity(System.Web.Security.FormsAuthentication.Decrypt(cookie.Value)));
                }
            }


            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];

            var setting = BLL.Process.Settings.GetSettings(db);
            // appId follows menu, first category link, category, main menu id; a menu with no
            // category link gives null. The menu row itself must exist.
            ViewBag.appId = db.tbl_Menus.Find(publishedDashboard.MenuId).tbl_Menu_MenuCategory?.FirstOrDefault()?.tbl_MenuCategories?.MainMenuId;

            ViewBag.isRtl = 0 == (setting.Language ?? 0);
            ViewBag.lang = setting.Language;
            ViewBag.Title = setting.Brand;
            ViewBag.MenuId = publishedDashboard.MenuId;

            ViewBag.cdn = GeneralSetting.GetInstance().cdn ?? new GeneralSetting.CDN { items = new List<GeneralSetting.CDN.CdnItem>() };

            // ViewBag.id here is the publication's own Id, while ViewBag.MenuId carries the menu
            // it shows.
            return useWebpack ? View("Dashboard-v2") : View();
        }





        /// <summary>
        /// App home page. It requires a non-empty identity and an enabled app setting; when the
        /// setting is off the user is sent to Index instead.
        /// </summary>
        public ActionResult Main()
        {
            security_Users _user;
            if (User.Identity == null || string.IsNullOrEmpty(User.Identity.Name))
                return RedirectToAction("LogOff", "Account");
            else if (!CommonUtils.AppSettings.useApp())
                return RedirectToAction("Index");
            else
            {
                try
                {
                    _user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                    if (_user == null)
                        return RedirectToAction("LogOff", "Account");
                }
                catch (Exception)
                {
                    return RedirectToAction("LogOff", "Account");
                }
            }

            RedirectResult result = needRedirectProfile(_user);
            if (result != null)
                return result;

            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];

            var detail = BLL.Security.Users.UsersDetail.Decode(_user.Detail);
            ViewBag.UserProfile = detail; //بازگرداندن مشخصات لازم کاربر
            ViewBag.arrangePer = BLL.Security.Permissions.HasFunctionalPermission(Permission_FunctionalInterface.ChangeLog, User.Identity.Name, null); //دسترسی مدیریت مرتب سازی داشبورد اصلی

            EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
            var settings = BLL.Process.Settings.GetSettings(db);
            ViewBag.isRtl = 0 == (detail.Language ?? 0);
            ViewBag.lang = detail.Language;
            ViewBag.Title = settings.Brand;


            var userCookie = UserCookie.DecodeUserData(FormsAuthentication.Decrypt(Request.Cookies[FormsAuthentication.FormsCookieName].Value).UserData);
            ViewBag.isLoginByLink = userCookie.IsLoginByLink ?? false;
            ViewBag.ReturnUrlHash = TempData["ReturnUrlHash"];
            ViewBag.noframe = userCookie.NoFrame;
            ViewBag.userVariable = TempData["userVariable"];

            ViewBag.customChartVersion = db.tbl_Settings.First().CustomChartVersion;


            var defaultDashboard = -1;
            try
            {
                var user2 = BLL.Security.Users.getUserByUsername(User.Identity.Name);
                if (_user != null)
                {
                    security_Roles active = _user.security_Roles.Where(m => !string.IsNullOrEmpty(m.Detail)).FirstOrDefault();
                    if (active != null)
                    {
                        defaultDashboard = int.Parse(new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<BLL.Security.RoleDetail>(active.Detail).FirstMenuId);
                    }
                }
            }
            catch { }
            ViewBag.defaultDashboard = TempData["defaultDashboard"] ?? defaultDashboard;
            // No appThemeId is passed, so the theme comes from the user or a role.
            setTheme(ViewBag, db, detail, _user);

            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance()?.License;
            ViewBag.CommentOnChart = license?.CommentOnChart ?? false;

            ViewBag.license = BLL.ApplicationLicense.ClientLicenseManager.getSerializedForUi();

            // Only useWebpack decides between "main-v2" and "main"; dualBoot does not apply here.
            return useWebpack ? View("main-v2") : View("main");
        }


        /// <summary>
        /// Resolves a theme id by precedence: positive appThemeId, then the user's positive theme,
        /// then the active theme of a role chosen by mainRole, host mapping or first role. It
        /// stores the deserialized theme in the controller's ViewBag.
        /// </summary>
        private void setTheme(dynamic viewBag, EDMs.DashboardAppDataEntities db, BLL.Security.Users.UsersDetail detail, security_Users user, int? appThemeId = 0)
        {
            var themeId = 0;
            // A null appThemeId compares as not greater than 0, so it falls through like 0.
            // Example: appThemeId 5 gives 5; appThemeId 0 with detail.theme 3 gives 3.
            if (appThemeId > 0)
                themeId = (int)appThemeId;
            else if (detail.theme > 0)
                themeId = detail.theme;
            else
            {
                // mainRole 7 looks up role 7 directly; mainRole 0 takes the user's first role, or
                // null if they have none.
                var role = (detail.mainRole > 0) ? db.security_Roles.Find(detail.mainRole) : user.security_Roles.FirstOrDefault();
                // Host mapping applies only when URL-based roles are enabled and an item has a
                // positive role; otherwise the role above stands.
                if (detail.urlbaseActiveRole?.enable == true)
                {
                    // Hosts are lowercased before the exact comparison against stored item hosts.
                    var host = ControllerContext.HttpContext.Request.Url.Host?.ToLower();
                    var hostRole = detail.urlbaseActiveRole?.items?.FirstOrDefault(m => m.host == host);
                    if (hostRole?.role > 0)
                        role = db.security_Roles.Find(hostRole.role);
                }
                // A role with no usable detail or activeTheme 0 leaves themeId at 0, and no theme
                // is set.
                themeId = RoleDetail.Decode(role?.Detail).activeTheme;
            }

            // ViewBag.theme is written only when themeId is positive, so pages without a theme get
            // no theme entry.
            if (themeId > 0)
            {
                var theme = db.tbl_Themes.Find(themeId);

                // A theme id with no row or no Detail deserializes "{}", giving a ThemeModel with
                // default values.
                ViewBag.theme = JsonConvert.DeserializeObject<BLL.Process.ThemeModel>(theme?.Detail ?? "{}");
            }

        }
    }
}
