using System.Collections.Generic;
using BLL.Process.DataProvider;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// A request for the members of a filter control's column: the chart (chartId, or ChartInfo),
    /// the text searched (query), how many (top) and the filters in force.
    /// </summary>
    public class UserControlModel
    {
        public int id { get; set; }
        public int chartId { get; set; } = -1;
        public ChartInfo ChartInfo { get; set; }
        public int chartInPageId { get; set; } = -1;
        public bool notEditMode { get; set; } = true;
        public string query { get; set; }
        public int top { get; set; }
        public List<KeyValue> queryParams { get; set; }
        public List<Filter> otherFilters { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }
        public List<UsersProperty> userVariable { get; set; }
        public ChartResult chartResult { get; set; }
    }
}
