/*
 * Reports the installed application licence to users who hold the support-panel licence
 * permission, and lets them delete it. Get reads the licence object held by ClientLicenseManager
 * and turns it into display text. That text covers the Persian-calendar end date, the user limits,
 * the enabled modules and the data source types, returned as properties Item1 to Item10. Clear
 * removes the stored licence row through the entity context and also clears the manager's copy.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Security;
using EDMs;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Web.Http;

namespace Web.api
{
    public class LicenceController : ApiController
    {

        [HttpGet]
        public IHttpActionResult Get()
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // The permission check runs before any licence data is read; Clear uses the same
            // check.
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.پنل_پشتیبانی__لایسنس_سیستم, User.Identity.Name, route);
            var license = ClientLicenseManager.GetInstance(false).License;
            // Day, month and year below are all converted from EndTime into the Persian calendar.
            var pc = new PersianCalendar();

            string month = "";

            // Maps the Persian month number, 1 to 12, to its name for the date text in Item3.
            switch (pc.GetMonth(license.EndTime))
            {
                case 1:
                    month = "فروردین";
                    break;
                case 2:
                    month = "اردیبهشت";
                    break;
                case 3:
                    month = "خرداد";
                    break;
                case 4:
                    month = "تیر";
                    break;
                case 5:
                    month = "مرداد";
                    break;
                case 6:
                    month = "شهریور";
                    break;
                case 7:
                    month = "مهر";
                    break;
                case 8:
                    month = "آبان";
                    break;
                case 9:
                    month = "آذر";
                    break;
                case 10:
                    month = "دی";
                    break;
                case 11:
                    month = "بهمن";
                    break;
                case 12:
                    month = "اسفند";
                    break;
            }

            // The order of these checks fixes the order of names in Item10; an empty list means no
            // optional module is enabled.
            var modules = new List<string>();
            if (license.CanUseUserVariable)
            {
                modules.Add("ماژول متغیر کاربری");
            }
            if (license.CanUseDynamicRelation)
            {
                modules.Add("ماژول ارتباط پویا بین منابع داده");
            }

            if (license.CanUseDatasourcePartition)
            {
                modules.Add("ماژول تقسیم کردن منابع داده");
            }

            if (license.CanUseMobileApp)
            {
                modules.Add("ماژول ارتباط با برنامه موبایل");
            }

            if (license.Alert)
            {
                modules.Add("ماژول هشدار");
            }

            if (license.ActiveDirectory)
            {
                modules.Add("ماژول اتصال به اکتیو دایرکتوری");
            }
            if (license.Forms)
            {
                modules.Add("ماژول فرم\u200Cساز");
            }

            // Item1 is always true. Item3 joins the Persian day, a space, the month name, a fixed
            // word and the Persian year. Item4 and Item5 show a fixed unlimited label when the
            // count is zero or negative, otherwise the count and a unit word, so a limit of 25
            // becomes 25 followed by that word.
            return Ok(new { Item1 = true, Item2 = license.CustomerId, Item3 = pc.GetDayOfMonth(license.EndTime) + " " + month + " ماه " + pc.GetYear(license.EndTime),
                Item4 = license.UserCount <= 0 ? "نامحدود" : license.UserCount + " نفر",
                Item5 = license.UserCountReadonly <= 0 ? "نامحدود" : license.UserCountReadonly + " نفر",
                Item6 = license.CanUseUserVariable ? "دارد" : "ندارد",
                Item7 = string.Join(", ", license.DataSourceTypes.Select(m =>
                {
                    // Codes 0 to 3 get their own labels, while 4 and any unknown code share the
                    // web service label; the labels are joined with commas, and an empty
                    // DataSourceTypes gives an empty string.
                    switch (m)
                    {
                        case 2:
                            return "فایل";
                        case 1:
                            return "MYSQL";
                        case 3:
                            return "OLAP Server";
                        case 0:
                            return "SQL Server";
                        case 4:
                            return "وب سرویس";
                        default:
                            return "وب سرویس";
                    }
                })),
                Item8 = license.Organization, Item9 = license.OrganizationUnit, Item10 = modules });

        }

        /// <summary>
        /// Accepts POST only and needs the anti-forgery token check to pass.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void Clear()
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.پنل_پشتیبانی__لایسنس_سیستم, User.Identity.Name, route);
            var ctx = new DashboardAppDataEntities();
            // Only the first tbl_License row is removed; if the table is empty, nothing is deleted
            // but the manager is still cleared.
            var exist = ctx.tbl_License.FirstOrDefault();
            if (exist != null)
                ctx.tbl_License.Remove(exist);
            ClientLicenseManager.GetInstance(false).clear();
            // The manager is cleared before SaveChanges runs.
            ctx.SaveChanges();
        }
    }
}
