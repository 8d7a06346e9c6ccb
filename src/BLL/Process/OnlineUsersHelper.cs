using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using BLL.Log;
using BLL.Security;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The signed-in users (tbl_OnlineUsers): one row per sign-in, by login type and browser.
    /// </summary>
    public static class OnlineUsersHelper
    {
        public static void add(UserCookie session, string agent, security_Users user, UserLoginType type, LogManager.RouteInfo routeInfo)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var now = DateTime.Now;
                db.tbl_OnlineUsers.Add(new tbl_OnlineUsers
                {
                    UserId = user.Id,
                    Type = (int)type,
                    Agent = agent,
                    LastLogin = now,
                    LastActivity = now
                });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Removes the sign-in that a log-off ends: the user's rows of the cookie's login type
        /// from the current request's browser.
        /// </summary>
        public static void kickOnLogout(int userId, string cookieValue)
        {
            var ticket = string.IsNullOrEmpty(cookieValue) ? null : FormsAuthentication.Decrypt(cookieValue);
            var type = (int)(UserCookie.DecodeUserData(ticket?.UserData).IsMobile ? UserLoginType.Mobile : UserLoginType.Web);
            var agent = HttpContext.Current?.Request.UserAgent;
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_OnlineUsers.RemoveRange(db.tbl_OnlineUsers.Where(m => m.UserId == userId && m.Type == type && m.Agent == agent));
                db.SaveChanges();
            }
        }
    }
}
