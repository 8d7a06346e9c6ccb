using System.Collections.Generic;
using BLL.Log;

namespace BLL.Security
{
    public static partial class Permissions
    {
        /// <summary>
        /// Charts under the names the chart list uses: Design is both the kind of item of a
        /// chart (ObjectType.DashboardObject) and the function of adding charts (the same id),
        /// ImportChart the function of importing charts, ExportChart the kind of item exported.
        /// </summary>
        public static class BaseAccess
        {
            public const int Design = (int)Dashboard.ObjectType.DashboardObject;
            public const int ImportChart = (int)FunctionalPermission.ChartImport;
            public const int ExportChart = (int)Dashboard.ObjectType.DashboardObject;
        }

        /// <summary>
        /// Kinds of item under the names the chart data uses.
        /// </summary>
        public static class ResouceType
        {
            public const int Chart = (int)Dashboard.ObjectType.DashboardObject;
        }

        /// <summary>
        /// Kinds of item under the names the bar charts use.
        /// </summary>
        public static class ContentsEnum
        {
            public const int ReportsAndCharts = (int)Dashboard.ObjectType.DashboardObject;
        }

        /// <summary>
        /// Actions under the names the bar charts use: showing or exporting a chart needs view.
        /// </summary>
        public static class ActionEnum
        {
            public const int Show = (int)PermissionType.View;
            public const int Export = (int)PermissionType.View;
            public const int Edit = (int)PermissionType.Edit;
        }

        /// <summary>
        /// Kinds of item as kept in security_PermissionsInRoles.ObjectType.
        /// </summary>
        public enum ObjectTable
        {
            Chart = Dashboard.ObjectType.DashboardObject
        }

        public static bool HasPermissionForAction(int type, int objectId, ActionType action, string username, LogManager.RouteInfo routeInfo = null)
        {
            return HasPermissionForAction((Dashboard.ObjectType)type, objectId, (int)action, username);
        }

        public static void HasPermissionForActionWithException(int type, int objectId, ActionType action, string username, LogManager.RouteInfo routeInfo = null)
        {
            HasPermissionForActionWithException((Dashboard.ObjectType)type, objectId, (int)action, username, routeInfo);
        }

        public static void HasPermissionForActionWithException(int type, List<int> objectIds, ActionType action, string username, LogManager.RouteInfo routeInfo = null)
        {
            HasPermissionForActionWithException(type, objectIds, (int)action, username, routeInfo);
        }
    }

    /// <summary>
    /// Charts under the names the older chart list uses: Managefiles is both the kind of item of
    /// a chart and the function of adding charts; fileEdit the same function.
    /// </summary>
    public static class permissions
    {
        public const int Managefiles = (int)Dashboard.ObjectType.DashboardObject;
        public const int fileEdit = (int)FunctionalPermission.ChartAdd;
    }

    /// <summary>
    /// Kinds of item under the names the older chart list uses.
    /// </summary>
    public static class permissionObjects
    {
        public const int report = (int)Dashboard.ObjectType.DashboardObject;
    }

    /// <summary>
    /// Actions under the names the Excel export uses.
    /// </summary>
    public static class enProgs
    {
        public const int chartContent = (int)Permissions.PermissionType.View;
    }
}
