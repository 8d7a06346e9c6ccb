using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Kinds, actions and events under the names the older chart designer uses, each the same
    /// number as the program's own.
    /// </summary>
    public static partial class Enums
    {
        /// <summary>
        /// Kinds of item: a chart, a dashboard page, and a source opened in the designer (the
        /// rights on it are those on the data source).
        /// </summary>
        public enum ObjectType
        {
            Chart = BLL.Dashboard.ObjectType.DashboardObject,
            Dashboard = BLL.Dashboard.ObjectType.Menu,
            OlapForm = BLL.Dashboard.ObjectType.DataSource
        }

        /// <summary>
        /// Actions on an item.
        /// </summary>
        public enum Action
        {
            View = Permissions.PermissionType.View,
            Edit = Permissions.PermissionType.Edit
        }

        /// <summary>
        /// Chart types (tbl_Charts.Type): a filter control listing values.
        /// </summary>
        public enum ChartType
        {
            countlist = Permissions.securityObjectType.DynamicFilter
        }

        /// <summary>
        /// How a global variable's default is given (tbl_GlobalVariables.ValuesType).
        /// </summary>
        public enum ValueType
        {
            None = UsersProperty.ValuesTypeEnum.KeyValueList,
            Function = UsersProperty.ValuesTypeEnum.Formula
        }

        /// <summary>
        /// Events of a chart that its notification rules watch.
        /// </summary>
        public enum UserNotification
        {
            ChangeStructure = NotificationMnagaer.NotificationEventManager.Event.EditChartEvent,
            ChangeDetail = NotificationMnagaer.NotificationEventManager.Event.EditChartDetailEvent,
            TurnON = NotificationMnagaer.NotificationEventManager.Event.ChartUnDisabled,
            TurnOFF = NotificationMnagaer.NotificationEventManager.Event.ChartDisabled
        }
    }
}
