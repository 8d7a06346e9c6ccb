namespace BLL.Process
{
    /// <summary>
    /// The page of a table chart asked for (0-based pageIndex, pageSize rows; 0: all).
    /// </summary>
    public class TableInfo
    {
        public int pageIndex { get; set; }
        public int pageSize { get; set; }
    }
}
