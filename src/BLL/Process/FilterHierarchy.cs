using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// The levels of a chart, rows, measures and filters, as a viewer filtered them.
    /// </summary>
    public class FilterHierarchy
    {
        public List<FilterHierarchyInfo> Hierarchies { get; set; }
        public List<FilterHierarchyInfo> SeriesLevel { get; set; }
        public List<FilterHierarchyInfo> Where { get; set; }
    }
}
