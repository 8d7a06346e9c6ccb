/*
 * Serves HTTP GET endpoints that report which roles hold which actions on one data source, chart,
 * menu or main menu. Each endpoint first checks the caller for the ModifyObject permission on that
 * object. It then queries security_PermissionsInRoles through its own DashboardAppDataEntities
 * context, groups the rows by role, and returns them under a roles property. The endpoints share
 * no state.
 */
using BLL.Dashboard;
using BLL.Log;
using BLL.Security;
using BLL.Telerik;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;

namespace Web.api
{
    public class PermissionsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetDatasourcePermissions(int id)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // The permission check comes before the query, so no role data is read for a caller
            // who lacks ModifyObject on this data source.
            Permissions.HasPermissionForActionWithException(ObjectType.DataSource, id, (int)Permissions.PermissionType.ModifyObject, User.Identity.Name, route);
            var securityDB = new DashboardAppDataEntities();
            // Action values are added up per role. For example, rows with actions 1 and 2 for role
            // 5 yield roleId 5 with actionSum 3.
            var roles = (from r in securityDB.security_PermissionsInRoles where (r.ObjectId == id && r.ObjectType == (int)ObjectType.DataSource) select new { roleId = r.RoleId, action = r.Action }).GroupBy(m => m.roleId).Select(m => new { roleId = m.Key, actionSum = m.Sum(n => n.action) });
            return Ok(new { roles = roles.ToList() });
        }
        [HttpGet]
        public IHttpActionResult GetChartPermissions(int id)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(ObjectType.DashboardObject, id, (int)Permissions.PermissionType.ModifyObject, User.Identity.Name, route);
            var securityDB = new DashboardAppDataEntities();
            // Actions up to ModifyObject are summed into actionSum, and larger actions are listed
            // one by one in extra. The nullable Sum with ?? 0 gives 0 when a role has only larger
            // actions.
            var roles = (from r in securityDB.security_PermissionsInRoles where (r.ObjectId == id && r.ObjectType == (int)ObjectType.DashboardObject) select new { roleId = r.RoleId, action = r.Action }).GroupBy(m => m.roleId).Select(m => new { roleId = m.Key, actionSum = m.Where(r => r.action <= (int)Permissions.PermissionType.ModifyObject).Sum(n => (int?)n.action) ?? 0,extra= m.Where(r => r.action > (int)Permissions.PermissionType.ModifyObject).Select(r=>r.action).ToList() }).ToList();
            return Ok(new { roles = roles });
        }
        [HttpGet]
        public IHttpActionResult GetMenuPermissions(int id)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            Permissions.HasPermissionForActionWithException(ObjectType.Menu, id, (int)Permissions.PermissionType.ModifyObject, User.Identity.Name, route);
            var securityDB = new DashboardAppDataEntities();
            // Rows stored under MainMenu with the same id are counted here too, so their actions
            // join the per-role sums.
            var roles = (from r in securityDB.security_PermissionsInRoles where (r.ObjectId == id && (r.ObjectType == (int)ObjectType.Menu || r.ObjectType == (int)ObjectType.MainMenu)) select new { roleId = r.RoleId, action = r.Action }).GroupBy(m => m.roleId).Select(m => new { roleId = m.Key, actionSum = m.Sum(n => n.action) });
            return Ok(new { roles = roles.ToList() });
        }
        [HttpGet]
        public IHttpActionResult GetMainmenuPermissions(int id)
        {
            LogManager.RouteInfo route = LogManager.GetRouteInfo(this);
            // Unlike the menu endpoint, this one reads only MainMenu rows.
            Permissions.HasPermissionForActionWithException(ObjectType.MainMenu, id, (int)Permissions.PermissionType.ModifyObject, User.Identity.Name, route);
            var securityDB = new DashboardAppDataEntities();
            var roles = (from r in securityDB.security_PermissionsInRoles where (r.ObjectId == id && r.ObjectType == (int)ObjectType.MainMenu) select new { roleId = r.RoleId, action = r.Action }).GroupBy(m => m.roleId).Select(m => new { roleId = m.Key, actionSum = m.Sum(n => n.action) });
            return Ok(new { roles = roles.ToList() });
        }
    }

    public class RoleJsonModel
    {
        public int id { get; set; }

        public string name { get; set; }
    }
}
