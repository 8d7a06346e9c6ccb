using System.Collections.Generic;
using BLL.Process.DataProvider;

namespace BLL.Process
{
    /// <summary>
    /// A filter that one chart on a page puts on the others: the level of a data source and the
    /// values picked (hierarchyInfos, or drill-down steps whose key and value are JSON lists of
    /// level names and values).
    /// </summary>
    public class Filter
    {
        public int chartInPageId { get; set; }
        public int datasourceId { get; set; }
        public string dimensionName { get; set; }
        public int variableType { get; set; }
        public List<string> values { get; set; }
        public List<FilterHierarchyInfo> hierarchyInfos { get; set; }
        public List<KeyValue> drillDown { get; set; }
        /// <summary>
        /// JSON: the levels of the filtering chart (data) and the members picked.
        /// </summary>
        public string detail { get; set; }
        public FilterException filterException { get; set; }
    }
}
