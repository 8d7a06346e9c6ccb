using System.Collections.Generic;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// A request for a chart's data: the chart, whose filters (filterUsername) and variables
    /// (variableUsername) apply, the page's filter controls and extra filters, and at most how
    /// many rows.
    /// </summary>
    public class ChartDataModel
    {
        public int chartId { get; set; }
        public string filterUsername { get; set; }
        public string variableUsername { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }

        /// <summary>
        /// Filters on columns: Key the column's formula, Value the values kept.
        /// </summary>
        public List<UsersProperty> globalFilters { get; set; }
        public int rowCount { get; set; }
    }
}
