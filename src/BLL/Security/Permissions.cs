using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Dashboard;
using BLL.Log;
using BLL.Process;
using EDMs;

namespace BLL.Security
{
    /// <summary>
    /// The program's access rules. A user holds what any of their roles holds in
    /// security_PermissionsInRoles: functions (ObjectType FunctionObjectType, ObjectId the function
    /// id) and actions on items (ObjectType, ObjectId, Action, one flag of PermissionType per row).
    /// </summary>
    public static partial class Permissions
    {
        /// <summary>
        /// security_PermissionsInRoles.ObjectType of a function granted to a role.
        /// </summary>
        public const int FunctionObjectType = 5;

        /// <summary>
        /// Actions on an item; each row holds one, so a role's rights on an item add up.
        /// </summary>
        public enum PermissionType
        {
            View = 1,
            Edit = 2,
            Delete = 4,
            ModifyObject = 8
        }

        public enum FunctionalPermissions
        {
            ActiveDirectory = FunctionalPermission.ActiveDirectory
        }

        /// <summary>
        /// Function ids under the names the settings API uses.
        /// </summary>
        public static class Functions
        {
            public const int EditSeetings = (int)FunctionalPermission.Setting;
        }

        /// <summary>
        /// Actions on an item under the names the themes' editor uses.
        /// </summary>
        public enum ActionType
        {
            edit = PermissionType.Edit,
            delete = PermissionType.Delete
        }

        /// <summary>
        /// A user's rights on one item.
        /// </summary>
        public class ObjectPemission
        {
            public int Id { get; set; }
            public bool ViewPermission { get; set; }
            public bool EditPermission { get; set; }
            public bool DeletePermission { get; set; }
            public bool ChangePermission { get; set; }
        }

        /// <summary>
        /// An item and a role's action on it (also a chart's id and name where charts are listed).
        /// </summary>
        public class RoleAction
        {
            public int id { get; set; }
            public string name { get; set; }
            public int action { get; set; }
        }

        /// <summary>
        /// The kinds of item under the names the interval fetch pages use.
        /// </summary>
        public enum Page
        {
            FetchDatasource = ObjectType.DataSource
        }

        /// <summary>
        /// Actions under the names the interval fetch pages use.
        /// </summary>
        public enum Actions
        {
            View = PermissionType.View
        }

        /// <summary>
        /// The scope (tbl_Packages.Scope) of the folders of data sources.
        /// </summary>
        public static class ScopeAccess
        {
            public const int Personal = 2;
        }

        /// <summary>
        /// Actions under the names the user variables page uses.
        /// </summary>
        public static class Resource
        {
            public const int Resource_Control_7_Reports = (int)PermissionType.View;
        }

        /// <summary>
        /// The function that lets a user see every user, not only those of the roles they administer.
        /// </summary>
        public const int binding_PUG_LimitUserCreatorToGroup_Functional = (int)FunctionalPermission.Users_ChangeData;

        private static List<int> RoleIds(string username)
        {
            return Users.getUserByUsername(username)?.security_Roles.Select(m => m.Id).ToList() ?? new List<int>();
        }

        public static bool HasFunctionalPermission(int functionId, string username)
        {
            return HasFunctionalPermission(new[] { functionId }, username);
        }

        /// <summary>
        /// True when one of the user's roles holds any of the functions.
        /// </summary>
        public static bool HasFunctionalPermission(int[] functionIds, string username)
        {
            var roles = RoleIds(username);
            using (var db = new DashboardAppDataEntities())
                return db.security_PermissionsInRoles.Any(m => m.ObjectType == FunctionObjectType
                    && functionIds.Contains(m.ObjectId) && roles.Contains(m.RoleId));
        }

        /// <summary>
        /// The same check for callers that hold the request's route; it is not logged.
        /// </summary>
        public static bool HasFunctionalPermission(int functionId, string username, LogManager.RouteInfo routeInfo)
        {
            return HasFunctionalPermission(functionId, username);
        }

        public static void HasFunctionalPermissionWithException(int functionId, string username)
        {
            HasFunctionalPermissionWithException(functionId, username, null);
        }

        public static void HasFunctionalPermissionWithException(int functionId, string username, LogManager.RouteInfo routeInfo)
        {
            HasFunctionalPermissionWithException(new[] { functionId }, username, routeInfo);
        }

        /// <summary>
        /// Logs the check and throws when the user holds none of the functions.
        /// </summary>
        public static void HasFunctionalPermissionWithException(int[] functionIds, string username, LogManager.RouteInfo routeInfo)
        {
            Check(HasFunctionalPermission(functionIds, username), string.Join(",", functionIds), routeInfo);
        }

