using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using EDMs;

namespace BLL.Security
{
    /// <summary>
    /// Rights on items (menus, main menus, menu categories, charts, packages, forms): the same
    /// rules as the rest of Permissions, for item kinds and actions given as numbers or under the
    /// names the menu and dashboard code uses.
    /// </summary>
    public static partial class Permissions
    {
        /// <summary>
        /// Item kinds under the names the dashboard view uses.
        /// </summary>
        public enum ObjectType
        {
            Chart = Dashboard.ObjectType.DashboardObject,
            Menu = Dashboard.ObjectType.Menu,
            Form = Dashboard.ObjectType.Form
        }

        /// <summary>
        /// Item kinds under the names the menu editor uses.
        /// </summary>
        public enum OBJECTPERMISIION_OBJECTTYPE
        {
            chart = Dashboard.ObjectType.DashboardObject,
            menu = Dashboard.ObjectType.Menu,
            category = Dashboard.ObjectType.MenuCategory
        }

        /// <summary>
        /// Actions on an item under the names the dashboard view uses.
        /// </summary>
        public enum ActionType
        {
            View = PermissionType.View,
            Edit = PermissionType.Edit,
            edit = PermissionType.Edit,
            delete = PermissionType.Delete,
            Modify = PermissionType.Edit,
            Delete = PermissionType.Delete
        }

        /// <summary>
        /// Actions on an item under the names the older data source pages use, and one on a
        /// chart beyond the four of PermissionType (kept one per row, as they are).
        /// </summary>
        public enum Action
        {
            Edit = PermissionType.Edit,
            /// <summary>
            /// The edit right, as the older file source page names it.
            /// </summary>
            Modify = PermissionType.Edit,
            Delete = PermissionType.Delete,
            /// <summary>
            /// Taking part in a chart: commenting on it.
            /// </summary>
            Operation = 16,
            /// <summary>
            /// Rights on a form's rows (flags of AccessPermissionAction): adding rows (and sending
            /// a form), editing them, deleting and copying them, and its workflows.
            /// </summary>
            INSERT_ROW = AccessPermissionAction.InsertData,
            EXCUTE = AccessPermissionAction.InsertData,
            EDIT_ROW = AccessPermissionAction.EditData,
            EDIT_PERMISSION = AccessPermissionAction.DeleteData,
            EDIT_WORKFLOW = AccessPermissionAction.Workflow
        }

        /// <summary>
        /// Functions under the names the dashboard view uses.
        /// </summary>
        public enum ModuleItems
        {
            Chart = FunctionalPermission.ChartAdd,
            Dashboard = FunctionalPermission.Dashboard
        }

        /// <summary>
        /// Functions under the names the main menu uses.
        /// </summary>
        public enum ApplicationFunctionalFeature
        {
            EditMainMenu = FunctionalPermission.MainMenu,
            EditUserUI = FunctionalPermission.UserInterface
        }

        /// <summary>
        /// What a user may do with one item.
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
        /// The actions (sum of flags) a role holds on an item (also a chart's id and name where
        /// charts are listed).
        /// </summary>
        public class RoleAction
        {
            public int id { get; set; }
            public string name { get; set; }
            public int action { get; set; }
        }

        /// <summary>
        /// The functions of one user, read once and then answered from memory.
        /// </summary>
        public class FunctionalPermissionManager
        {
            private readonly List<int> functions;

            public FunctionalPermissionManager(string username)
            {
                var roles = RoleIds(username);
                using (var db = new DashboardAppDataEntities())
                    functions = db.security_PermissionsInRoles.Where(m => m.ObjectType == FunctionObjectType && roles.Contains(m.RoleId))
                        .Select(m => m.ObjectId).Distinct().ToList();
            }

            public bool HasFunctionalPermission(int functionId, string username)
            {
                return functions.Contains(functionId);
            }

            /// <summary>
            /// True when the user holds any of the functions.
            /// </summary>
            public bool HasFunctionalPermission(int[] functionIds, string username)
            {
                return functionIds.Any(functions.Contains);
            }
        }

        /// <summary>
        /// The same check for callers that hold the request's route; it is not logged.
        /// </summary>
        public static bool HasFunctionalPermission(int functionId, string username, LogManager.RouteInfo routeInfo)
        {
            return HasFunctionalPermission(functionId, username);
        }

        public static bool HasFunctionalPermission(Enum function, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasFunctionalPermission(Convert.ToInt32(function), username);
        }

        public static void HasFunctionalPermissionWithException(Enum function, string username, LogManager.RouteInfo routeInfo)
        {
            HasFunctionalPermissionWithException(Convert.ToInt32(function), username, routeInfo);
        }

