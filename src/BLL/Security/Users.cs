using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BLL.Log;
using BLL.Process;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Security
{
    public static class Users
    {
        /// <summary>
        /// API paths (controller, action; lower case) that are posted without an anti-forgery
        /// token: the anonymous sign-in, demo and export calls.
        /// </summary>
        public static readonly List<string[]> whitePaths = new List<string[]>
        {
            new[] { "account", "login" },
            new[] { "account", "loginbyauthin" },
            new[] { "chartdata", "export" },
            new[] { "demo", "createdemouser" }
        };

        /// <summary>
        /// security_Users.State of a user who may only open the profile page (1 is active, 0
        /// inactive).
        /// </summary>
        public const int State_JustProfile = 2;

        /// <summary>
        /// The user, matched without regard to case; null when there is none. The entity stays
        /// attached to its own context so its navigation properties load.
        /// </summary>
        public static security_Users getUserByUsername(string username)
        {
            if (string.IsNullOrEmpty(username))
                return null;
            var name = username.ToLower();
            return new DashboardAppDataEntities().security_Users.FirstOrDefault(m => m.Username.ToLower() == name);
        }

        public static security_Users getUserByUserId(int id)
        {
            return new DashboardAppDataEntities().security_Users.Find(id);
        }

        /// <summary>
        /// Saves a new active user with full access; the password is stored as Verify checks it.
        /// </summary>
        public static security_Users AddUser(string username, string password, string firstName, string lastName,
            string mobile, string email, UsersDetail detail, string properties, DateTime? expireTime)
        {
            var salt = CommonUtils.RandomString(16);
            using (var db = new DashboardAppDataEntities())
            {
                var user = new security_Users
                {
                    Username = username,
                    PAsswordSalt = salt,
                    Password = HashPassword(password, salt),
                    FirstName = firstName,
                    LastName = lastName,
                    Mobile = mobile,
                    Email = email,
                    Detail = JsonConvert.SerializeObject(detail),
                    Properties = properties,
                    ExpireTime = expireTime,
                    State = 1
                };
                db.security_Users.Add(user);
                db.SaveChanges();
                return user;
            }
        }

        /// <summary>
        /// The stored form of a password: Base64 SHA-256 of password + salt.
        /// </summary>
        static string HashPassword(string password, string salt)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
        }

        public class VerifyResult
        {
            public bool IsValid { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Checks a password against the stored one: Base64 SHA-256 of password + salt, as the
        /// users' editor stores it. With type "Hash", pass is already the stored hash.
        /// </summary>
        public static VerifyResult Verify(string username, string pass, string type, LogManager.RouteInfo routeInfo)
        {
            if (string.IsNullOrEmpty(username))
                return new VerifyResult { Error = "نام کاربری را وارد کنید" };
            var user = getUserByUsername(username);
            if (user == null)
                return new VerifyResult { Error = "نام کاربری یا کلمه عبور اشتباه است" };

            var hash = string.Equals(type, "Hash", StringComparison.OrdinalIgnoreCase)
                ? pass
                : HashPassword(pass, user.PAsswordSalt);

            if (hash != user.Password)
                return new VerifyResult { Error = "نام کاربری یا کلمه عبور اشتباه است" };
            return new VerifyResult { IsValid = true };
        }

        /// <summary>
        /// The user's own settings, kept as JSON in security_Users.Detail.
        /// </summary>
        public class UsersDetail
        {
            /// <summary>
            /// 0 (or none) is Persian, right to left.
            /// </summary>
            public int? Language { get; set; }
            public int PageSwiching { get; set; }
            public bool IsFullScreen { get; set; }
            public List<UsersProperty> GlobalVariables { get; set; }

            public static UsersDetail Decode(string detail)
            {
                return JsonConvert.DeserializeObject<UsersDetail>(detail ?? "") ?? new UsersDetail();
            }
        }
    }
}
