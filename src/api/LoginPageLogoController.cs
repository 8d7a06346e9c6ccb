/*
 * Serves a web API for the login page logo records in tbl_LoginPageLogo. It can list them, delete
 * one by id, or create and update one along with its stored logo file. Each action first gets
 * route info and calls Permissions.HasFunctionalPermissionWithException for the UserPage
 * functionality. Only then does it open its own DashboardAppDataEntities context, which is
 * disposed when the request ends.
 */
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;
using System.Web.UI;
using static Web.WebApiConfig;

namespace Web.api
{
    public class LoginPageLogoController : ApiController
    {
        [HttpGet]
        public IHttpActionResult Get()
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)BLL.Common.Dictionaries.ApplicationFunctionality.UserPage, User.Identity.Name, route);
            using (var db = new DashboardAppDataEntities())
            {
                // The projection renames Url to name and Description to loginText, so the client
                // sees the same field names that Save reads from ThemeModel.
                var list = db.tbl_LoginPageLogo
                    .Select(m => new { name = m.Url, loginText = m.Description, id = m.Id, logoId = m.LogoId }).ToList();

                return Ok(new { items = list });
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public void delete(int id)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)BLL.Common.Dictionaries.ApplicationFunctionality.UserPage, User.Identity.Name, route);
            using (var db = new DashboardAppDataEntities())
            {
                // Find looks in the context's tracked entities before it queries the database by
                // primary key.
                var loginPageLogo = db.tbl_LoginPageLogo.Find(id);
                db.tbl_LoginPageLogo.Remove(loginPageLogo);
                db.SaveChanges();
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IHttpActionResult Save(ThemeModel model)
        {
            var route = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)BLL.Common.Dictionaries.ApplicationFunctionality.UserPage, User.Identity.Name, route);
            using (var db = new DashboardAppDataEntities())
            {
                var loginPageLogo = new tbl_LoginPageLogo();
                // An id above zero updates the existing row. Zero or a negative id creates a new
                // row, which is added to the context before its fields are set so the single
                // SaveChanges below inserts it.
                if (model.id > 0)
                {
                    loginPageLogo = db.tbl_LoginPageLogo.Find(model.id);
                }
                else db.tbl_LoginPageLogo.Add(loginPageLogo);

                if (!string.IsNullOrEmpty(model.logo))
                {
                    // A non-empty logo is treated as base64 file content and saved through
                    // FileHelper. If the row already points to a file, that old tbl_Files row is
                    // removed in the same context, so the swap is committed together with the
                    // rest.
                    var logo = FileHelper.saveFileFromBase64(model.logo, db, User.Identity.Name, 0);

                    if (loginPageLogo.LogoId > 0)
                    {
                        var oldlogo = db.tbl_Files.Find(loginPageLogo.LogoId);
                        db.tbl_Files.Remove(oldlogo);
                    }
                    loginPageLogo.LogoId = logo.Id;
                    // Clearing the base64 text keeps it out of the model echoed back in the
                    // response.
                    model.logo = null;
                }


                loginPageLogo.Description = model.loginText;
                loginPageLogo.Url = model.name;
                loginPageLogo.date = DateTime.Now;
                loginPageLogo.userId = Users.getUserByUsername(User.Identity.Name).Id; ;
                db.SaveChanges();
                // Only after SaveChanges is a new row's generated Id known, so the caller gets the
                // id it needs for later updates.
                model.id = loginPageLogo.Id;


                return Ok(model);
            }
        }
    }
}
