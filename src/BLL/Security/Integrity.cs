using System;
using System.Security.Cryptography;
using System.Text;
using BLL.Log;
using EDMs;

namespace BLL.Security
{
    /// <summary>
    /// Detects user rows changed outside the program: security_Users.Sign holds a hash of the
    /// row's security fields.
    /// </summary>
    public partial class Integrity
    {
        public static Integrity Instance { get; } = new Integrity();

        /// <summary>
        /// Base64 SHA-256 of Username|Password|PAsswordSalt|Type|AccessType|State.
        /// </summary>
        public string CalcSign(security_Users user)
        {
            var data = string.Join("|", user.Username, user.Password, user.PAsswordSalt, user.Type, user.AccessType, user.State);
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// Base64 SHA-256 of a data source's Name|TableName|Type|Detail|Owner|PackageId|UniqueId.
        /// </summary>
        public string CalcSign(tbl_DataSources ds)
        {
            var data = string.Join("|", ds.Name, ds.TableName, ds.Type, ds.Detail, ds.Owner, ds.PackageId, ds.UniqueId);
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// True when the data source's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            var valid = ds.Sign == CalcSign(ds);
            if (!valid)
                LogManager.Instance.Log(routeInfo, "Integrity", "CheckSign", "Failed", "tbl_DataSources", ds.Name);
            return valid;
        }

        /// <summary>
        /// True when the row's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(security_Users user, LogManager.RouteInfo routeInfo)
        {
            var valid = user.Sign == CalcSign(user);
            if (!valid)
                LogManager.Instance.Log(routeInfo, "Integrity", "CheckSign", "Failed", "security_Users", user.Username);
            return valid;
        }
    }
}
