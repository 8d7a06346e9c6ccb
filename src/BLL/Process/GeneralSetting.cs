using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using BLL.Log;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// The program's general settings, kept as JSON in tbl_Settings.JsonProps and cached until
    /// GetInstance(true) reloads them.
    /// </summary>
    public class GeneralSetting
    {
        private static GeneralSetting instance;

        /// <summary>
        /// The program's name as shown to users (also kept in tbl_Settings.Brand).
        /// </summary>
        public string Brand { get; set; }

        public int? Language { get; set; }

        /// <summary>
        /// The role given to users who sign up themselves.
        /// </summary>
        public int? defaultRole { get; set; }

        /// <summary>
        /// Whether visitors may sign up (needs the licence's public sign-in module).
        /// </summary>
        public bool publicSignup { get; set; }

        /// <summary>
        /// Failed sign-ins before a user is blocked (1 to 10, checked when the licence has SecurityCert).
        /// </summary>
        public int maxFailedLogin { get; set; }

        /// <summary>
        /// The largest upload in kilobytes, at least 1024.
        /// </summary>
        public int maxUploadLength { get; set; } = 102400;

        /// <summary>
        /// The most rows in an Excel export (checked when the licence has SecurityCert).
        /// </summary>
        public int exportDataMaxRow { get; set; }

        /// <summary>
        /// Background pictures of the login page (files in tbl_Files).
        /// </summary>
        public List<Picture> pics { get; set; }

        /// <summary>
        /// The logos as data URLs (data:mime;base64,...), kept when appSettings "uploadLogo" is true.
        /// </summary>
        public string logo { get; set; }

        public string logoInverse { get; set; }

        /// <summary>
        /// Sign-in lifetime in minutes, for users without their own sessionTime.
        /// </summary>
        public int sessionTime { get; set; } = 60;

        /// <summary>
        /// What to do when a user row fails its integrity check.
        /// </summary>
        public List<IntegrityFailActions> integrityFailActions { get; set; }

        public SendMessageByLogin sendMessageByLogin { get; set; }

        /// <summary>
        /// Hash of the SMS gateway certificate an administrator approved.
        /// </summary>
        public string smsApprovedHash { get; set; }

        /// <summary>
        /// Scripts the pages load from other sites.
        /// </summary>
        public CDN cdn { get; set; }

        /// <summary>
        /// The support link the main page shows (none when empty), with its title and text.
        /// </summary>
        public string supportLink { get; set; }
        public string supportTitle { get; set; }
        public string supportDesc { get; set; }

        public class CDN
        {
            public List<CdnItem> items { get; set; }

            public class CdnItem
            {
                public string name { get; set; }
                public string url { get; set; }
            }
        }


        public static GeneralSetting GetInstance(bool reload = false)
        {
            if (instance == null || reload)
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var settings = Settings.GetSettings(db);
                    instance = JsonConvert.DeserializeObject<GeneralSetting>(settings.JsonProps ?? "{}")
                        ?? new GeneralSetting();
                    instance.Brand = settings.Brand;
                }
            }
            return instance;
        }

        /// <summary>
        /// The SMS gateway: its address (appSettings "SmsUrl") and approved certificate hash.
        /// </summary>
        public class SmsInfo
        {
            public string url { get; set; }
            public string approvedHash { get; set; }

            public static SmsInfo GetFormWebConfig()
            {
                return new SmsInfo { url = ConfigurationManager.AppSettings["SmsUrl"], approvedHash = GetInstance(false).smsApprovedHash };
            }
        }

        /// <summary>
        /// A picture chosen for the login page: name is its tbl_Files id.
        /// </summary>
        public class Picture
        {
            public int name { get; set; }
        }

        public enum IntegrityFailActions
        {
            BlockUser = 0,
            NoDraw = 1
        }

        public class Login
        {
            public enum SMSLogin
            {
                Successful,
                Failed
            }
        }

        /// <summary>
        /// The SMS sent to a user's mobile on each sign-in. The template may hold {username},
        /// {ip}, {date}, {result} and {message}.
        /// </summary>
        public class SendMessageByLogin
        {
            public bool enable { get; set; }
            public string template { get; set; }

            /// <summary>
            /// Sends the sign-in SMS when the setting is on and the user has a mobile number;
            /// throws when the gateway doesn't take it.
            /// </summary>
            public static void SendMessage(security_Users user, Login.SMSLogin type, LogManager.RouteInfo routeInfo, string message)
            {
                var setting = GetInstance(false).sendMessageByLogin;
                if (!(setting?.enable ?? false) || string.IsNullOrEmpty(user?.Mobile))
                    return;

                var pc = new PersianCalendar();
                var now = DateTime.Now;
                var text = (setting.template ?? "")
                    .Replace("{username}", user.Username)
                    .Replace("{ip}", routeInfo?.ip)
                    .Replace("{date}", string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}", pc.GetYear(now), pc.GetMonth(now), pc.GetDayOfMonth(now), now.Hour, now.Minute))
                    .Replace("{result}", type == Login.SMSLogin.Successful ? "موفق" : "ناموفق")
                    .Replace("{message}", message);
                if (!SmsUtils.SendSms(new List<string> { user.Mobile }, text, routeInfo))
                    throw new Exception("ارسال پیامک ورود ناموفق بود");
            }
        }
    }
}
