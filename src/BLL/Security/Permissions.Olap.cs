/*
 * Overloads of the int-based permission checks that take enum values and convert them with
 * Convert.ToInt32. ActionList gives the designer's names the same numbers as PermissionType.
 */
using System;
using BLL.Log;

namespace BLL.Security
{
    public static partial class Permissions
    {
        /// <summary>
        /// Actions on an item under the names the chart designer uses.
        /// </summary>
        public enum ActionList
        {
            View = PermissionType.View,
            Edit = PermissionType.Edit
        }

        public static bool HasPermissionForAction(Enum objectType, int objectId, Enum action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction(Convert.ToInt32(objectType), objectId, Convert.ToInt32(action), username);
        }

        public static void HasPermissionForActionWithException(int objectType, int objectId, Enum action, string username, LogManager.RouteInfo routeInfo)
        {
            HasPermissionForActionWithException(objectType, objectId, Convert.ToInt32(action), username, routeInfo);
        }
    }
}
