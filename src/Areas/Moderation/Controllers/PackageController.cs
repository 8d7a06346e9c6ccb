/*
 * Handles package management requests in the moderation area and answers each one with JSON.
 * Create, Edit and Delete first run the functional permission check for the reporting, chart,
 * datasource and package device types. Edit and Delete then call the package edit check before
 * changing anything. Each package's role permissions are rows in security_PermissionsInRoles,
 * tagged with the package object type and keyed by the package id. GetRoles and GetInfo feed the
 * editing form with role names and the current permission of each role. Responses use iserr = true
 * for success and iserr = false with a message for failure.
 */
using BLL.Process;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BLL.Security;
using BLL.Log;
using Newtonsoft.Json;
using BLL.Language;
using Messages = BLL.Language.Messages;

namespace Web.Areas.Moderation.Controllers
{
    public class PackageController : Controller
    {
        /// <summary>
        /// Every permission query and insert here filters or tags by this value, so permission rows
        /// of other object types that share an ObjectId are never read or removed.
        /// </summary>
        private const int PackageObjectType = (int)BLL.Dashboard.ObjectType.Package;
        /// <summary>
        /// One context per controller instance, shared by all actions on it, so each SaveChanges
        /// writes whatever that request has tracked.
        /// </summary>
        EDMs.DashboardAppDataEntities db = new EDMs.DashboardAppDataEntities();
        public JsonResult Create(string name, int scope, int? parentId = null, List<string> permissions = null)
        {
            // The parent is checked before the permission check, so an unknown parent id is
            // reported even to a caller without package rights.
            if (parentId.HasValue && db.tbl_Packages.Count(m => m.Id == parentId) == 0)
                return Json(new { iserr = false, message = "شناسه پدر اشتباه است" });

            var routeData = LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(new[] { DeviceType.Reporting, DeviceType.Chart, DeviceType.Datasource, DeviceType.Package }, this.User.Identity.Name, routeData);
            var pack = new EDMs.tbl_Packages();
            pack.Name = name;
            pack.Scope = scope;
            pack.Parent = parentId;
            // The current user becomes the owner; the user must exist, because .Id is read
            // straight off the lookup result.
            pack.Owner = Users.getUserByUsername(this.User.Identity.Name).Id;
            db.tbl_Packages.Add(pack);
            // Saving here, before the permissions loop, gives pack.Id the stored key that each
            // permission row refers to; the permissions are written by separate calls after the
            // package already exists.
            db.SaveChanges();
            if (permissions != null)
            {
                foreach (var per in permissions)
                {
                    // Each entry has the form "action-roleId", so "3-7" grants action 3 to role 7;
                    // an entry without a dash or with non-numeric parts throws before any later
                    // entries are added.
                    var spl = per.Split('-');
                    var action = int.Parse(spl[0]);
                    var roleId = int.Parse(spl[1]);
                    Roles.AddPermissionToRole(roleId, action, pack.Id, PackageObjectType);
                }
            }
            return Json(new { iserr = true, value = new { name = pack.Name, id = pack.Id } });
        }
        public JsonResult Edit(int id, string name, List<string> permissions = null)
        {
            var pack = db.tbl_Packages.Find(id);
            var routeData = LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(new[] { DeviceType.Reporting, DeviceType.Chart, DeviceType.Datasource, DeviceType.Package }, this.User.Identity.Name, routeData);
            // Runs after the functional check and before any change, so a refused request leaves
            // the package and its permissions as they were.
            BLL.Process.Packages.hasEditPermission(id, pack.Scope, this.User.Identity.Name);

            pack.Name = name;
            db.SaveChanges();
            Messages.SetMessageForUser(BLL.Language.ObjectType.Package, id, name, this.User.Identity.Name);

            // Permissions are replaced, not merged: all existing rows for this package are deleted
            // and saved before the submitted list is added, so a null list leaves the package with
            // no role permissions.
            var rems = db.security_PermissionsInRoles.Where(m => m.ObjectType == PackageObjectType && m.ObjectId == id).ToList();
            db.security_PermissionsInRoles.RemoveRange(rems);
            db.SaveChanges();

            if (permissions != null)
            {
                foreach (var per in permissions)
                {
                    var spl = per.Split('-');
                    var action = int.Parse(spl[0]);
                    var roleId = int.Parse(spl[1]);
                    Roles.AddPermissionToRole(roleId, action, pack.Id, PackageObjectType);
                }
            }
            return Json(new { iserr = true, value = new { name = pack.Name, id = pack.Id } });
        }
        public JsonResult Delete(int id)
        {
            var pack = db.tbl_Packages.Find(id);
            var routeData = LogManager.GetRouteInfo(this);
            BLL.Security.Permissions.HasFunctionalPermissionWithException(new[] { DeviceType.Reporting, DeviceType.Chart, DeviceType.Datasource, DeviceType.Package }, this.User.Identity.Name, routeData);
            BLL.Process.Packages.hasEditPermission(id, pack.Scope, this.User.Identity.Name);
            var rems = db.security_PermissionsInRoles.Where(m => m.ObjectType == PackageObjectType && m.ObjectId == id).ToList();
            db.security_PermissionsInRoles.RemoveRange(rems);
            // The permission rows and the package are removed in one SaveChanges.
            db.tbl_Packages.Remove(pack);
            db.SaveChanges();
            return Json(new { iserr = true });
        }
        public JsonResult GetRoles()
        {
            return Json(new
            {
                iserr = true,
                roles = db.security_Roles.Select(m => new { name = m.RoleName, id = m.Id }).ToList()
            });
        }
        public JsonResult GetInfo(int id)
        {
            // The rows are loaded with ToList, so the grouping runs in memory. Each role keeps
            // only its highest Action: if role 5 has rows with actions 1 and 3, it appears once as
            // {RoleId 5, Action 3}.
            var defs = db.security_PermissionsInRoles.Where(m => m.ObjectType == PackageObjectType && m.ObjectId == id)
                .Select(m => new { RoleId = m.RoleId, Action = m.Action }).ToList()
                .GroupBy(m => m.RoleId)
                .Select(m => new { RoleId = m.First().RoleId, Action = m.Max(n => n.Action) }).ToList();

            var pack = db.tbl_Packages.Find(id);
            return Json(new
            {
                iserr = true,
                roles = db.security_Roles.Select(m => new { name = m.RoleName, id = m.Id }).ToList(),
                package = new
                {
                    id = pack.Id,
                    name = pack.Name,
                    permissions = defs
                }
            });
        }

        /// <summary>
        /// Maps a chart type number to an icon image wrapped in an HTML span; a number outside 1–9
        /// leaves the icon empty, so the src becomes just the application path.
        /// </summary>
        private string chartTypeIcon(int i)
        {
            var icon = "";
            switch (i)
            {
                case 1: icon = "Images/bar.png"; break;
                case 4: icon = "Images/guage.png"; break;
                case 2: icon = "Images/pie.png"; break;
                case 3: icon = "Images/line.png"; break;
                case 5: icon = "Images/table.png"; break;
                case 6: icon = "Images/map.png"; break;
                case 7: icon = "Images/combo_box.png"; break;
                case 8: icon = "Images/radar_plot.png"; break;
                case 9: icon = "Images/tree.png"; break;
            }

            icon = System.Web.HttpRuntime.AppDomainAppVirtualPath + "/" + icon;
            // Joining the path to the icon doubles the slash when the application runs at the
            // root: "/" + "/" + "Images/bar.png" gives "//Images/bar.png", which becomes
            // "/Images/bar.png", while "/app" gives "/app/Images/bar.png".
            icon = icon.Replace("//", "/");

            return string.Format("<span><img style='margin-right: 5px;' width='18' src='{0}' /></span>", icon);
        }
    }
}
