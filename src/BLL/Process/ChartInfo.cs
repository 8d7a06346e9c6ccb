using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// What a chart shows: its levels (Hierarchies) over a data source (DataSourceId), the
    /// filters on it (Where: levels with the Members they must have) and its settings (Detail,
    /// JSON: chartProp.info.aggregation "-1" lists rows as they are).
    /// </summary>
    public class ChartInfo
    {
        public List<HierarchyInfo> Hierarchies { get; set; }
        public List<HierarchyInfo> Where { get; set; }
        public string Detail { get; set; }
        public int DataSourceId { get; set; }
    }
}
