namespace BLL.Process
{
    /// <summary>
    /// A dimension of a chart (tbl_Charts.Hierarchies, JSON list): its name and its formula,
    /// which names its data source as [id&lt;n&gt;] and the column.
    /// </summary>
    public class HierarchyInfo
    {
        public string Name { get; set; }
        public string formula { get; set; }
    }
}
