/*
 * A link row joining a KPI to a dimension, keyed by kpiId and DimentionId together.
 */
namespace EDMs
{
    public partial class kpi_Kpi_Dimention
    {
        public int kpiId { get; set; }
        public int DimentionId { get; set; }

        public virtual kpi_Kpis kpi_Kpis { get; set; }
        public virtual kpi_Dimentions kpi_Dimentions { get; set; }
    }
}
