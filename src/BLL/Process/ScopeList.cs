namespace BLL.Process
{
    /// <summary>
    /// Kinds of folder (tbl_Packages.Scope).
    /// </summary>
    public enum ScopeList
    {
        CHART = 1,
        DATA_SOURCE = 2,
        USER_DEFINED_RELATION = 5
    }
}
