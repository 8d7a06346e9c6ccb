namespace BLL.Process
{
    /// <summary>
    /// Kinds of secured item (security_PermissionsInRoles.ObjectType) under the names the report
    /// templates use: a form's inbox is the form.
    /// </summary>
    public enum PermissionItemAccess
    {
        Inbox = Dashboard.ObjectType.Form
    }
}
