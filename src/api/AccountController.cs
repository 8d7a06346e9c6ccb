/*
 * Exposes mobile login, Authin verifier-code login and logoff endpoints for the API. Both login
 * routes end in loginWithCredential, which checks the license and mobile module, then user
 * integrity, expiry and password, and sends a login message. Only then does it issue the session
 * cookie, register the online user, log and return the profile. The public login refuses the
 * "Hash" password type, so only loginByAuthin can log in with a stored password hash. Logoff
 * deletes the user's session rows, drops the online entry for the forms cookie and blanks that
 * cookie.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Security;
using BLL;
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using Sadaf.Controllers;
using System.Data.SqlClient;


namespace Web.api
{
    public class AccountController : ApiController
    {
        /// <summary>
        /// Login body; type is handed to Users.Verify unchanged, except that login rejects "Hash".
        /// </summary>
        public class Credential
        {
            public string username { get; set; }
            public string pass { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// Body for loginByAuthin; verifier_code is matched against the session column of
        /// tbl_Sessions.
        /// </summary>
        public class AuthinInfo
        {
            public string verifier_code { get; set; }
        }

        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> login([FromBody] Credential info)
        {
            // The comparison ignores case, so "hash" is refused too; a null body or type passes
            // this check.
            if (string.Equals(info?.type, "Hash", StringComparison.OrdinalIgnoreCase))
                throw new SadafException("خطا", "نوع رمز عبور معتبر نیست");

            return await loginWithCredential(info);
        }

        private async Task<IHttpActionResult> loginWithCredential(Credential info)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            var lic = ClientLicenseManager.GetInstance();
            string version;
            try
            {
                using (var dbProject = new DashboardAppDataEntities())
                    version = dbProject.tbl_Version.First().version;
            }
            catch (Exception)
            { }
            // License validity and the mobile module are checked before any user lookup, so an
            // unlicensed server fails for every username.
            if (!lic.Valid)
                throw new SadafException("خطا", "اشکال در جواز استفاده برنامه");

            if (!ClientLicenseManager.GetInstance(false).License.CanUseMobileApp)
                throw new SadafException("خطا", "برای استفاده از واسط موبایل باید «ماژول نرم‌افزار موبایل» را برای سرور برنامه تهیه کنید.");

            var user = Users.getUserByUsername(info.username);
            // The signature check runs only when the license has SecurityCert and the user exists;
            // it rejects the login only if BlockUser is configured, and a null action list counts
            // as not configured.
            if (ClientLicenseManager.GetInstance(false).License.SecurityCert)
                if (user != null && !Integrity.Instance.CheckSign(user, routeInfo))
                    if (GeneralSetting.GetInstance(false).integrityFailActions?.Contains(GeneralSetting.IntegrityFailActions.BlockUser) ?? false)
                        throw new SadafException("خطا", "کاربر به طور غیر مجاز تغییر کرده است");

            // rInfo carries the username for the log entries below; routeInfo gets it only after
            // the password is verified.
            var rInfo = LogManager.GetRouteInfo(this);
            rInfo.username = info.username;
            // Expiry is checked before the password, and a null ExpireTime never compares as
            // earlier than now, so such users never expire here.
            if (user != null && user.ExpireTime < DateTime.Now)
            {
                var pc = new System.Globalization.PersianCalendar();
                var expireT = user.ExpireTime ?? DateTime.Now;
                // Renders the expiry as Persian-calendar year/MM/dd, with month and day
                // zero-padded to two digits.
                var expireDate = string.Format("{0}/{1:00}/{2:00}", pc.GetYear(expireT), pc.GetMonth(expireT), pc.GetDayOfMonth(expireT));

                string msg = string.Format("اعتبار نام کاربری شما در تاریخ {0} تمام شده است ", expireDate);
                await LogManager.Instance.LogAsync(rInfo, "Account", "Login", "Failed", null, JsonConvert.SerializeObject(new { info.username, Mode = "Mobile Mode", ErrorMessage = msg }));
                GeneralSetting.SendMessageByLogin.SendMessage(user, GeneralSetting.Login.SMSLogin.Failed, routeInfo, msg);
                throw new SadafException("خطا", msg);
            }

            // The verification result is logged whether it is Ok or Failed before any failure is
            // thrown.
            var validation = Users.Verify(info.username, info.pass, info.type, routeInfo);
            await LogManager.Instance.LogAsync(rInfo, "Users", "VerifyPassword", validation.IsValid ? "Ok" : "Failed", null, JsonConvert.SerializeObject(new { info.username, Validation = validation, Mode = "mobile" }));

            if (!validation.IsValid)
                throw new SadafException("خطا", validation.Error);

            // If sending the success message throws, the login fails: the error is logged, a
            // Failed message is sent and the exception text is raised.
            try
            {
                GeneralSetting.SendMessageByLogin.SendMessage(user, GeneralSetting.Login.SMSLogin.Successful, routeInfo, validation.Error);
            }
            catch (Exception ex)
            {
                await LogManager.Instance.LogAsync(rInfo, "Account", "Login", "Failed","Mobile", JsonConvert.SerializeObject(new { info.username, Mode = "Mobile Mode", ErrorMessage = ex.Message }));
                GeneralSetting.SendMessageByLogin.SendMessage(user, GeneralSetting.Login.SMSLogin.Failed, routeInfo, ex.Message);
                throw new SadafException("خطا", ex.Message);
            }
            routeInfo.username = info.username;
            // Marks the session as mobile and binds it to a hash of the request route info, which
            // now includes the username.
            var newSession = new UserCookie
            {
                IsMobile = true,
                RouteInfoHash = routeInfo.GetHash(),
                Name = info.username,
                UserId = user.Id,
                UserType = user.Type
            };
            var cookie = Sadaf.Controllers.AccountController.GetCookie(user, true, newSession, true);
            HttpContext.Current.Response.SetCookie(cookie);
            // With SecurityCert, an extra cookie holding a random 24-character session id is
            // added.
            if (ClientLicenseManager.GetInstance(false).License.SecurityCert)
                HttpContext.Current.Response.Cookies.Add(new HttpCookie("sadaf-session-id", CommonUtils.RandomString(24)));

            // Registers the session as an online Mobile login before the success log and login
            // history entry are written.
            OnlineUsersHelper.add(newSession, routeInfo.agent, user, UserLoginType.Mobile, routeInfo);
            Request.CreateResponse(HttpStatusCode.OK, info.username);
            await LogManager.Instance.LogAsync(rInfo, "Account", "Login", "Ok", "Mobile", JsonConvert.SerializeObject(new { info.username, Mode = "Mobile Mode", RouteInfo = routeInfo}));
            LoginHistoryManager.AddHistory(routeInfo, info.username, true);
            // AuthinServer is null when no Authin settings are returned.
            return Ok(new
            {
                message = "logged in successfully.",
                fullname = user.FirstName + " " + user.LastName,
                username = user.Username,
                Email = user.Email,
                Mobile = user.Mobile,
                AuthinServer = CommonUtils.AppSettings.authinInfo()?.server,
            });
        }

        [HttpPost]
        [AllowAnonymous]
        public async Task<IHttpActionResult> loginByAuthin([FromBody] AuthinInfo model)
        {
            using (var context = new DashboardAppDataEntities())
            {
                bool isValid = false;
                // A missing verifier code leaves item null, and the method then fails.
                var item = context.tbl_Sessions.FirstOrDefault(s => s.session == model.verifier_code);
                var sessionTime = GeneralSetting.GetInstance(false).sessionTime;
                Debugger.LogString($"[loginByAuthin] verifier_code={model.verifier_code}, item.date={item?.Date} validDuration={sessionTime} model={item?.Model}");
                // A session counts only if its Model is longer than two characters; a null Model
                // makes the comparison false.
                if (item != null && item.Model?.Length > 2)
                {
                    // Valid while within sessionTime minutes of creation: created at 10:00 with
                    // sessionTime 20, it passes until 10:20 inclusive.
                    if (item.Date.AddMinutes(sessionTime) >= DateTime.Now)
                        isValid = true;
                }
                // The row is removed whether valid or expired, so each verifier code can be tried
                // only once.
                if (item != null)
                    context.tbl_Sessions.Remove(item);
                context.SaveChanges();
                Debugger.LogString($"[loginByAuthin] verifier_code={model.verifier_code}, Session={isValid}");
                if (!isValid)
                    throw new Exception("login process failed!");

                // Maps the Authin user id kept in Model to the local user id; the long result is
                // cast to int.
                var user = Users.getUserByUserId((int)context.Database.SqlQuery<long>(
                    "SELECT [UserId] FROM [dbo].[tbl_Authin_UserId] Where [AuthinUserId] = @p", new SqlParameter("@p", item.Model)).FirstOrDefault());

                // Calls loginWithCredential directly with the stored password and type "Hash",
                // skipping the check that the public login applies.
                return await loginWithCredential(new Credential
                {
                    username = user.Username,
                    pass = user.Password,
                    type = "Hash"
                });
            }
        }

        /// <summary>
        /// Without AllowAnonymous, this needs an authenticated caller, whose identity name selects
        /// the user.
        /// </summary>
        [HttpPost]
        public async Task logoff()
        {
            var rInfo = LogManager.GetRouteInfo(this);
            rInfo.username = this.User.Identity.Name;
            await LogManager.Instance.LogAsync(rInfo, "Users", "Logoff", "Ok", this.User.Identity.Name, JsonConvert.SerializeObject(new { Mode = "Mobile" }));

            var user = Users.getUserByUsername(this.User.Identity.Name);

            using (var dbProject = new DashboardAppDataEntities())
            {
                // Deletes every tbl_Sessions row of the user, not only the current one.
                var items = dbProject.tbl_Sessions.Where(s => s.UserId == user.Id).ToList();
                dbProject.tbl_Sessions.RemoveRange(items);
                dbProject.SaveChanges();
            }

            var cookie_value = System.Web.HttpContext.Current.Request?.Cookies[FormsAuthentication.FormsCookieName]?.Value;
            // The forms cookie value picks out which online entry of the user is removed.
            OnlineUsersHelper.kickOnLogout(user.Id, cookie_value);
            // Overwrites the forms cookie with an empty value.
            System.Web.HttpContext.Current.Response.SetCookie(new HttpCookie(FormsAuthentication.FormsCookieName, ""));
        }
    }
}
