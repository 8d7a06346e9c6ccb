using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using static BLL.Process.CommonUtils;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data.Entity;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.Script.Serialization;
using static Web.WebApiConfig;

namespace Web.api
{
    /// <summary>
    /// Each action creates its own DashboardAppDataEntities context, so changes made in one request
    /// are only visible to later ones once SaveChanges has run.
    /// </summary>
    public class SettingsController : ApiController
    {
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetGeneralInfo()
        {
            // Route info is taken before the permission check because the check and every later
            // log entry are tied to it.
            LogManager.RouteInfo RouteInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.Functions.EditSeetings, User.Identity.Name, RouteInfo);
            GeneralSetting general = GeneralSetting.GetInstance();
            // Besides the general settings, the response carries the license's SecurityCert flag
            // and several AppSettings switches, so the client can decide which options to show.
            return Ok(new { general, cert = BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert, logo = AppSettings.uploadLogo(), compare = AppSettings.CompareData(),userVerification = AppSettings.userVerification(), cdn = AppSettings.UseCDN() });
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetMailInfo()
        {
            LogManager.RouteInfo RouteInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.Functions.EditSeetings, User.Identity.Name, RouteInfo);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            tbl_Settings settings = Settings.GetSettings(db);
            // A null Mail column is read as "{}", so a system with no mail setup yet still yields
            // an empty model rather than failing.
            MailModel mailModel = JsonConvert.DeserializeObject<MailModel>(settings.Mail ?? "{}");
            // The stored password is never sent to the client; Mail recognises this exact mask on
            // the way back and keeps the existing password.
            mailModel.password = "********";
            return Ok(mailModel);
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IHttpActionResult> save(GeneralSetting model)
        {
            LogManager.RouteInfo RouteInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.Functions.EditSeetings, User.Identity.Name, RouteInfo);
            DashboardAppDataEntities db = new DashboardAppDataEntities();