        /// <summary>
        /// Logs the check and throws when the user holds none of the functions.
        /// </summary>
        public static void HasFunctionalPermissionWithException<T>(T[] functions, string username, LogManager.RouteInfo routeInfo) where T : Enum
        {
            HasFunctionalPermissionWithException(functions.Select(f => Convert.ToInt32(f)).ToArray(), username, routeInfo);
        }

        /// <summary>
        /// True when one of the user's roles holds the action (all its flags) on the item: menuId is
        /// the kind of item, formId the item and actionId the action, as the form code names them.
        /// </summary>
        public static bool HasPermissionForAction(int menuId, int formId, int actionId, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction(menuId, new List<int> { formId }, actionId, username).Count > 0;
        }

        public static bool HasPermissionForAction(Enum objectType, int objectId, int action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction(Convert.ToInt32(objectType), objectId, action, username);
        }

        /// <summary>
        /// The ids, among the given ones, of the items on which the user holds the action (every
        /// flag of it, among all that their roles hold; the owner holds them all).
        /// </summary>
        public static List<int> HasPermissionForAction(int objectType, List<int> objectIds, int action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return UserActions(objectType, objectIds, username).Where(m => (m.Value & action) == action).Select(m => m.Key).ToList();
        }

        /// <summary>
        /// The same for items with long ids (data sources).
        /// </summary>
        public static List<long> HasPermissionForAction(int objectType, List<long> objectIds, int action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction(objectType, (objectIds ?? new List<long>()).Select(m => (int)m).ToList(), action, username)
                .Select(m => (long)m).ToList();
        }

        public static List<int> HasPermissionForAction(Enum objectType, List<int> objectIds, int action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction(Convert.ToInt32(objectType), objectIds, action, username);
        }

        public static List<int> HasPermissionForAction(Enum objectType, List<int> objectIds, Enum action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction(Convert.ToInt32(objectType), objectIds, Convert.ToInt32(action), username);
        }

        /// <summary>
        /// Logs the check and throws when the user lacks the action on the item.
        /// </summary>
        public static void HasPermissionForActionWithException(int menuId, int formId, int actionId, string username, LogManager.RouteInfo routeInfo)
        {
            Check(HasPermissionForAction(menuId, formId, actionId, username), menuId + " " + formId + " " + actionId, routeInfo);
        }

        public static void HasPermissionForActionWithException(Enum objectType, int objectId, int action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException(Convert.ToInt32(objectType), objectId, action, username, routeInfo);
        }

        public static void HasPermissionForActionWithException(Enum objectType, int objectId, Enum action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException(Convert.ToInt32(objectType), objectId, Convert.ToInt32(action), username, routeInfo);
        }

        /// <summary>
        /// What the user may do with each of the given items on which they hold a right (no entry
        /// for the others). The owner of a main menu, menu or package (its Owner column) and the
        /// maker of a chart (tbl_Charts.UserId) hold every right on it.
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int objectType, List<int> objectIds, string username)
        {
            return UserActions(objectType, objectIds, username).Select(m => ToPermission(m.Key, m.Value)).ToList();
        }

        /// <summary>
        /// The actions (sum of flags) the user holds on each of the given items on which they hold
        /// any: those their roles hold, or every flag on an item they own.
        /// </summary>
        private static List<KeyValuePair<int, int>> UserActions(int objectType, List<int> objectIds, string username)
        {
            var user = Users.getUserByUsername(username);
            var held = RoleActions(objectType, objectIds, user?.security_Roles.Select(m => m.Id).ToList() ?? new List<int>());
            var owned = Owned(objectType, objectIds, user?.Id);
            return (objectIds ?? new List<int>()).Distinct()
                .Where(id => owned.Contains(id) || (held.TryGetValue(id, out var a) && a != 0))
                .Select(id => new KeyValuePair<int, int>(id, owned.Contains(id) ? ~0 : held[id])).ToList();
        }

        private static List<int> Owned(int objectType, List<int> objectIds, int? userId)
        {
            var ids = objectIds ?? new List<int>();
            if (userId == null || ids.Count == 0)
                return new List<int>();
            using (var db = new DashboardAppDataEntities())
            {
                if (objectType == (int)Dashboard.ObjectType.MainMenu)
                    return db.tbl_MainMenus.Where(m => ids.Contains(m.Id) && m.Owner == userId).Select(m => m.Id).ToList();
                if (objectType == (int)Dashboard.ObjectType.Menu)
                    return db.tbl_Menus.Where(m => ids.Contains(m.Id) && m.Owner == userId).Select(m => m.Id).ToList();
                if (objectType == (int)Dashboard.ObjectType.Package)
                    return db.tbl_Packages.Where(m => ids.Contains(m.Id) && m.Owner == userId).Select(m => m.Id).ToList();
                if (objectType == (int)Dashboard.ObjectType.DashboardObject)
                    return db.tbl_Charts.Where(m => ids.Contains(m.Id) && m.UserId == userId).Select(m => m.Id).ToList();
                return new List<int>();
            }
        }

