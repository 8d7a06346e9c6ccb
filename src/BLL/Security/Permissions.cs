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
    public static class Permissions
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
        }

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

        public static void HasPermissionForActionWithException(int type, int objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException((ObjectType)type, objectId, action, username, routeInfo);
        }

        /// <summary>
        /// Throws unless the user holds the action on every one of the items.
        /// </summary>
        public static void HasPermissionForActionWithException(int type, List<int> objectIds, int action, string username)
        {
            foreach (var id in objectIds)
                HasPermissionForActionWithException((ObjectType)type, id, action, username, null);
        }

        /// <summary>
        /// The user's view, edit and delete rights on each of the items of one type.
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int type, List<int> objectIds, string username)
        {
            var roles = RoleIds(username);
            using (var db = new DashboardAppDataEntities())
            {
                var rows = db.security_PermissionsInRoles.Where(m => m.ObjectType == type && objectIds.Contains(m.ObjectId)
                    && roles.Contains(m.RoleId)).Select(m => new { m.ObjectId, m.Action }).ToList();
                return objectIds.Select(id =>
                {
                    var actions = rows.Where(m => m.ObjectId == id).Aggregate(0, (all, m) => all | m.Action);
                    return new ObjectPemission
                    {
                        Id = id,
                        ViewPermission = (actions & (int)PermissionType.View) != 0,
                        EditPermission = (actions & (int)PermissionType.Edit) != 0,
                        DeletePermission = (actions & (int)PermissionType.Delete) != 0
                    };
                }).ToList();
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