        /// <summary>
        /// True when one of the user's roles holds the action on the item.
        /// </summary>
        public static bool HasPermissionForAction(ObjectType type, int objectId, int action, string username)
        {
            var roles = RoleIds(username);
            using (var db = new DashboardAppDataEntities())
                return db.security_PermissionsInRoles.Any(m => m.ObjectType == (int)type && m.ObjectId == objectId
                    && (m.Action & action) == action && roles.Contains(m.RoleId));
        }

        public static void HasPermissionForActionWithException(ObjectType type, int objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            Check(HasPermissionForAction(type, objectId, action, username), type + " " + objectId + " " + action, routeInfo);
        }

        public static bool HasPermissionForAction(int type, long objectId, int action, string username)
        {
            return HasPermissionForAction((ObjectType)type, (int)objectId, action, username);
        }

        public static bool HasPermissionForAction(int type, int objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            return HasPermissionForAction((ObjectType)type, objectId, action, username);
        }

        /// <summary>
        /// The ids among the given items on which one of the user's roles holds the action.
        /// </summary>
        public static List<int> HasPermissionForAction(int type, List<int> objectIds, int action, string username)
        {
            var roles = RoleIds(username);
            using (var db = new DashboardAppDataEntities())
                return db.security_PermissionsInRoles.Where(m => m.ObjectType == type && objectIds.Contains(m.ObjectId)
                    && (m.Action & action) == action && roles.Contains(m.RoleId)).Select(m => m.ObjectId).Distinct().ToList();
        }

        public static void HasPermissionForActionWithException(int type, long objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException((ObjectType)type, (int)objectId, action, username, routeInfo);
        }

        /// <summary>
        /// Throws unless the user holds the action on every one of the items.
        /// </summary>
        public static void HasPermissionForActionWithException(int type, List<int> objectIds, int action, string username, LogManager.RouteInfo routeInfo = null)
        {
            var allowed = HasPermissionForAction(type, objectIds, action, username);
            Check(objectIds.All(allowed.Contains), type + " " + string.Join(",", objectIds) + " " + action, routeInfo);
        }

        /// <summary>
        /// The user's rights on each of the items of one type that they may at least view.
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int type, List<int> objectIds, string username)
        {
            return getObjectPemissions(type, objectIds, RoleIds(username), 0);
        }

        /// <summary>
        /// The rights the given roles (and, with depth other than 0, nothing more) hold on each
        /// of the items of one type that they may at least view.
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int type, List<int> objectIds, List<int> roleIds, int depth)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var rows = db.security_PermissionsInRoles.Where(m => m.ObjectType == type && objectIds.Contains(m.ObjectId)
                    && roleIds.Contains(m.RoleId)).Select(m => new { m.ObjectId, m.Action }).ToList();
                return rows.GroupBy(m => m.ObjectId).Select(g =>
                {
                    var sum = g.Aggregate(0, (a, m) => a | m.Action);
                    return new ObjectPemission
                    {
                        Id = g.Key,
                        ViewPermission = (sum & (int)PermissionType.View) != 0,
                        EditPermission = (sum & (int)PermissionType.Edit) != 0,
                        DeletePermission = (sum & (int)PermissionType.Delete) != 0,
                        ChangePermission = (sum & (int)PermissionType.ModifyObject) != 0
                    };
                }).Where(m => m.ViewPermission).ToList();
            }
        }

        /// <summary>
        /// Replaces the roles' rights on an item with the given ones, each "roleId-actions" where
        /// actions is a sum of PermissionType flags (one row is kept per flag). Null leaves the
        /// rights as they are.
        /// </summary>
        public static void AddRoleActios(List<string> rolesActions, int objectId, int objectType)
        {
            if (rolesActions == null)
                return;
            using (var db = new DashboardAppDataEntities())
            {
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == objectType && m.ObjectId == objectId));
                foreach (var item in rolesActions.Where(m => !string.IsNullOrEmpty(m)))
                {
                    var parts = item.Split('-');
                    var roleId = int.Parse(parts[0]);
                    var actions = int.Parse(parts[1]);
                    foreach (PermissionType flag in Enum.GetValues(typeof(PermissionType)))
                        if ((actions & (int)flag) != 0)
                            db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = roleId, ObjectType = objectType, ObjectId = objectId, Action = (int)flag });
                }
                db.SaveChanges();
            }
        }

        private static void Check(bool allowed, string subject, LogManager.RouteInfo routeInfo)
        {
            LogManager.Instance.Log(routeInfo, "Permission", "Check", allowed ? "Ok" : "Failed", subject, routeInfo?.path);
            if (!allowed)
                throw new SadafException("رد دسترسی", "شما اجازه دسترسی به این بخش را ندارید");
        }
    }
}