            // Brand, Language and DefaultRole are set on the tracked entity before validation, but
            // nothing is saved unless every check below passes, because a failed check throws
            // before SaveChanges.
            tbl_Settings settings = Settings.GetSettings(db);
            settings.Brand = model.Brand;
            settings.Language = model.Language;
            settings.DefaultRole = model.defaultRole;
            try
            {
                // Enabling public signup requires the PublicSignin license module.
                if (model.publicSignup && !BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.PublicSignin)
                {
                    throw new Exception("ماژول ثبت نام باید به برنامه اضافه شود");
                }
                // The failed-login limit is only checked when the license has SecurityCert, and
                // must then fall in 1..10; for example 0 or 11 is rejected, while 10 passes.
                if (BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert && (model.maxFailedLogin > 10 || model.maxFailedLogin <= 0)) throw new Exception("بیشترین تعداد لاگین ناموفق باید بین ۰ و ۱۰ باشد");
                // The null-conditional chain treats a missing sendMessageByLogin as disabled, so a
                // template is only required when the feature is switched on.
                if (model.sendMessageByLogin?.enable ?? false)
                {
                    if (string.IsNullOrEmpty(model.sendMessageByLogin?.template)) throw new Exception("متن قالب پیام در قسمت ارسال پیام زمان ورود نمی‌تواند خالی باشد");
                }

                if (model.sessionTime < 1) throw new Exception("حداقل زمان نشست باید یک دقیقه باشد");
                // Upload sizes below 1024 are rejected, so 1023 fails and 1024 passes.
                if (model.maxUploadLength < 1024) throw new Exception("حداقل میزان آپلود باید ۱۰۲۴ کیلو بایت باشد");
                if (BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert && model.exportDataMaxRow <= 0)
                    throw new Exception("بیشترین تعداد رکورد در خروجی اکسل باید یک عدد مثبت باشد");
                // With SecurityCert licensed, integrityFailActions must hold at least one entry.
                if (BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License.SecurityCert && model.integrityFailActions.Count <= 0) throw new Exception("برای عملیات خطای صحت حداقل یک عملیات باید انتخاب شود");
                // Each login picture is identified by its name, which is a tbl_Files Id. The
                // counter i is 1-based, so the error names the picture the way a user counts it.
                if (model.pics?.Count > 0)
                {
                    int i = 0;
                    foreach (var item in model.pics)
                    {
                        var pic = db.tbl_Files.FirstOrDefault(m => m.Id == item.name);
                        i++;
                        if (pic == null)
                        {
                            throw new UserErrorException($"عکس شماره {i} برای صفحه لاگین را هنوز انتخاب نکرده‌اید");
                        }

                        // The stored bytes are decoded as an image only to read their dimensions.
                        using (var ms = new System.IO.MemoryStream(pic.Data))
                        {
                            Image img = Image.FromStream(ms);
                            if (img.Size.Width < 800)
                            {
                                if (img.Size.Height < 600)
                                {
                                    throw new UserErrorException($"عکس شماره {i} ابعاد کوچکی دارد. حداقل ابعاد عکس باید ۸۰۰x۶۰۰ باشد");

                                }
                            }
                        }
                    }
                }
                // Logos are only accepted when logo upload is enabled; when it is off, both stored
                // logos are cleared.
                if (AppSettings.uploadLogo())
                {
                    if (!string.IsNullOrEmpty(model.logo))
                    {
                        // The logo arrives as a data URL; for "data:image/png;base64,AAAA" the
                        // first replace leaves "image/png" and the second leaves "AAAA". A string
                        // that does not match is left unchanged by both replaces.
                        string mime = Regex.Replace(model.logo, @"data:(.*?);base64,.*", "$1");
                        var base64 = Regex.Replace(model.logo, @"data:.*?;base64,", "");
                        FileHelper.checkName(mime);
                        settings.Logo = System.Convert.FromBase64String(base64);

                    }
                    // An empty logoInverse leaves the stored inverse logo as it is; only a
                    // non-empty value replaces it.
                    if (!string.IsNullOrEmpty(model.logoInverse))
                    {
                        string mime = Regex.Replace(model.logoInverse, @"data:(.*?);base64,.*", "$1");
                        var base64 = Regex.Replace(model.logoInverse, @"data:.*?;base64,", "");
                        FileHelper.checkName(mime);
                        settings.LogoInverse = System.Convert.FromBase64String(base64);
                    }

                }
                else
                {
                    settings.LogoInverse = null;
                    settings.Logo = null;
                }
            }
            catch (Exception e)
            {
                // Every failed validation is logged with the submitted model before the exception
                // goes back to the caller.
                await LogManager.Instance.Log(this, "Settings", "Save", "Failed", e.Message,
                  JsonConvert.SerializeObject(model));
                throw e;
            }
            // The whole submitted model, logo data URLs included, is kept as JSON in JsonProps;
            // this is what GeneralSetting later reads back.
            settings.JsonProps = JsonConvert.SerializeObject(model);
            db.SaveChanges();
            await LogManager.Instance.Log(this, "Settings", "Save", "Ok", null, JsonConvert.SerializeObject(model));
            // GetInstance is called with true only after SaveChanges, so it runs against the row
            // that now holds the new JsonProps.
            GeneralSetting.GetInstance(true);
            return Ok(new {
                succss = true,
                brand = model.Brand
            });
        }

