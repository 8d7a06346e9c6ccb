namespace BLL.KPI.KpiModels
{
    /// <summary>
    /// An indicator and where its values are read from (kept as JSON in kpi_Kpis.Detail).
    /// </summary>
    public class ExtendedKpiModel
    {
        public KpiModel model { get; set; }
        public KpiDetail detail { get; set; }
    }
}
