/*
 * Web API controller for the theme records in tbl_Themes. Every action first checks the client
 * license's Theme flag and throws a SolmerioException when it is off. The two read actions load
 * themes and fetch the current user's permissions for all of them in one batch call. They return
 * only themes with ViewPermission, wrapped as Item1. Save creates or updates a theme, storing the
 * whole ThemeModel as JSON in Detail, and delete checks the delete permission before removing the
 * row.
 */
using BLL;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Dynamic;
using System.Web;
using System.Web.Http;
using System.Data.Entity;
using RestSharp;
using static BLL.Security.Permissions;
using Newtonsoft.Json.Linq;
using BLL.Exceptions;

namespace Web.api
{
    public class ThemesController : ApiController
    {
        [HttpGet]
        public IHttpActionResult getNames()
        {
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License;
            if (!license.Theme)
                throw new BLL.Process.SolmerioException("Access Denied", "ماژول مدیریت پوسته‌ها را ندارید");

            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var themes = context.tbl_Themes.Select(m => new { id = m.Id, name = m.Name, permissions = new ObjectPemission() }).ToList();
                List<ObjectPemission> auth = BLL.Security.Permissions
                    .getObjectPemissions((int)SystemObjects.theme, themes.Select(m => m.id).ToList(), User.Identity.Name);
                // A theme with no matching entry gets null permissions, and the null-coalescing
                // false drops it. For example, with themes 1, 2 and 3 and entries for 1 and 3
                // where only 3 has view, only theme 3 is returned.
                var Models = themes.Select(m => new { id = m.id, name = m.name, permissions = auth.FirstOrDefault(p => p.Id == m.id) }).Where(m=>m.permissions?.ViewPermission ?? false).ToList<dynamic>();
                return Ok(new { Item1 = Models });
            }
        }

        [HttpGet]
        public IHttpActionResult Get()
        {
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License;
            if (!license.Theme)
                throw new BLL.Process.SolmerioException("Access Denied", "ماژول مدیریت پوسته‌ها را ندارید");

            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var themes = context.tbl_Themes.ToList();
                List<ObjectPemission> auth = BLL.Security.Permissions
                    .getObjectPemissions((int)SystemObjects.theme, themes.Select(m => m.Id).ToList(), User.Identity.Name);

                var Models = themes.Select(m =>
                {
                    // Detail must hold ThemeModel JSON; the name and id columns then overwrite
                    // whatever the JSON carried, since Save stores the id as sent, which is 0 for
                    // a new theme.
                    ThemeModel theme = JsonConvert.DeserializeObject<ThemeModel>(m.Detail);
                    theme.name = m.Name;
                    theme.id = m.Id;
                    // As in getNames, themes with no matching permission entry, or without
                    // ViewPermission, are dropped from the list.
                    theme.permissions = auth.FirstOrDefault(p => p.Id == m.Id);
                    return theme;
                }).Where(m => m.permissions?.ViewPermission ?? false).ToList();
                return Ok(new { Item1 = Models });
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public void delete(int id)
        {
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License;
            if (!license.Theme)
                throw new BLL.Process.SolmerioException("Access Denied", "ماژول مدیریت پوسته‌ها را ندارید");

            // The check throws when the user lacks delete rights, so the database is never opened
            // for a denied request.
            Permissions.HasPermissionForActionWithException((int)SystemObjects.theme, new List<int> { id }, (int)ActionType.delete, User.Identity.Name);
            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                var model = context.tbl_Themes.Find(id);
                context.tbl_Themes.Remove(model);
                context.SaveChanges();
            }
        }

        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult Save(ThemeModel model)
        {
            var license = BLL.ApplicationLicense.ClientLicenseManager.GetInstance().License;
            if (!license.Theme)
                throw new BLL.Process.SolmerioException("Access Denied", "ماژول مدیریت پوسته‌ها را ندارید");

            using (DashboardAppDataEntities context = new DashboardAppDataEntities())
            {
                tbl_Themes dbModel = new tbl_Themes();
                // Holds the previously saved model, so the old logo id can be recovered on update;
                // it stays null for new themes or an empty Detail.
                ThemeModel stored = null;
                // A positive id means update with the edit permission; zero or negative creates a
                // new row and needs the createTheme functional permission.
                if (model.id > 0)
                {
                    Permissions.HasPermissionForActionWithException((int)SystemObjects.theme, new List<int> { model.id }, (int)ActionType.edit, User.Identity.Name);
                    dbModel = context.tbl_Themes.Find(model.id);
                    if (!string.IsNullOrEmpty(dbModel.Detail))
                        stored = JsonConvert.DeserializeObject<ThemeModel>(dbModel.Detail);
                }
                else
                {
                    Permissions.HasFunctionalPermissionWithException((int)FunctionalOperation.createTheme, User.Identity.Name);
                    // The entity is tracked from here on, so the Name and Detail assignments below
                    // are persisted by the single SaveChanges.
                    context.tbl_Themes.Add(dbModel);
                }
                if (!string.IsNullOrEmpty(model.logo))
                {
                    tbl_Files f = FileHelper.saveFileFromBase64(model.logo, context, User.Identity.Name, (int)TableEnums.Theme);
                    // When a new logo replaces an existing one, the old file row is removed so it
                    // is not left behind.
                    if (stored != null && stored.logoId > 0)
                    {
                        var oldLogoId = stored.logoId;
                        var oldFile = context.tbl_Files.FirstOrDefault(m => m.Id == oldLogoId);
                        if (oldFile != null)
                            context.tbl_Files.Remove(oldFile);
                    }

                    model.logoId = f.Id;
                    // Clearing the base64 data keeps the image out of the serialized Detail; only
                    // the file id is stored.
                    model.logo = null;
                }
                else if (model.logoId > 0)
                {
                    // The client's logoId is not kept as sent: it is reset to the stored value, or
                    // 0 for a new theme. A request with logoId 7 against a stored 4 saves 4.
                    model.logoId = stored != null ? stored.logoId : 0;
                }

                dbModel.Name = model.name;
                dbModel.Detail = JsonConvert.SerializeObject(model);
                context.SaveChanges();
                // The generated key is copied back after SaveChanges so a newly created theme is
                // returned with its real id.
                model.id = dbModel.Id;
                return Ok(model);
            }
        }

    }
}
