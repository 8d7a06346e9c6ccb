namespace BLL.Security
{
    /// <summary>
    /// The program's functions (ids 1 to 49) that a role may be granted: a row of
    /// security_PermissionsInRoles with ObjectType Permissions.FunctionObjectType and the id as
    /// ObjectId.
    /// </summary>
    public enum FunctionalPermission
    {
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
        FormManagement = 20,
        Forms = 21,
        Users_ChangeUser = 27,
        Users_ChangePassword = 28,
        Logs = 29,
        Users_ViewList = 38,
        ActiveDirectory = 39,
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
        setting = FunctionalPermission.Setting
    }

    /// <summary>
    /// The same functions under the names the settings and packages pages use.
    /// </summary>
    public static class DeviceType
    {
        public const int MailSettings = (int)FunctionalPermission.Setting;
    }

    /// <summary>
    /// The same functions under the names the themes' editor uses.
    /// </summary>
    public enum FunctionalOperation
    {
        createTheme = FunctionalPermission.CreateTheme
    }
}
