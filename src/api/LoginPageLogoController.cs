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
                var role = db.tbl_LoginPageLogo.Find(id);
                db.tbl_LoginPageLogo.Remove(role);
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
                var role = new tbl_LoginPageLogo();
                if (model.id > 0)
                {
                    role = db.tbl_LoginPageLogo.Find(model.id);
                }
                else db.tbl_LoginPageLogo.Add(role);

                if (!string.IsNullOrEmpty(model.logo))
                {
                    var logo = FileHelper.saveFileFromBase64(model.logo, db, User.Identity.Name, 0);

                    if (role.LogoId > 0)
                    {
                        var oldlogo = db.tbl_Files.Find(role.LogoId);
                        db.tbl_Files.Remove(oldlogo);
                    }
                    role.LogoId = logo.Id;
                    model.logo = null;
                }


                role.Description = model.loginText;
                role.Url = model.name;
                role.date = DateTime.Now;
                role.userId = Users.getUserByUsername(User.Identity.Name).Id; ;
                db.SaveChanges();
                model.id = role.Id;


                return Ok(model);
            }
        }
    }
}
