using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// The reason kickUsers gave, by the Session of each sign-in it ended.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> kicked = new ConcurrentDictionary<string, string>();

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
                    LastActivity = now,
                    Session = session.Session
                });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Removes the sign-in that a log-off ends: the user's row of the cookie's Session.
        /// </summary>
        public static void kickOnLogout(int userId, string cookieValue)
        {
            var ticket = string.IsNullOrEmpty(cookieValue) ? null : FormsAuthentication.Decrypt(cookieValue);
            var session = UserCookie.DecodeUserData(ticket?.UserData).Session;
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_OnlineUsers.RemoveRange(db.tbl_OnlineUsers.Where(m => m.UserId == userId && m.Session == session));
                db.SaveChanges();
            }
        }
    
        /// <summary>
        /// Why the sign-in of the identity was ended; null while its row stands. A published
        /// link's guest has no row and is never ended.
        /// </summary>
        public static string kickReason(FormsIdentity identity)
        {
            var cookie = UserCookie.DecodeUserData(identity?.Ticket.UserData);
            if (cookie.Session == null || (cookie.IsLoginByLink ?? false))
                return null;
            using (var db = new DashboardAppDataEntities())
                if (db.tbl_OnlineUsers.Any(m => m.Session == cookie.Session))
                    return null;
            return kicked.TryGetValue(cookie.Session, out var reason) ? reason : "نشست شما پایان یافته است";
        }

        /// <summary>
        /// Removes sign-ins with no activity for longer than their user's session time (or the
        /// general one).
        /// </summary>
        public static void cleanOnlineUsers()
        {
            var minutes = GeneralSetting.GetInstance().sessionTime;
            using (var db = new DashboardAppDataEntities())
            {
                var now = DateTime.Now;
                var stale = db.tbl_OnlineUsers.ToList()
                    .Where(m => m.LastActivity.AddMinutes(m.security_Users?.sessionTime ?? minutes) < now).ToList();
                db.tbl_OnlineUsers.RemoveRange(stale);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// The signed-in user's browser is still open: its sign-ins count as active now.
        /// </summary>
        public static void heartbeat(int userId, string agent)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_OnlineUsers.Where(m => m.UserId == userId && m.Agent == agent).ToList().ForEach(m => m.LastActivity = DateTime.Now);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Ends all sign-ins of the users, logging the reason given: their rows are removed, and
        /// each of those sign-ins is answered as signed out with it (kickReason).
        /// </summary>
        public static void kickUsers(List<int> userIds, string reason, LogManager.RouteInfo routeInfo)
        {
            if (userIds == null || userIds.Count == 0)
                return;
            using (var db = new DashboardAppDataEntities())
            {
                var rows = db.tbl_OnlineUsers.Where(m => userIds.Contains(m.UserId)).ToList();
                rows.ForEach(m => kicked[m.Session] = reason);
                db.tbl_OnlineUsers.RemoveRange(rows);
                db.SaveChanges();
                LogManager.Instance.Log(routeInfo, "OnlineUsers", "Kick", "Ok", string.Join(",", userIds), reason);
            }
        }
}
}
