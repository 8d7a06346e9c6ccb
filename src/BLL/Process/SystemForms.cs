namespace BLL.Process
{
    /// <summary>
    /// The forms the program makes itself (tbl_Forms.SystemType other than 0).
    /// </summary>
    public static class SystemForms
    {
        /// <summary>
        /// SystemType of the forms of process analysis (KPI forms).
        /// </summary>
        public const int KpiForm = 2;

        public static bool isKpiForm(int systemType)
        {
            return systemType == KpiForm;
        }
    }
}
