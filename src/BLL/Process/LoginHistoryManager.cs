using System;
using BLL.Log;
using EDMs;

namespace BLL.Process
{
    /// <summary>
    /// The sign-in history (tbl_LoginHistory) that users see of their own account.
    /// </summary>
    public static class LoginHistoryManager
    {
        /// <summary>
        /// Records a sign-in; result is 1 when it succeeded and 0 when it failed.
        /// </summary>
        public static void AddHistory(LogManager.RouteInfo routeInfo, string username, bool success)
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_LoginHistory.Add(new tbl_LoginHistory
                {
                    username = username,
                    Date = DateTime.Now,
                    result = success ? 1 : 0
                });
                db.SaveChanges();
            }
        }
    }
}
