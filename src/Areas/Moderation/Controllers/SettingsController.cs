/*
 * Serves the moderation pages for mail and general settings, and every action first requires the
 * MailSettings functional permission. Test and the Mail POST both run Settings.TestEmail, which
 * hands back the server certificate through an out parameter. Each outcome is logged with host,
 * port, ssl, timeout and username, but never the password. A certificate failure returns the
 * certificate hash and its X.500 fields so the page can show them. Mail saves only after the test
 * succeeds. A password of eight asterisks means the stored password is kept.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Web.Areas.Moderation.Controllers
{
    public class SettingsController : Controller
    {
        public ActionResult Mail()
        {
            var routeData = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.DeviceType.MailSettings, this.User.Identity.Name, routeData);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var settings = BLL.Process.Settings.GetSettings(new EDMs.DashboardAppDataEntities());
            // HtmlString makes the view write the stored mail JSON as it is, without HTML
            // encoding.
            ViewBag.Mail = new System.Web.HtmlString(settings.Mail);
            return View();
        }

        [HttpPost]
        [MvcApplication.ValidateAntiForgeryHeader]
        public ActionResult Test(BLL.Process.MailModel model)
        {
            var routeData = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.DeviceType.MailSettings, this.User.Identity.Name, routeData);
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            try
            {
                // cert is filled only through this out parameter, and the catch blocks below read
                // it.
                BLL.Process.Settings.TestEmail(model, BLL.Log.LogManager.GetRouteInfo(this), out cert);
            }
            catch (BLL.Process.SolmerioException ex) when (ex.type == 2)
            {
                if (ex.type == 2)
                {
                    var x500 = new { FriendlyName = cert.FriendlyName, Issuer = cert.Issuer, IssuerName = cert.IssuerName, NotAfter = cert.NotAfter, NotBefore = cert.NotBefore, SerialNumber = cert.SerialNumber, Subject = cert.Subject };
                    BLL.Log.LogManager.Instance.Log(routeData, "Settings", "TestEmail", "Failed", "Certificate Invalid", Newtonsoft.Json.JsonConvert.SerializeObject(
                        new
                        {
                            err = "Certificate Invalid",
                            x500,
                            host = model.host,
                            port = model.port,
                            ssl = model.ssl,
                            timeout = model.timeout,
                            username = model.username,
                        })
                        );
                    // Failure response for type 2, which this code logs as "Certificate Invalid":
                    // it carries the certificate hash from CertificateTools, the X.500 fields and
                    // the exception title.
                    return Json(new { iserr = false, cert = BLL.Security.CertificateTools.computeHash(cert), x500, message = ex.title });
                }
            }
            catch (Exception ex)
            {
                // A missing "debug" app setting counts as true, so stack traces are returned by
                // default; a value that is not "true" or "false" makes bool.Parse throw inside
                // this catch.
                var debug = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["debug"]?.ToString() ?? "true");
                BLL.Log.LogManager.Instance.Log(routeData, "Settings", "TestEmail", "Failed", ex.Message, Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        host = model.host,
                        port = model.port,
                        ssl = model.ssl,
                        timeout = model.timeout,
                        username = model.username,
                        error = ex.Message
                    })
                    );
                return Json(new { iserr = false, message = ex.Message, details = debug ? ex.StackTrace : "" });
            }
            BLL.Log.LogManager.Instance.Log(routeData, "Settings", "TestEmail", "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(
              new
              {
                  host = model.host,
                  port = model.port,
                  ssl = model.ssl,
                  timeout = model.timeout,
                  username = model.username,
              })
              );
            return Json(new { iserr = true });

        }

        [HttpPost]
        [MvcApplication.ValidateAntiForgeryHeader]
        public ActionResult Mail(BLL.Process.MailModel model)
        {
            var routeData = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.DeviceType.MailSettings, this.User.Identity.Name, routeData);
            // Invalid input is logged and rejected before any connection is tried.
            if (!ModelState.IsValid)
            {
                BLL.Log.LogManager.Instance.Log(routeData, "Settings", "SaveEmail", "Failed", null, Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        host = model.host,
                        port = model.port,
                        ssl = model.ssl,
                        timeout = model.timeout,
                        username = model.username,
                        error = BLL.Process.ControllerHelper.GetModelSatateErrorString(ModelState)
                    })
                    );
                return Json(new { iserr = false, message = BLL.Process.ControllerHelper.GetModelSatateErrorString(ModelState) });
            }
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;
            try
            {
                // The settings are stored only if this test passes; every failure path below
                // returns before the save.
                BLL.Process.Settings.TestEmail(model, BLL.Log.LogManager.GetRouteInfo(this), out cert);
            }
            catch (BLL.Process.SolmerioException) when (cert?.Verify() == false)
            {
                if (cert?.Verify() == false)
                {
                    BLL.Log.LogManager.Instance.Log(routeData, "Settings", "SaveEmail", "Failed", "Certificate Invalid", Newtonsoft.Json.JsonConvert.SerializeObject(
                        new
                        {
                            err = "Certificate Invalid",
                            host = model.host,
                            port = model.port,
                            ssl = model.ssl,
                            timeout = model.timeout,
                            username = model.username,
                            x500 = new
                            {
                                FriendlyName = cert.FriendlyName,
                                Issuer = cert.Issuer,
                                IssuerName = cert.IssuerName,
                                NotAfter = cert.NotAfter.Ticks / 10000,
                                NotBefore = cert.NotBefore.Ticks / 10000,
                                SerialNumber = cert.SerialNumber,
                                Subject = cert.Subject
                            }
                        })
                        );
                    return Json(new
                    {
                        iserr = false,
                        message = BLL.Security.CertificateTools.computeHash(cert),
                        x500 = new
                        {
                            FriendlyName = cert.FriendlyName,
                            Issuer = cert.Issuer,
                            IssuerName = cert.IssuerName,
                            NotAfter = cert.NotAfter.Ticks / 10000,
                            NotBefore = cert.NotBefore.Ticks / 10000,
                            SerialNumber = cert.SerialNumber,
                            Subject = cert.Subject
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                BLL.Log.LogManager.Instance.Log(routeData, "Settings", "SaveEmail", "Failed", ex.Message, Newtonsoft.Json.JsonConvert.SerializeObject(
                       new
                       {
                           err = ex.Message,
                           host = model.host,
                           port = model.port,
                           ssl = model.ssl,
                           timeout = model.timeout,
                           username = model.username,
                           x500 = cert == null ? null : new
                           {
                               FriendlyName = cert.FriendlyName,
                               Issuer = cert.Issuer,
                               IssuerName = cert.IssuerName,
                               NotAfter = cert.NotAfter.Ticks / 10000,
                               NotBefore = cert.NotBefore.Ticks / 10000,
                               SerialNumber = cert.SerialNumber,
                               Subject = cert.Subject
                           }
                       })
                       );
                return Json(new { iserr = false, message = ex.Message });
            }

            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var context = new EDMs.DashboardAppDataEntities();
            var settings = BLL.Process.Settings.GetSettings(context);
            // An empty stored value is read as "{}", which gives a model with no password, so no
            // stored password can be reused.
            var oldSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Process.MailModel>(settings.Mail ?? "{}");
            if (oldSettings != null && !string.IsNullOrEmpty(oldSettings.password))
            {
                if (model.password == "********")
                {
                    try
                    {
                        model.password = BLL.Security.Obfuscator.DeObfuscate(oldSettings.password, routeData);
                    }
                    catch (Exception) { }
                }
            }
            model.password = BLL.Security.Obfuscator.Obfuscate(model.password, routeData);
            settings.Mail = serializer.Serialize(model);
            context.SaveChanges();
            BLL.Log.LogManager.Instance.Log(routeData, "Settings", "SaveEmail", "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(
               new
               {
                   host = model.host,
                   port = model.port,
                   ssl = model.ssl,
                   timeout = model.timeout,
                   username = model.username,
               })
               );
            return Json(new { iserr = true });
        }

        public ActionResult GeneralSettings()
        {
            var routeData = BLL.Log.LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(BLL.Security.DeviceType.MailSettings, this.User.Identity.Name, routeData);
            // This page is gated by the MailSettings permission as well; the settings are
            // serialized to JSON and written into the view unencoded through HtmlString.
            var settings = BLL.Process.GeneralSetting.GetInstance(false);
            ViewBag.model = new System.Web.HtmlString(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(settings));
            return View();
        }
    }
}
