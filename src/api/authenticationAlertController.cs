/*
 * Sends a reminder to each user whose entered mobile number isn't confirmed as theirs, on a
 * schedule counted from their first alert date. The endpoint needs no login but throws unless the
 * request's route info reports 127.0.0.1.
 */
using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.Service;
using EDMs;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using static Web.WebApiConfig;

namespace Web.api
{
    public class authenticationAlertController : ApiController
    {
        [HttpGet]
        [AllowAnonymous]
        public void exec()
        {
            using (var db = new DashboardAppDataEntities())
            {
                var routeInfo = LogManager.GetRouteInfo(this);
                if (routeInfo.ip != "127.0.0.1")
                {
                    throw new Exception("اجرای authenticationAlert از جایی غیر از سیستم لوکال ");
                }

                var users = db.security_Users.ToList();
                var period = CommonUtils.AppSettings.alertPeriod();
                foreach (var user in users)
                {
                    var uDetail = Users.UsersDetail.Decode(user.Detail);
                    if (!uDetail.Authentication.IsPhoneOwner())
                    {
                        // Days are truncated, so 2.9 days gives 2. A missing FirstAlertDate gives
                        // 0, so no alert is sent. With alertPeriod 3, alerts go out on days 3, 6
                        // and 9, saying 7, 4 and 1 days remain. A period of 0 makes the modulo
                        // throw.
                        var day = (int)(DateTime.Now - (uDetail.Authentication.FirstAlertDate ?? DateTime.Now)).TotalDays;
                        if (day > 1 && day <= 10 && day % period == 0)
                        {
                            uDetail.Authentication.sendAlert(user, "ثبت شماره موبایل معتبر", "مالکیت شماره موبایل وارد شده مربوط به شما نیست. شما " + (10 - day) + " روز فرصت دارید تا شماره موبایلی که متعلق به خود شما باشد را به سامانه معرفی نمایید" , routeInfo);
                        }
                    }
                }
            }
        }
    }
}
