namespace BLL.Process
{
    /// <summary>
    /// A page of a table's rows: pageSize rows (0: all) from page (0 the first).
    /// </summary>
    public class TableInfo
    {
        public int page { get; set; }
        public int pageSize { get; set; }
    }
}
