namespace BLL.Security
{
    /// <summary>
    /// Actions on an item (security_PermissionsInRoles.Action flags) under the names the menu
    /// categories use.
    /// </summary>
    public static class UserAction
    {
        public enum Action
        {
            View = Permissions.PermissionType.View,
            Edit = Permissions.PermissionType.Edit,
            Delete = Permissions.PermissionType.Delete
        }
    }

    /// <summary>
    /// The same actions under the names the dashboard page editor uses.
    /// </summary>
    public enum Operations
    {
        Read = Permissions.PermissionType.View,
        Update = Permissions.PermissionType.Edit,
        Delete = Permissions.PermissionType.Delete
    }
}
