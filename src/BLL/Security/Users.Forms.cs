using System.Linq;
using EDMs;

namespace BLL.Security
{
    public static partial class Users
    {
        /// <summary>
        /// The user, matched without regard to case, from the given context (so that it can be
        /// linked to what that context saves); null when there is none.
        /// </summary>
        public static security_Users getUserByUsername(string username, DashboardAppDataEntities db)
        {
            if (string.IsNullOrEmpty(username))
                return null;
            var name = username.ToLower();
            return db.security_Users.FirstOrDefault(m => m.Username.ToLower() == name);
        }

        /// <summary>
        /// Removes a user (never admin): out of their roles, no longer owner of charts.
        /// </summary>
        public static void DeleteUser(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = db.security_Users.Find(id);
                if (user == null || user.Username.ToLower() == "admin")
                    return;
                db.tbl_Charts.Where(m => m.UserId == id || m.OwnerUser == id).ToList().ForEach(m =>
                {
                    m.UserId = null;
                    m.OwnerUser = null;
                });
                user.security_Roles.Clear();
                db.security_Users.Remove(user);
                db.SaveChanges();
            }
        }
    }
}
