namespace BLL.Process
{
    /// <summary>
    /// A limit on a measure of a combined KPI: aggregationField compared (inquality "1" at least,
    /// otherwise at most) with aggregationValue.
    /// </summary>
    public class AggregationFilter
    {
        public string dataSourceId { get; set; }
        public string aggregationField { get; set; }
        public string inquality { get; set; }
        public string aggregationValue { get; set; }
    }
}
