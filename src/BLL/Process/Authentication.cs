using System;
using System.Collections.Generic;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// Checking that a user's name is their own and that their mobile number belongs to them.
    /// A check starts when an administrator asks for it and ends when one approves it; a user
    /// whose number is not approved gets reminders for ten days from the start.
    /// </summary>
    public static class Authentication
    {
        /// <summary>
        /// Starts the check of the user: the reminder days count from now.
        /// </summary>
        public static void AuthenticateUser(int userId, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = db.security_Users.Find(userId);
                var detail = Users.UsersDetail.Decode(user.Detail);
                detail.Authentication = detail.Authentication ?? new AuthenticationModel();
                detail.Authentication.FirstAlertDate = detail.Authentication.FirstAlertDate ?? DateTime.Now;
                user.Detail = detail.Encode();
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "Users", "Authenticate", "Ok", user.Username, null);
            }
        }

        public class AuthenticationModel
        {
            public const int STATE_OK = 1;

            public int StateMobile { get; set; }
            public int StateName { get; set; }
            public bool IsAuthenticate { get; set; }
            public DateTime? FirstAlertDate { get; set; }
            public MobileVerification.Info MobileVerification { get; set; }

            public bool IsPhoneOwner() => StateMobile == STATE_OK;

            public bool IsNameAuthenticated() => StateName == STATE_OK;

            /// <summary>
            /// Days left of the ten to give a number of one's own; 10 before the check starts.
            /// </summary>
            public double remineDaysOfMobileCorrection()
            {
                if (IsPhoneOwner() || FirstAlertDate == null)
                    return IsPhoneOwner() ? 0 : 10;
                return Math.Max(0, 10 - (DateTime.Now - FirstAlertDate.Value).TotalDays);
            }

            /// <summary>
            /// Sends the reminder to the user's mobile.
            /// </summary>
            public bool sendAlert(security_Users user, string title, string message, LogManager.RouteInfo routeInfo)
            {
                if (string.IsNullOrEmpty(user.Mobile))
                    return false;
                return SmsUtils.SendSms(new List<string> { user.Mobile }, title + "\n" + message, routeInfo);
            }
        }
    }

    public class MobileVerification
    {
        /// <summary>
        /// The answer of a mobile-ownership check (an HTTP status; 200 is a match).
        /// </summary>
        public class Info
        {
            public int response { get; set; }
        }
    }
}