        [System.Web.Http.HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetLogo(int id)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // A positive id selects the inverse logo, and zero or a negative id selects the
                // normal one.
                var logo = id > 0 ? db.tbl_Settings.FirstOrDefault().LogoInverse : db.tbl_Settings.FirstOrDefault().Logo;
                // When logo upload is disabled, any stored logo is ignored and the bundled default
                // is always served.
                if (!AppSettings.uploadLogo())
                {
                    logo = null;
                }
                if (logo == null)
                {
                    // The fallback follows the same id rule: id 1 gives icon-inverse.png and id 0
                    // gives logo_half.png.
                    logo = System.IO.File.ReadAllBytes(System.Web.Hosting.HostingEnvironment.MapPath(id > 0 ? "~/images/icon-inverse.png" : "~/images/logo_half.png"));
                }
                var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new ByteArrayContent(logo);
                response.Content.Headers.ContentLength = logo.Length;
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline")
                {
                    FileName = "logo.png",

                };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");
                // Logos may be cached by shared caches for one day, so a changed logo can take up
                // to a day to reach clients that already hold a copy.
                response.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    Public = true,
                    MaxAge = TimeSpan.FromDays(1),
                };
                return response;
            }
        }

        [System.Web.Http.HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetBackgroud(int id)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var setting = GeneralSetting.GetInstance();
                var background = db.tbl_Files.FirstOrDefault(m => m.Id == id);
                // Only files listed in the current settings' pics may be fetched anonymously; any
                // other id, or a listed id with no file row, throws instead of serving data.
                if (setting.pics == null || !setting.pics.Select(m => m.name).Contains(id) || background == null)
                {
                    throw new Exception("invalid id");
                }
                var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new ByteArrayContent(background.Data);
                response.Content.Headers.ContentLength = background.Data.Length;
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline")
                {
                    FileName = "back",

                };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");
                response.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    Public = true,
                    MaxAge = TimeSpan.FromDays(1),
                };
                return response;
            }
        }

        [System.Web.Http.HttpGet]
        [AllowAnonymous]
        public HttpResponseMessage GetLogoFile(int id)
        {
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                // Only the files of logos (login-page logos, themes) are served; another id gets the default logo.
                var logo = db.tbl_LoginPageLogo.Any(m => m.LogoId == id) || db.tbl_Files.Any(m => m.Id == id && m.Type == (int)TableEnums.Theme)
                    ? db.tbl_Files.Find(new object[] { id })?.Data : null;
                if (logo == null)
                {
                    // As in GetLogo, a positive id falls back to the inverse icon and any other id
                    // to the half logo.
                    logo = System.IO.File.ReadAllBytes(System.Web.Hosting.HostingEnvironment.MapPath(id > 0 ? "~/images/icon-inverse.png" : "~/images/logo_half.png"));
                }
                var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new ByteArrayContent(logo);
                response.Content.Headers.ContentLength = logo.Length;
                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline")
                {
                    FileName = "logo.png",

                };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpg");
                response.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    Public = true,
                    MaxAge = TimeSpan.FromDays(1),
                };
                return response;
            }
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult updateApp()
        {
            LogManager.RouteInfo RouteInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.Functions.EditSeetings, User.Identity.Name, RouteInfo);
            // Route info is passed on so the update is recorded against this request.
            KpiListApp.UpdateAppVersion(RouteInfo);
            return Ok();
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult Test(MailModel model)
        {

            LogManager.RouteInfo RouteInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.Functions.EditSeetings, User.Identity.Name, RouteInfo);

            // Cert is filled through the out parameter of TestEmail, so it holds whatever
            // certificate the test reached before it failed.
            X509Certificate2 Cert = null;
            try
            {
                // TestEmail tries the submitted settings without storing them.
                Settings.TestEmail(model, LogManager.GetRouteInfo(this), out Cert);
            }
            catch (SolmerioException e) when (e.type == 2)
            {
                if (e.type == 2)
                {
                    // Certificate validity dates are converted to Unix seconds for the client.
                    var certInfo = new
                    {
                        name = Cert.FriendlyName,
                        issuer = Cert.Issuer,
                        issuerName = Cert.IssuerName,
                        notAfter = ((DateTimeOffset)Cert.NotAfter).ToUnixTimeSeconds(),
                        notBefore = ((DateTimeOffset)Cert.NotBefore).ToUnixTimeSeconds(),
                        serial = Cert.SerialNumber,
                        subject =Cert.Subject
                    };
                    LogManager.Instance.Log(RouteInfo, "Settings", "TestEmail", "Failed", "Certificate Invalid",
                                    JsonConvert.SerializeObject(new { reason = "Certificate Invalid", certInfo, host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username }));
                    // The hash returned with the certificate details lets the client identify this
                    // exact certificate.
                    return Ok(new { succss = false, hash = CertificateTools.computeHash(Cert), cert = certInfo, reason = e.title });
                }
            }
            catch (Exception e)
            {
                // A missing "debug" app setting counts as true, so stack traces are returned
                // unless the setting is present and false; a value that is not a boolean makes
                // bool.Parse throw.
                bool debug = bool.Parse(ConfigurationManager.AppSettings["debug"]?.ToString() ?? "true");
                LogManager.Instance.Log(RouteInfo, "Settings", "TestEmail", "Failed", e.Message,
                                                        JsonConvert.SerializeObject(new { host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username, message = e.Message }));
                return Ok(new { succss = false, message = e.Message, stack = debug ? e.StackTrace : "" });
            }

            // Only host, port, ssl, timeout and username are logged; the password never goes into
            // the log.
            LogManager.Instance.Log(RouteInfo, "Settings", "TestEmail", "Ok", null,
                                        JsonConvert.SerializeObject(new { host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username }));
            return Ok(new { success = true });
        }

        [System.Web.Http.HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult Mail(MailModel model)
        {
            LogManager.RouteInfo RouteInfo = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException(Permissions.Functions.EditSeetings, User.Identity.Name, RouteInfo);


            // Model validation errors are logged and returned as a normal 200 response carrying
            // succss false and the error text, not as an HTTP error.
            if (!ModelState.IsValid)
            {
                LogManager.Instance.Log(RouteInfo, "Settings", "SaveEmail", "Failed", null,
                    JsonConvert.SerializeObject(new { host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username, message = ApiControllerHelper.GetModelSatateErrorString(ModelState) }));
                return Ok(new { succss = false, message = ApiControllerHelper.GetModelSatateErrorString(ModelState) });
            }
            X509Certificate2 Cert = null;
            try
            {
                // The settings must pass a live mail test before anything is stored, so a
                // configuration that fails the test is never saved.
                Settings.TestEmail(model, LogManager.GetRouteInfo(this), out Cert);
            }
            catch (SolmerioException e) when (Cert?.Verify() == false)
            {
                if (Cert?.Verify() == false)
                {
                    LogManager.Instance.Log(RouteInfo, "Settings", "SaveEmail", "Failed", "Certificate Invalid",
                                    JsonConvert.SerializeObject(new { reason = "Certificate Invalid", host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username, certInfo = new { name = Cert.FriendlyName, issuer = Cert.Issuer, issuerName = Cert.IssuerName, notAfter = Cert.NotAfter.Ticks / 10000, notBefore = Cert.NotBefore.Ticks / 10000, serial = Cert.SerialNumber, subject = Cert.Subject } }));
                    return Ok(new
                    {
                        succss = false,
                        hash = CertificateTools.computeHash(Cert),
                        cert = new
                        {
                            name = Cert.FriendlyName,
                            issuer = Cert.Issuer,
                            issuerName = Cert.IssuerName,
                            notAfter = Cert.NotAfter.Ticks / 10000,
                            notBefore = Cert.NotBefore.Ticks / 10000,
                            serial = Cert.SerialNumber,
                            subject = Cert.Subject
                        }
                    });
                }

            }
            catch (Exception e)
            {
                // The general failure log includes certificate details only when one was obtained.
                LogManager.Instance.Log(RouteInfo, "Settings", "SaveEmail", "Failed", e.Message,
                    JsonConvert.SerializeObject(new { message = e.Message, host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username, certInfo = Cert == null ? null : new { name = Cert.FriendlyName, issuer = Cert.Issuer, issuerName = Cert.IssuerName, notAfter = Cert.NotAfter.Ticks / 10000, notBefore = Cert.NotBefore.Ticks / 10000, serial = Cert.SerialNumber, subject = Cert.Subject } }));
                return Ok(new { succss = false, message = e.Message });
            }

            // The mail JSON is written with JavaScriptSerializer, while it is read back in this
            // controller with JsonConvert.
            var serializer = new JavaScriptSerializer();

            DashboardAppDataEntities db = new DashboardAppDataEntities();

            var mailConfig = Settings.GetSettings(db);
            var currentModel = JsonConvert.DeserializeObject<MailModel>(mailConfig.Mail ?? "{}");
            if (currentModel != null && !string.IsNullOrEmpty(currentModel.password) && model.password == "********")
            {
                try
                {
                    model.password = Obfuscator.DeObfuscate(currentModel.password, RouteInfo);
                }
                catch (Exception)
                {

                }
            }
            model.password = Obfuscator.Obfuscate(model.password, RouteInfo);
            mailConfig.Mail = serializer.Serialize(model);
            db.SaveChanges();
            LogManager.Instance.Log(RouteInfo, "Settings", "SaveEmail", "Ok", null,
                                                        JsonConvert.SerializeObject(new { host = model.host, port = model.port, ssl = model.ssl, timeout = model.timeout, username = model.username }));

            return Ok(new { success = true });
        }

    }
}
