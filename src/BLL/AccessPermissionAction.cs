namespace BLL
{
    /// <summary>
    /// Rights on a form (flags of security_PermissionsInRoles.Action, one per row): the four of
    /// every item (view, edit its design, delete it, change rights) and those on its rows.
    /// </summary>
    public enum AccessPermissionAction
    {
        View = 1,
        Edit = 2,
        Delete = 4,
        ChangePermission = 8,
        /// <summary>
        /// Adding rows.
        /// </summary>
        InsertData = 16,
        /// <summary>
        /// Editing saved rows.
        /// </summary>
        EditData = 32,
        /// <summary>
        /// Deleting (and copying) saved rows.
        /// </summary>
        DeleteData = 64,
        /// <summary>
        /// Copying saved rows.
        /// </summary>
        CopyData = 128,
        /// <summary>
        /// Starting and editing the workflows of the rows.
        /// </summary>
        Workflow = 256
    }
}
