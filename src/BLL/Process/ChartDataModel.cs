using System.Collections.Generic;
using BLL.Process.DataProvider;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// A request for a chart's data: the chart (chartId, or ChartInfo as the designer holds it),
    /// its place on a page, and the filters, drill-down steps and variables in force.
    /// </summary>
    public class ChartDataModel
    {
        public int id { get; set; }
        public int chartId { get; set; } = -1;
        /// <summary>
        /// The chart, carrying the filters given (globalFilters) to the chart engine.
        /// </summary>
        public ChartInfo ChartInfo { get => chartInfo; set { chartInfo = value; if (value != null) value.globalFilters = filters; } }
        private ChartInfo chartInfo;
        public int ChartInPageId { get; set; } = -1;
        public int chartInPageId { get; set; } = -1;
        public string username { get; set; }
        public string filterUsername { get; set; }
        public string variableUsername { get; set; }
        public string type { get; set; }
        public string selectedItem { get; set; }
        public bool fromCombo { get; set; }
        public bool _notEditMode { get; set; } = true;
        public bool getQuery { get; set; }
        public int rowCount { get; set; }
        public string dataSource { get; set; }
        public string cubeType { get; set; }
        public string detail { get; set; }
        public object lastVersionInfo { get; set; }
        public TableInfo TableInfo { get; set; }
        public ResultRow[] resultRows { get; set; }
        public List<KeyValue> drillDown { get; set; }
        public List<Filter> otherFilters { get; set; }
        public List<UserControlFilter> userControlFilter { get; set; }
        public List<EtcFilter> etcFilters { get; set; }
        public List<UsersProperty> globalFilters { get => filters; set { filters = value; if (chartInfo != null) chartInfo.globalFilters = value; } }
        private List<UsersProperty> filters;
        public List<UsersProperty> userVariable { get; set; }
        public FilterHierarchy filterHierarchy { get; set; }
        /// <summary>
        /// The map a chart's symbols are asked for (api/Map/getSymbols).
        /// </summary>
        public MapModel mapModel { get; set; }
        public List<DecimalFilter> DecimalFilters { get; set; }
        public List<AggregationFilter> Aggregations { get; set; }

        /// <summary>
        /// Fills what the request left out: the kind of chart ("default") and the place on the
        /// page under either of its names.
        /// </summary>
        public void setDefault()
        {
            if (string.IsNullOrEmpty(type))
                type = "default";
            if (ChartInPageId == -1 && chartInPageId != -1)
                ChartInPageId = chartInPageId;
            if (chartId == -1 && ChartInfo == null)
                throw new UserErrorException("نمودار مشخص نشده است");
        }
    }
}
