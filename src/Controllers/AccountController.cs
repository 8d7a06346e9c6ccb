/*
 * Handles web sign-in. The password form and the CAS flow both run checkUser first and finish in
 * signIn, which sends the login notice, issues the forms-authentication cookie from GetCookie,
 * registers the online user and records the login. LogOff deletes the user's tbl_Sessions rows,
 * drops the online entry tied to the current cookie, and ends the forms ticket and the session.
 * Refusals are logged through LogManager and shown on the Login view through ViewBag.Error, with
 * ReturnUrl kept for the next attempt.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Xml.Linq;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace Sadaf.Controllers
{
    /// <summary>
    /// The web sign-in: the login page, CAS sign-in, log-off, and the forms-authentication cookie
    /// that the API's mobile login also uses.
    /// </summary>
    public class AccountController : Controller
    {
        /// <summary>
        /// Shows the login form and keeps the return address for the post.
        /// </summary>
        [HttpGet, AllowAnonymous]
        public ActionResult Login(string ReturnUrl)
        {
            ViewBag.ReturnUrl = ReturnUrl;
            return View();
        }

        [HttpPost, AllowAnonymous]
        public async Task<ActionResult> Login(string username, string password, string ReturnUrl)
        {
            // The route info takes the typed username before the user is looked up, so every log
            // entry of this attempt names it even when no such user exists.
            var routeInfo = LogManager.GetRouteInfo(this);
            routeInfo.username = username;
            var user = Users.getUserByUsername(username);

            // checkUser runs before the password is checked, so an expired or inactive account
            // gets its own message. An unknown user passes it and is left to Verify.
            var error = await checkUser(user, routeInfo, "Web Mode");
            if (error == null)
            {
                var validation = Users.Verify(username, password, null, routeInfo);
                // The log entry holds the username, the validation result and the mode; the
                // password is not part of the logged object.
                await LogManager.Instance.LogAsync(routeInfo, "Users", "VerifyPassword", validation.IsValid ? "Ok" : "Failed", null, JsonConvert.SerializeObject(new { username, Validation = validation, Mode = "web" }));
                if (validation.IsValid)
                    return await signIn(user, routeInfo, ReturnUrl, "Web Mode");
                // A wrong password is recorded as a failed login in the history, and Verify's
                // error is shown on the form.
                LoginHistoryManager.AddHistory(routeInfo, username, false);
                error = validation.Error;
            }
            // The username is kept so the form comes back filled in.
            ViewBag.ReturnUrl = ReturnUrl;
            ViewBag.username = username;
            ViewBag.Error = error;
            return View();
        }

        /// <summary>
        /// Sign-in through the CAS server of appSettings "CasServer": without a ticket the browser
        /// goes there; with one, the ticket is validated (CAS 2.0 serviceValidate) and the CAS
        /// user, who must exist here, is signed in.
        /// </summary>
        [AllowAnonymous]
        public async Task<ActionResult> LoginCas(string ticket, string ReturnUrl)
        {
            // Without a CasServer setting, CAS sign-in is off and the normal login page is used. A
            // trailing slash is trimmed so the paths below join with a single slash.
            var cas = ConfigurationManager.AppSettings["CasServer"]?.TrimEnd('/');
            if (string.IsNullOrEmpty(cas))
                return RedirectToAction("Login", new { ReturnUrl });
            // The service address is this action's absolute URL with ReturnUrl. It is sent both in
            // the login redirect and in the validation call, since CAS checks the ticket against
            // the service it was issued for.
            var service = Url.Action("LoginCas", "Account", new { ReturnUrl }, Request.Url.Scheme);
            if (string.IsNullOrEmpty(ticket))
                return Redirect(cas + "/login?service=" + Uri.EscapeDataString(service));

            string xml;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                xml = client.DownloadString(cas + "/serviceValidate?service=" + Uri.EscapeDataString(service) + "&ticket=" + Uri.EscapeDataString(ticket));
            // A successful CAS reply holds the name in the user element of the CAS namespace; a
            // failure reply has none, so username stays null.
            var username = XDocument.Parse(xml).Descendants(XName.Get("user", "http://www.yale.edu/tp/cas")).FirstOrDefault()?.Value;

            var routeInfo = LogManager.GetRouteInfo(this);
            routeInfo.username = username;
            var user = Users.getUserByUsername(username);
            // A CAS name with no user row here is refused with a fixed message. A known user faces
            // the same checks as the password form.
            var error = user == null ? "ورود از طریق CAS ناموفق بود" : await checkUser(user, routeInfo, "CAS Mode");
            if (error == null)
                return await signIn(user, routeInfo, ReturnUrl, "CAS Mode");

            // Every refusal on this path is logged here, including those checkUser has already
            // logged.
            await LogManager.Instance.LogAsync(routeInfo, "Account", "Login", "Failed", null, JsonConvert.SerializeObject(new { username, Mode = "CAS Mode", ErrorMessage = error }));
            ViewBag.ReturnUrl = ReturnUrl;
            ViewBag.Error = error;
            return View("Login");
        }

        [AllowAnonymous]
        public async Task<ActionResult> LogOff()
        {
            // The user comes from the current identity. With no signed-in user, only the sign-out
            // and redirect happen.
            var user = Users.getUserByUsername(User.Identity.Name);
            var routeInfo = LogManager.GetRouteInfo(this);
            if (user != null)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    // Every stored session of the user is removed, not only this browser's.
                    db.tbl_Sessions.RemoveRange(db.tbl_Sessions.Where(s => s.UserId == user.Id));
                    db.SaveChanges();
                }
                // The online entry is looked up by the current forms cookie's value, read before
                // SignOut runs.
                OnlineUsersHelper.kickOnLogout(user.Id, Request.Cookies[FormsAuthentication.FormsCookieName]?.Value);
            }
            FormsAuthentication.SignOut();
            // Session can be null when session state is off, hence the conditional call.
            Session?.Abandon();
            if (user != null)
                await LogManager.Instance.LogAsync(routeInfo, "Users", "Logoff", "Ok", user.Username, JsonConvert.SerializeObject(new { Mode = "Web" }));
            return RedirectToAction("Login");
        }

        /// <summary>
        /// The forms-authentication cookie of a sign-in; its ticket lasts the user's sessionTime
        /// or else the setting's (minutes) and carries userCookie, with a Session of its own, as
        /// its UserData.
        /// </summary>
        public static HttpCookie GetCookie(security_Users user, bool isPersistent, UserCookie userCookie, bool httpOnly = true)
        {
            // now is taken once so the ticket's issue time and its expiry are based on the same
            // instant.
            var now = DateTime.Now;
            // sessionTime is in minutes. A user's own value counts only when above zero; null or
            // zero falls back to the general setting.
            var minutes = user.sessionTime > 0 ? user.sessionTime.Value : GeneralSetting.GetInstance(false).sessionTime;
            // int.MaxValue (a published link's guest) would pass DateTime's range.
            var expiration = now.AddMinutes(Math.Min(minutes, (DateTime.MaxValue.AddYears(-1) - now).TotalMinutes));
            // Each cookie gets a fresh 24-character Session, written into the caller's userCookie
            // too. In signIn that same object is then handed to OnlineUsersHelper.add, so both
            // carry the same Session.
            userCookie.Session = CommonUtils.RandomString(24);
            // UserData is the encoded userCookie, so the Session set above travels inside the
            // encrypted ticket.
            var ticket = new FormsAuthenticationTicket(1, user.Username, now, expiration, isPersistent,
                userCookie.Encode(), FormsAuthentication.FormsCookiePath);
            // HttpOnly is on unless the caller turns it off, and Secure follows
            // FormsAuthentication's requireSSL setting.
            var cookie = new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket))
            {
                HttpOnly = httpOnly,
                Path = FormsAuthentication.FormsCookiePath,
                Secure = FormsAuthentication.RequireSSL
            };
            // Only a persistent cookie gets Expires. Otherwise it lasts for the browser session,
            // while the ticket inside still ends at expiration.
            if (isPersistent)
                cookie.Expires = expiration;
            return cookie;
        }

        /// <summary>
        /// The checks before the password, as the mobile login makes them: the row's integrity
        /// (with the licence's SecurityCert), the account's expiry and that it is active. Null
        /// when they pass.
        /// </summary>
        private async Task<string> checkUser(security_Users user, LogManager.RouteInfo routeInfo, string mode)
        {
            // The integrity check runs only when the licence sets SecurityCert. A failed signature
            // refuses the login only when integrityFailActions contains 0; otherwise the checks go
            // on.
            if (ClientLicenseManager.GetInstance(false).License.SecurityCert)
                if (user != null && !Integrity.Instance.CheckSign(user, routeInfo))
                    if (GeneralSetting.GetInstance(false).integrityFailActions?.Contains(0) ?? false)
                        return "کاربر به طور غیر مجاز تغییر کرده است";

            // A null ExpireTime compares false here, so such an account is never treated as
            // expired.
            if (user != null && user.ExpireTime < DateTime.Now)
            {
                var pc = new System.Globalization.PersianCalendar();
                var expireT = user.ExpireTime ?? DateTime.Now;
                // The expiry date is shown in the Persian calendar as year/month/day, with month
                // and day padded to two digits.
                var expireDate = string.Format("{0}/{1:00}/{2:00}", pc.GetYear(expireT), pc.GetMonth(expireT), pc.GetDayOfMonth(expireT));
                string msg = string.Format("اعتبار نام کاربری شما در تاریخ {0} تمام شده است ", expireDate);
                await LogManager.Instance.LogAsync(routeInfo, "Account", "Login", "Failed", null, JsonConvert.SerializeObject(new { user.Username, Mode = mode, ErrorMessage = msg }));
                try
                {
                    // The failed-login notice is sent before the expiry message is returned.
                    GeneralSetting.SendMessageByLogin.SendMessage(user, GeneralSetting.Login.SMSLogin.Failed, routeInfo, msg);
                }
                catch (Exception ex)
                {
                    // The page shows the expiry, not the gateway's failure.
                    BLL.Process.Debugger.LogException(ex);
                }
                return msg;
            }

            if (user != null && user.State == Users.State_Inactive)
            {
                // An inactive account is logged and refused with the shared Users.InactiveError
                // text.
                await LogManager.Instance.LogAsync(routeInfo, "Account", "Login", "Failed", null, JsonConvert.SerializeObject(new { user.Username, Mode = mode, ErrorMessage = Users.InactiveError }));
                return Users.InactiveError;
            }
            // Null also covers a null user, whose refusal is left to the caller.
            return null;
        }

        /// <summary>
        /// Completes a sign-in that has passed its checks. The success notice is sent first; if
        /// sending throws, no cookie is issued, the failure is logged, and the exception's message
        /// is shown on the login view.
        /// </summary>
        private async Task<ActionResult> signIn(security_Users user, LogManager.RouteInfo routeInfo, string returnUrl, string mode)
        {
            try
            {
                GeneralSetting.SendMessageByLogin.SendMessage(user, GeneralSetting.Login.SMSLogin.Successful, routeInfo, null);
            }
            catch (Exception ex)
            {
                await LogManager.Instance.LogAsync(routeInfo, "Account", "Login", "Failed", "Web", JsonConvert.SerializeObject(new { user.Username, Mode = mode, ErrorMessage = ex.Message }));
                ViewBag.ReturnUrl = returnUrl;
                ViewBag.Error = ex.Message;
                return View("Login");
            }

            // The cookie data records the route-info hash, the user's id, name and type, and marks
            // this as a web login rather than a mobile one.
            var newSession = new UserCookie
            {
                IsMobile = false,
                RouteInfoHash = routeInfo.GetHash(),
                Name = user.Username,
                UserId = user.Id,
                UserType = user.Type
            };
            // A web sign-in's cookie is never persistent here.
            Response.Cookies.Add(GetCookie(user, false, newSession));
            // With SecurityCert, a second cookie with its own random 24-character value is added
            // beside the forms cookie.
            if (ClientLicenseManager.GetInstance(false).License.SecurityCert)
                Response.Cookies.Add(new HttpCookie("sadaf-session-id", CommonUtils.RandomString(24)));

            OnlineUsersHelper.add(newSession, routeInfo.agent, user, UserLoginType.Web, routeInfo);
            await LogManager.Instance.LogAsync(routeInfo, "Account", "Login", "Ok", "Web", JsonConvert.SerializeObject(new { user.Username, Mode = mode, RouteInfo = routeInfo }));
            LoginHistoryManager.AddHistory(routeInfo, user.Username, true);
            // Only a local ReturnUrl is followed; any other, or none, sends the user to the site
            // root.
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
        }
    }
}
