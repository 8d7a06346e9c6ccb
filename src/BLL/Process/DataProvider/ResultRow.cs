namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A value a viewer picked in a result, by its column.
    /// </summary>
    public class ResultRow
    {
        public string columnName { get; set; }
        public string value { get; set; }
    }
}
