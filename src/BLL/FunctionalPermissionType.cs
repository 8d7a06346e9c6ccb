namespace BLL
{
    /// <summary>
    /// The form builder's functions (ids of BLL.Security.FunctionalPermission).
    /// </summary>
    public enum FunctionalPermissionType
    {
        AllowToAccessToFormManagement = Security.FunctionalPermission.FormManagement,
        AllowToAccessToForms = Security.FunctionalPermission.Forms
    }
}
