using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A request for a chart's data (chartId) as a user sees it: the page's filters
    /// (userControlFilter, otherFilters) with the user's variables (variableUsername), at most
    /// rowCount rows; getQuery asks for the rows behind it rather than a drawing.
    /// </summary>
    public class ChartDataModel
    {
        public int chartId { get; set; }
        public string filterUsername { get; set; }
        public string variableUsername { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }
        public List<Filter> otherFilters { get; set; }
        public bool getQuery { get; set; }
        public int rowCount { get; set; }
    }
}
