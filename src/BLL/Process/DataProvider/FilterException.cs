using System.Collections.Generic;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// The filter settings of a chart (read from its Detail): whether page filters are off for it,
    /// the only levels they apply to (fields), the levels a server filter is off for, and whether
    /// viewers may edit its rows.
    /// </summary>
    public class FilterException
    {
        public ExceptionInfo filterException { get; set; }
        public List<ServerFilter> serverFilters { get; set; }
        public ChartDetail.ChartProp chartProp { get; set; }

        public class ExceptionInfo
        {
            public bool disableFilter { get; set; }
            public List<HierarchyInfo> fields { get; set; }
        }

        public class ServerFilter
        {
            public string member { get; set; }
            public int filterMode { get; set; }
        }
    }
}
