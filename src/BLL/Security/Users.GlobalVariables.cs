/*
 * Collects user-variable keys and resolves each global variable's value for one user.
 * GetAllUserPropertiesKey joins the system keys with the keys parsed from every user's stored
 * Properties. GetUserGlobalVariables walks all tbl_GlobalVariables rows and lays the user's own
 * saved values, decoded from Detail, over each variable's default. Both open a context of their
 * own and read everything they need before it is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Security
{
    public static partial class Users
    {
        /// <summary>
        /// The keys of every user variable: the system ones and those users hold.
        /// </summary>
        public static List<string> GetAllUserPropertiesKey()
        {
            // Rows with null or empty Properties are filtered in the query. The rest are loaded
            // with ToList so GetUserProperties can parse them in memory. Empty keys are then
            // dropped and duplicates removed, so a key held by both the system list and a user
            // appears once.
            using (var db = new DashboardAppDataEntities())
                return SystemUserVaribale.Concat(db.security_Users.Where(m => m.Properties != null && m.Properties != "").ToList()
                    .SelectMany(m => GetUserProperties(m, false)).Select(m => m.Key)).Where(m => !string.IsNullOrEmpty(m)).Distinct().ToList();
        }

        public partial class UsersDetail
        {
            public static List<UsersProperty> GetUserGlobalVariables(string username)
            {
                // The username goes through getUserByUsername, and its result, even null, is
                // handled by the overload below.
                return GetUserGlobalVariables(getUserByUsername(username));
            }

            /// <summary>
            /// The values of the global variables for a user (Key the variable's id): those the
            /// user set, otherwise each variable's default (tbl_GlobalVariables.DefaultValue).
            /// </summary>
            public static List<UsersProperty> GetUserGlobalVariables(security_Users user)
            {
                // A null user has no own values, so every variable falls back to its default. A
                // Detail whose GlobalVariables is null does the same.
                var own = user == null ? new List<UsersProperty>() : Decode(user.Detail).GlobalVariables ?? new List<UsersProperty>();
                using (var db = new DashboardAppDataEntities())
                {
                    var list = new List<UsersProperty>();
                    foreach (var v in db.tbl_GlobalVariables.ToList())
                    {
                        // Own values are matched by the variable's Id as text. Value and
                        // ValuesType fall back separately: a match with a null Value still takes
                        // the parsed DefaultValue JSON array, and an empty default gives an empty
                        // list.
                        var set = own.FirstOrDefault(m => m.Key == v.Id.ToString());
                        list.Add(new UsersProperty
                        {
                            Key = v.Id.ToString(),
                            Caption = v.Name,
                            Value = set?.Value ?? JsonConvert.DeserializeObject<List<string>>(string.IsNullOrEmpty(v.DefaultValue) ? "[]" : v.DefaultValue),
                            ValuesType = set?.ValuesType ?? v.ValuesType
                        });
                    }
                    return list;
                }
            }
        }
    }
}
