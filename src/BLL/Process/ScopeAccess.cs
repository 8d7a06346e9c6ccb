namespace BLL.Process
{
    /// <summary>
    /// Kinds of item a report template belongs to (tbl_ReportTemplates.Scope).
    /// </summary>
    public static class ScopeAccess
    {
        public const int Form = 4;
    }
}
