using System;
using System.Security.Cryptography;
using System.Text;
using BLL.Log;
using EDMs;

namespace BLL.Security
{
    /// <summary>
    /// Detects rows changed outside the program: security_Users.Sign and tbl_Menus.Sign hold a
    /// hash of the row's security fields.
    /// </summary>
    public partial class Integrity
    {
        public static Integrity Instance { get; } = new Integrity();

        /// <summary>
        /// Base64 SHA-256 of the fields joined by "|": the form every sign and hash here takes.
        /// </summary>
        public static string Hash(params object[] fields)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", fields))));
        }

        /// <summary>
        /// Base64 SHA-256 of Username|Password|PAsswordSalt|Type|AccessType|State.
        /// </summary>
        public string CalcSign(security_Users user)
        {
            return Hash(user.Username, user.Password, user.PAsswordSalt, user.Type, user.AccessType, user.State);
        }

        /// <summary>
        /// Base64 SHA-256 of a data source's Name|TableName|Type|Detail|Owner|PackageId|UniqueId.
        /// </summary>
        public string CalcSign(tbl_DataSources ds)
        {
            return Hash(ds.Name, ds.TableName, ds.Type, ds.Detail, ds.Owner, ds.PackageId, ds.UniqueId);
        }

        /// <summary>
        /// True when the data source's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            return CheckSign(ds.Sign, CalcSign(ds), "tbl_DataSources", ds.Name, routeInfo);
        }

        /// <summary>
        /// True when the row's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(security_Users user, LogManager.RouteInfo routeInfo)
        {
            return CheckSign(user.Sign, CalcSign(user), "security_Users", user.Username, routeInfo);
        }

        /// <summary>
        /// Base64 SHA-256 of a dashboard page's Id|Name|Type|Link|Detail|Active|ShowWhenInactive.
        /// </summary>
        public string CalcSign(tbl_Menus menu)
        {
            return Hash(menu.Id, menu.Name, menu.Type, menu.Link, menu.Detail, menu.Active, menu.ShowWhenInactive);
        }

        /// <summary>
        /// True when the page's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(tbl_Menus menu, LogManager.RouteInfo routeInfo)
        {
            return CheckSign(menu.Sign, CalcSign(menu), "tbl_Menus", menu.Id + "", routeInfo);
        }

        /// <summary>
        /// True when the row's sign is the one calculated; a mismatch is logged with the row's
        /// table and name.
        /// </summary>
        private static bool CheckSign(string sign, string calculated, string table, string name, LogManager.RouteInfo routeInfo)
        {
            var valid = sign == calculated;
            if (!valid)
                LogManager.Instance.Log(routeInfo, "Integrity", "CheckSign", "Failed", table, name);
            return valid;
        }
    }
}
