using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Actions on an item under the names the versions' list uses (values of Permissions.PermissionType).
    /// </summary>
    public enum PermissionAction
    {
        View = Permissions.PermissionType.View,
        Update = Permissions.PermissionType.Edit,
        Design = Permissions.PermissionType.Edit
    }
}
