namespace BLL
{
    /// <summary>
    /// Kinds of secured item (security_PermissionsInRoles.ObjectType) under the names the form
    /// builder uses.
    /// </summary>
    public enum AccessPermissionObjectType
    {
        dashboard = Dashboard.ObjectType.Menu,
        forms = Dashboard.ObjectType.Form
    }
}
