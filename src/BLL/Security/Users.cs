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
    public static partial class Users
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
        /// security_Users.State of a user who may only open the profile page (0 is active, as a
        /// user added without a state is, 1 inactive).
        /// </summary>
        public const int State_JustProfile = 2;
        public const int State_Active = 0;
        public const int State_Inactive = 1;

        /// <summary>
        /// The sign-in's refusal of an inactive user.
        /// </summary>
        public const string InactiveError = "حساب کاربری شما غیرفعال است";

        /// <summary>
        /// security_Users.AccessType; the licence counts each kind apart.
        /// </summary>
        public enum AccessTypes
        {
            full = 0,
            Normal = full,
            @readonly = 1,
            ReadOnly = @readonly
        }

        /// <summary>
        /// security_Users.Type: local users, users imported from Active Directory, and system users
        /// that the users' list leaves out.
        /// </summary>
        public enum UserTypes
        {
            Ordinary = 0,
            ActiveDirectory = 1,
            SystemUser = 2
        }

        /// <summary>
        /// User variables the program fills itself from the user's row; no user may define them.
        /// </summary>
        public static readonly List<string> SystemUserVaribale = new List<string> { "username", "userid", "firstname", "lastname" };

        /// <summary>
        /// The user's variables; with system, also the system variables.
        /// </summary>
        public static List<UsersProperty> GetUserProperties(security_Users user, bool system)
        {
            var list = JsonConvert.DeserializeObject<List<UsersProperty>>(user.Properties ?? "[]") ?? new List<UsersProperty>();
            if (system)
            {
                var values = new[] { user.Username, user.Id.ToString(), user.FirstName, user.LastName };
                list.AddRange(SystemUserVaribale.Select((k, i) => new UsersProperty { Key = k, Value = new List<string> { values[i] } }));
            }
            return list;
        }

        /// <summary>
        /// Throws when adding count users of the access type would pass the licence's limit for
        /// it; a limit of 0 or less is no limit.
        /// </summary>
        public static void checkLicese(int count, AccessTypes type)
        {
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License;
            var max = type == AccessTypes.@readonly ? license.UserCountReadonly : license.UserCount;
            if (max <= 0)
                return;
            using (var db = new DashboardAppDataEntities())
                if (db.security_Users.Count(m => m.AccessType == (int)type) + count > max)
                    throw new SolmerioException("ارتقا نسخه", $"تعداد کاربران مجاز در مجوز برنامه {max} نفر است");
        }

        /// <summary>
        /// Throws unless the password has each asked-for kind of character and the length.
        /// </summary>
        public static void checkPolicy(string password, bool symbol, bool upper, bool lower, bool digit, int length)
        {
            password = password ?? "";
            if ((symbol && password.All(char.IsLetterOrDigit)) || (upper && !password.Any(char.IsUpper))
                || (lower && !password.Any(char.IsLower)) || (digit && !password.Any(char.IsDigit)) || password.Length < length)
                throw new SolmerioException("کلمه عبور ساده", $"کلمه عبور باید حداقل {length} کاراکتر باشد"
                    + (symbol ? "، نماد" : "") + (upper ? "، حرف بزرگ" : "") + (lower ? "، حرف کوچک" : "") + (digit ? "، رقم" : "") + " داشته باشد");
        }

        /// <summary>
        /// Applies the password rules of each of the user's roles that has them on.
        /// </summary>
        public static void checkPolicyOfRoles(security_Users user, string password, List<RoleDetail> roleDetails)
        {
            foreach (var r in roleDetails.Where(m => m != null && m.passwordPolicy))
                checkPolicy(password, r.passwordPolicyChar, r.passwordPolicyUpper, r.passwordPolicyLower, r.passwordPolicyDigit, r.passwordPolicyLength);
        }

        public static string CleanUsername(string username)
        {
            return (username ?? "").Trim();
        }

        public static string getRandomString()
        {
            return CommonUtils.RandomString(10);
        }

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

        public static security_Users getUserByUserId(int? id)
        {
            return id.HasValue ? getUserByUserId(id.Value) : null;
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
                    State = State_Active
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

        /// <summary>
        /// A user as the users' editor shows and posts it.
        /// </summary>
        public class EditUserModel
        {
            public int? Id { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string PasswordRepeat { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Mobile { get; set; }
            public string Email { get; set; }
            public string organization { get; set; }
            public string Properties { get; set; }
            /// <summary>
            /// Expiry as a Persian date, yyyy/MM/dd; empty for none.
            /// </summary>
            public string Expire { get; set; }
            public bool ForceChangePass { get; set; }
            public bool PasswordPolicy { get; set; }
            public bool active { get; set; }
            public bool @readonly { get; set; }
            public int? sessionTime { get; set; }
            public List<int> Roles { get; set; }
            /// <summary>
            /// The roles whose administrators may manage this user.
            /// </summary>
            public List<int> ManagebleRoles { get; set; }
            public int? mainRole { get; set; }
            public UsersDetail.UrlBaseActiveRole urlbaseActiveRole { get; set; }
            public int? Lang { get; set; }

            public EditUserModel() { }

            public EditUserModel(security_Users user)
            {
                var detail = UsersDetail.Decode(user.Detail);
                Id = user.Id;
                Username = user.Username;
                FirstName = user.FirstName;
                LastName = user.LastName;
                Mobile = user.Mobile;
                Email = user.Email;
                organization = user.Organization;
                Properties = user.Properties ?? "[]";
                Expire = user.ExpireTime == null ? null : CommonUtils.PersianDateString(user.ExpireTime.Value);
                ForceChangePass = user.ForceChangePass;
                PasswordPolicy = user.PasswordPolicy;
                active = user.State == State_Active;
                @readonly = user.AccessType == (int)AccessTypes.@readonly;
                sessionTime = user.sessionTime;
                Roles = user.security_Roles.Select(m => m.Id).ToList();
                using (var db = new DashboardAppDataEntities())
                    ManagebleRoles = db.security_PermissionsInRoles.Where(m => m.ObjectType == (int)BLL.Dashboard.ObjectType.User
                        && m.ObjectId == user.Id && m.Action == 1).Select(m => m.RoleId).ToList();
                mainRole = detail.mainRole;
                urlbaseActiveRole = detail.urlbaseActiveRole;
                Lang = detail.Language;
            }
        }

        public class VerifyResult
        {
            public bool IsValid { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Checks a password against the stored one: Base64 SHA-256 of password + salt, as the
        /// users' editor stores it. With type "Hash", pass is already the stored hash. An
        /// inactive user is refused.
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
            if (user.State == State_Inactive)
                return new VerifyResult { Error = InactiveError };
            return new VerifyResult { IsValid = true };
        }

        /// <summary>
        /// The user's own settings, kept as JSON in security_Users.Detail.
        /// </summary>
        public partial class UsersDetail
        {
            /// <summary>
            /// 0 (or none) is Persian, right to left.
            /// </summary>
            public int? Language { get; set; }
            public int PageSwiching { get; set; }
            public bool IsFullScreen { get; set; }
            public List<UsersProperty> GlobalVariables { get; set; }
            public int theme { get; set; }
            public bool? englishDigit { get; set; }
            public int? mainRole { get; set; }
            public UrlBaseActiveRole urlbaseActiveRole { get; set; }
            public bool passwordPolicyChar { get; set; }
            public bool passwordPolicyUpper { get; set; }
            public bool passwordPolicyLower { get; set; }
            public bool passwordPolicyDigit { get; set; }
            public int passwordPolicyLength { get; set; }
            public BLL.Process.Authentication.AuthenticationModel Authentication { get; set; } = new BLL.Process.Authentication.AuthenticationModel();
            public string ActiveDirectoryServerName { get; set; }
            public string ActiveDirectoryCertHash { get; set; }
            public bool ActiveDirectorySsl { get; set; }

            /// <summary>
            /// Per host name of the request, the role whose settings the user gets.
            /// </summary>
            public class UrlBaseActiveRole
            {
                public bool enable { get; set; }
                public List<HostRole> items { get; set; }

                public class HostRole
                {
                    public string host { get; set; }
                    public int role { get; set; }
                }
            }

            public string Encode()
            {
                return Encode(this);
            }

            public static string Encode(UsersDetail detail)
            {
                return JsonConvert.SerializeObject(detail);
            }

            public static UsersDetail Decode(string detail)
            {
                return JsonConvert.DeserializeObject<UsersDetail>(detail ?? "") ?? new UsersDetail();
            }
        }
    }
}
