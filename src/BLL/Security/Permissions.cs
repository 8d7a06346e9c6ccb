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
        /// The kinds of item under the names the alerts use; DynamicFilter is the chart type
        /// (tbl_Charts.Type) of a page's filter control.
        /// </summary>
        public enum securityObjectType
        {
            Chart = Dashboard.ObjectType.DashboardObject,
            DynamicFilter = 7
        }

        /// <summary>
        /// The kinds of item under the names the interval fetch pages use.
        /// </summary>
        public enum Page
        {
            FetchDatasource = Dashboard.ObjectType.DataSource
        }

        /// <summary>
        /// Actions under the names the interval fetch pages use.
        /// </summary>
        public enum Actions
        {
            View = PermissionType.View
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
        /// True when the user holds the action on the item (see getObjectPemissions).
        /// </summary>
        public static bool HasPermissionForAction(Dashboard.ObjectType type, int objectId, int action, string username)
        {
            return HasPermissionForAction((int)type, objectId, action, username);
        }

        public static void HasPermissionForActionWithException(Dashboard.ObjectType type, int objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            Check(HasPermissionForAction(type, objectId, action, username), type + " " + objectId + " " + action, routeInfo);
        }

        public static void HasPermissionForActionWithException(securityObjectType type, int objectId, ActionType action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException((int)type, objectId, (int)action, username, routeInfo);
        }

        public static bool HasPermissionForAction(int type, long objectId, int action, string username)
        {
            return HasPermissionForAction(type, (int)objectId, action, username);
        }

        public static void HasPermissionForActionWithException(int type, long objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException(type, (int)objectId, action, username, routeInfo);
        }

        /// <summary>
        /// Throws unless the user holds the action on every one of the items.
        /// </summary>
        public static void HasPermissionForActionWithException(int type, List<int> objectIds, int action, string username, LogManager.RouteInfo routeInfo = null)
        {
            var allowed = HasPermissionForAction(type, objectIds, action, username);
            Check(objectIds.All(allowed.Contains), type + " " + string.Join(",", objectIds) + " " + action, routeInfo);
        }

        private static void Check(bool allowed, string subject, LogManager.RouteInfo routeInfo)
        {
            LogManager.Instance.Log(routeInfo, "Permission", "Check", allowed ? "Ok" : "Failed", subject, routeInfo?.path);
            if (!allowed)
                throw new SadafException("رد دسترسی", "شما اجازه دسترسی به این بخش را ندارید");
        }
    }
}
