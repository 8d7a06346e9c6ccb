namespace BLL.Process
{
    /// <summary>
    /// A limit on a number: as asked (columnName, fromValue, toValue, type "1" inclusive), and as
    /// the condition (where) put on the results of a source's charts.
    /// </summary>
    public class DecimalFilter
    {
        public string datasourceId { get; set; }
        public string where { get; set; }
        public string columnName { get; set; }
        public string fromValue { get; set; }
        public string toValue { get; set; }
        public string type { get; set; }
    }
}