        public static List<ObjectPemission> getObjectPemissions(Enum objectType, List<int> objectIds, string username)
        {
            return getObjectPemissions(Convert.ToInt32(objectType), objectIds, username);
        }

        /// <summary>
        /// What the given roles may do with the given items: only the items on which they hold
        /// every flag of action (0: anything at all).
        /// </summary>
        public static List<ObjectPemission> getObjectPemissions(int objectType, List<int> objectIds, List<int> roleIds, int action)
        {
            return RoleActions(objectType, objectIds, roleIds ?? new List<int>())
                .Where(m => m.Value != 0 && (m.Value & action) == action)
                .Select(m => ToPermission(m.Key, m.Value)).ToList();
        }

        private static Dictionary<int, int> RoleActions(int objectType, List<int> objectIds, List<int> roleIds)
        {
            var ids = objectIds ?? new List<int>();
            using (var db = new DashboardAppDataEntities())
                return db.security_PermissionsInRoles
                    .Where(m => m.ObjectType == objectType && ids.Contains(m.ObjectId) && roleIds.Contains(m.RoleId))
                    .Select(m => new { m.ObjectId, m.Action }).ToList()
                    .GroupBy(m => m.ObjectId)
                    .ToDictionary(g => g.Key, g => g.Aggregate(0, (all, m) => all | m.Action));
        }

        private static ObjectPemission ToPermission(int id, int actions)
        {
            return new ObjectPemission
            {
                Id = id,
                ViewPermission = (actions & (int)PermissionType.View) != 0,
                EditPermission = (actions & (int)PermissionType.Edit) != 0,
                DeletePermission = (actions & (int)PermissionType.Delete) != 0,
                ChangePermission = (actions & (int)PermissionType.ModifyObject) != 0
            };
        }

        /// <summary>
        /// Replaces the rights on an item: each "action-roleId" entry gives the role the action's
        /// flags, one row per flag. Null leaves the rights as they are.
        /// </summary>
        public static void AddRoleActios(List<string> roleActions, int objectId, int objectType)
        {
            if (roleActions == null)
                return;
            using (var db = new DashboardAppDataEntities())
            {
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.ObjectType == objectType && m.ObjectId == objectId));
                foreach (var item in roleActions ?? new List<string>())
                {
                    var parts = item.Split('-');
                    var action = int.Parse(parts[0]);
                    var roleId = int.Parse(parts[1]);
                    for (var flag = 1; flag <= action; flag <<= 1)
                        if ((action & flag) != 0)
                            db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = roleId, ObjectType = objectType, ObjectId = objectId, Action = flag });
                }
                db.SaveChanges();
            }
        }

        public static void AddRoleActios(List<string> roleActions, int objectId, Enum objectType)
        {
            AddRoleActios(roleActions, objectId, Convert.ToInt32(objectType));
        }

        /// <summary>
        /// Gives each of the user's roles every right (view, edit, delete, change rights) on an
        /// item the user has just made that has no owner.
        /// </summary>
        public static void GrantCreator(string username, int objectId, int objectType)
        {
            var roles = RoleIds(username);
            using (var db = new DashboardAppDataEntities())
            {
                GrantCreator(db, roles, objectId, objectType, new[] { 1, 2, 4, 8 });
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Adds to db (not saved) the rows giving each of the roles each of the flags on an item.
        /// </summary>
        public static void GrantCreator(DashboardAppDataEntities db, List<int> roleIds, int objectId, int objectType, int[] flags)
        {
            foreach (var roleId in roleIds)
                foreach (var flag in flags)
                    db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = roleId, ObjectType = objectType, ObjectId = objectId, Action = flag });
        }

        /// <summary>
        /// Whether the user sees the administration menu: one of their roles holds a function.
        /// </summary>
        public static bool showAdminMenu(security_Users user, DashboardAppDataEntities db)
        {
            if (user == null)
                return false;
            var roles = user.security_Roles.Select(m => m.Id).ToList();
            return db.security_PermissionsInRoles.Any(m => m.ObjectType == FunctionObjectType && roles.Contains(m.RoleId));
        }
    }
}
