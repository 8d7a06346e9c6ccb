namespace BLL.Version
{
    /// <summary>
    /// The earlier states of items (tbl_Versions).
    /// </summary>
    public static class Version
    {
        public enum VersionAction
        {
            Create = EDMs.VersionActionType.Create,
            Edit = EDMs.VersionActionType.Edit,
            Delete = EDMs.VersionActionType.Delete
        }
    }
}
