using BLL.Log;

namespace BLL.Security
{
    public static partial class Permissions
    {
        /// <summary>
        /// Kinds of item under the names the form submissions use.
        /// </summary>
        public enum MENU_ALIAS
        {
            FORM = Dashboard.ObjectType.Form
        }

        /// <summary>
        /// Rights on a form's rows (flags of AccessPermissionAction) under the names the form
        /// submissions use.
        /// </summary>
        public enum Action
        {
            /// <summary>
            /// Adding rows (and sending a form).
            /// </summary>
            INSERT_ROW = AccessPermissionAction.InsertData,
            EXCUTE = AccessPermissionAction.InsertData,
            EDIT_ROW = AccessPermissionAction.EditData,
            /// <summary>
            /// Deleting and copying saved rows.
            /// </summary>
            EDIT_PERMISSION = AccessPermissionAction.DeleteData,
            EDIT_WORKFLOW = AccessPermissionAction.Workflow
        }

        /// <summary>
        /// True when the user holds the action on the item (menuId the kind, formId the item).
        /// </summary>
        public static bool HasPermissionForAction(int menuId, int formId, int actionId, string username)
        {
            return HasPermissionForAction(menuId, (long)formId, actionId, username);
        }

        /// <summary>
        /// Logs the check and throws when the user lacks the action on the item.
        /// </summary>
        public static void HasPermissionForActionWithException(int menuId, int formId, int actionId, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException(menuId, (long)formId, actionId, username, routeInfo);
        }
    }
}
