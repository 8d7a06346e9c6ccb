namespace BLL.Process
{
    /// <summary>
    /// Actions on an item under the names the report templates use (values of
    /// Permissions.PermissionType).
    /// </summary>
    public enum Actions
    {
        Detail = Security.Permissions.PermissionType.View,
        Add = Security.Permissions.PermissionType.Edit,
        WriteAccess = Security.Permissions.PermissionType.Edit
    }
}
