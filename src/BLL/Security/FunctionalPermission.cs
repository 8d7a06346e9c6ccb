namespace BLL.Security
{
    /// <summary>
    /// The program's functions (ids 1 to 49) that a role may be granted: a row of
    /// security_PermissionsInRoles with ObjectType Permissions.FunctionObjectType and the id as
    /// ObjectId.
    /// </summary>
    public enum FunctionalPermission
    {
        /// <summary>
        /// Add and design charts (the same number as the kind of item of a chart, ObjectType.DashboardObject).
        /// </summary>
        ChartAdd = 1,
        ChartDesign = 2,
        ChartEdit = 3,
        ChartImport = 4,
        Dashboard = 5,
        MenuCategories = 6,
        DataSourceList = 8,
        DataSourceAdd = 9,
        DataSourceDelete = 10,
        DataSourceEdit = 11,
        DataSourceRelation = 12,
        UploadFile = 13,
        Pictures = 14,
        DataSourceHistory = 15,
        Setting = 16,
        Users_ChangeData = 17,
        Roles = 18,
        MainMenu = 19,
        FormManagement = 20,
        Forms = 21,
        Users_ChangeUser = 27,
        Users_ChangePassword = 28,
        Logs = 29,
        UserInterface = 30,
        Users_ViewList = 38,
        ActiveDirectory = 39,
        KPIs = 44,
        KPI_Management = 45,
        CreateTheme = 46,
        پنل_پشتیبانی__لایسنس_سیستم = 47
    }

    /// <summary>
    /// The same functions under the names the roles' editor uses.
    /// </summary>
    public enum FnId
    {
        Roles = FunctionalPermission.Roles
    }

    /// <summary>
    /// The same functions under the names the settings pages use.
    /// </summary>
    public enum PermissionDefinition
    {
        setting = FunctionalPermission.Setting,
        /// <summary>
        /// The item kind of a dashboard page (BLL.Dashboard.ObjectType.Menu).
        /// </summary>
        conducted = BLL.Dashboard.ObjectType.Menu
    }

    /// <summary>
    /// Functions and item kinds under the names the menu categories use.
    /// </summary>
    public enum FeatureName
    {
        MenuCategories = FunctionalPermission.MenuCategories,
        NewMenuCategory = FunctionalPermission.MainMenu,
        Menu = BLL.Dashboard.ObjectType.Menu,
        MenuCategory = BLL.Dashboard.ObjectType.MenuCategory
    }

    /// <summary>
    /// Functions and item kinds under the names the dashboard page editor uses.
    /// </summary>
    public enum Modules
    {
        Charts = BLL.Dashboard.ObjectType.DashboardObject,
        Pages = BLL.Dashboard.ObjectType.Menu,
        MainMenu = BLL.Dashboard.ObjectType.MainMenu,
        Divider = BLL.Dashboard.ObjectType.MenuCategory,
        PagesManagement = FunctionalPermission.Dashboard,
        MenuManagement = FunctionalPermission.MainMenu
    }

    /// <summary>
    /// The same functions under the names the settings and packages pages use.
    /// </summary>
    public static class DeviceType
    {
        public const int Chart = (int)FunctionalPermission.ChartAdd;
        public const int Reporting = (int)FunctionalPermission.ChartEdit;
        public const int Datasource = (int)FunctionalPermission.DataSourceAdd;
        public const int Package = (int)FunctionalPermission.DataSourceEdit;
        public const int MailSettings = (int)FunctionalPermission.Setting;
    }

    /// <summary>
    /// The same functions under the names the themes' editor uses.
    /// </summary>
    public enum FunctionalOperation
    {
        createTheme = FunctionalPermission.CreateTheme
    }

    /// <summary>
    /// Functions under the names the main page uses: ChangeLog arranges the main dashboard.
    /// </summary>
    public enum Permission_FunctionalInterface
    {
        ChangeLog = FunctionalPermission.MainMenu
    }
}

namespace BLL.Security
{
    public static partial class Permissions
    {
        /// <summary>
        /// The data-source functions under the names the older data source page uses.
        /// </summary>
        public enum FunctionalRoles
        {
            DataSourceAdd = FunctionalPermission.DataSourceAdd,
            DataSourceEdit = FunctionalPermission.DataSourceEdit,
            DataSourceDelete = FunctionalPermission.DataSourceDelete,
            PermissionGrant = FunctionalPermission.Users_ChangeData
        }

        /// <summary>
        /// The same functions under the names the older file source page uses.
        /// </summary>
        public enum Function
        {
            CreateNewDataSource = FunctionalPermission.DataSourceAdd,
            ModifyDataSource = FunctionalPermission.DataSourceEdit,
            ModeratorDataSources = FunctionalPermission.Users_ChangeData,
            DeleteModifyHistory = FunctionalPermission.DataSourceHistory
        }

        /// <summary>
        /// The item kind of a data source under the name the older data source page uses.
        /// </summary>
        public enum SubjectType
        {
            DataSource = Dashboard.ObjectType.DataSource
        }
    }

    /// <summary>
    /// The item kind of a data source and the relations' function under the names the older
    /// relations page uses.
    /// </summary>
    public static class Functionalities
    {
        public const Dashboard.ObjectType CanChangeDatasourceDefinition = Dashboard.ObjectType.DataSource;
        public const FunctionalPermission CanDefineDatasourceRelation = FunctionalPermission.DataSourceRelation;
    }
}
