namespace BLL.KPI.KpiModels
{
    /// <summary>
    /// A KPI project (kpi_Projects) or area (kpi_Areas) as the KPI management page sends it;
    /// an id of 0 is a new one.
    /// </summary>
    public class AreaModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
    }
}
