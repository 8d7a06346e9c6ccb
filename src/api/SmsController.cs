using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.Service;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Http;
using System.Web.UI.WebControls;
using static Web.WebApiConfig;

namespace Web.api
{
    /// <summary>
    /// Administrative checks and approval of the SMS gateway server certificate.
    /// </summary>
    public class SmsController : ApiController
    {
        private static readonly object certCheckLock = new object();

        // آزمایش ارسال پیامک و مشخص کردن مشکل
        [HttpGet]
        public IHttpActionResult VerifyUrlCert()
        {
            var routeInfo = LogManager.GetRouteInfo(this);

            Permissions.HasFunctionalPermissionWithException((int)PermissionDefinition.setting, User.Identity.Name, routeInfo);

            // اصالت سنجی تا زمانی که تایید نگردد همیشه پیامک برگردت فالس می باشد
            X509Certificate2 cert = null;
            bool validate = false;
            bool smsSent;
            // The callback is set process-wide on ServicePointManager, so one check runs at a time
            // and the previous callback is put back once the test send is over.
            lock (certCheckLock)
            {
                var previous = ServicePointManager.ServerCertificateValidationCallback;
                ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) =>
                {
                    Uri site = new Uri(System.Configuration.ConfigurationManager.AppSettings["SmsUrl"]);
                    // Records the presented certificate in cert and whether it passed, checked against
                    // the host of the SmsUrl setting.
                    validate = CertificateTools.Validate(certificate, ref cert , site.Host , "", routeInfo , "SMS" , GeneralSetting.SmsInfo.GetFormWebConfig());
                    return validate;
                };

                // The test send triggers the TLS handshake that fills validate and cert; if no
                // handshake happens both keep their initial false and null values.
                try { smsSent = SmsUtils.SendSms(new List<string>() { "0" }, "Test", routeInfo, false); }
                finally { ServicePointManager.ServerCertificateValidationCallback = previous; }
            }
            return Ok(new
            {
                validation = validate,
                cert = cert == null ? null : new
                {
                    FriendlyName = cert.FriendlyName,
                    Issuer = cert.Issuer,
                    IssuerName = cert.IssuerName,
                    NotAfter = ((DateTimeOffset)cert.NotAfter).ToUnixTimeSeconds(),
                    NotBefore = ((DateTimeOffset)cert.NotBefore).ToUnixTimeSeconds(),
                    SerialNumber = cert.SerialNumber,
                    Subject = cert.Subject,
                },
                hash = cert == null ? null : CertificateTools.computeHash(cert),
                hashSaved = "",
                smsStatus = smsSent
            });


        }


        public class Model
        {
            public string hash { get; set; }
        }
        /// <summary>
        /// Stores the given hash as the approved SMS certificate hash in the general settings.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public string ApproveCert(Model xmodel) // تایید شناسنامه جدید تا ارسال پیامک با موفقیت تایید نگردد ما حق تغییر ندیم پس از آن آخرین شناسنامه معتبر است
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException((int)PermissionDefinition.setting, User.Identity.Name, routeInfo);


            using (var db = new EDMs.DashboardAppDataEntities())
            {

                var setting = Settings.GetSettings(db);
                var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<GeneralSetting>(setting.JsonProps);
                settings.smsApprovedHash = xmodel.hash;
                setting.JsonProps = Newtonsoft.Json.JsonConvert.SerializeObject(settings);

                // Logs the previous SMS settings beside the new hash so the change can be traced.
                LogManager.Instance.Log(routeInfo, "SMS", "AcceptInvalidCertificate", "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    old = GeneralSetting.SmsInfo.GetFormWebConfig(),
                    newHash = xmodel.hash
                }));

                // The cached settings are reloaded after SaveChanges, so the cache holds the new hash.
                db.SaveChanges();
                GeneralSetting.GetInstance(true);

                return xmodel.hash;
            }
        }




    }
}
