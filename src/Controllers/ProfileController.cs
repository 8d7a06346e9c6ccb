/*
 * Serves the profile page: users with no stored record are redirected to log off, and everyone
 * else gets a view carrying their language, text direction, brand title and license certificate.
 */
using BLL;
using BLL.ApplicationLicense;
using BLL.Process;
using BLL.Tools;
using EDMs;
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.Mvc;
using System.Xml.Schema;

namespace Web.Controllers
{
    public class ProfileController : Controller
    {
        public ActionResult Index()
        {
            var settingsModel = Settings.GetSettings(new DashboardAppDataEntities());
            var user = BLL.Security.Users.getUserByUsername(User.Identity.Name);
            if (user == null)
            {
                return RedirectToAction("LogOff", "Account");
            }
            // Language is read from the user's encoded Detail field, not from a separate column.
            var language = BLL.Security.Users.UsersDetail.Decode(user.Detail).Language;
            // Language code 0 is treated as right-to-left; any other code renders left-to-right.
            ViewBag.isRtl = language == 0;
            ViewBag.lang = language;
            ViewBag.Title = settingsModel.Brand;
            ViewBag.securityCertPatch = ClientLicenseManager.GetInstance(false).License.SecurityCert;
            return View();
        }
    }
}
