using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A request for the filters a page puts on a source's charts: the viewer (token, made by
    /// Obfuscator), the source, the formulas of combined charts, and the page's linked-chart,
    /// filter-control and form filters.
    /// </summary>
    public class Config
    {
        public string token { get; set; }
        public int datasourceId { get; set; }
        public List<string> formuls { get; set; } = new List<string>();
        public List<Filter> relatedFilters { get; set; } = new List<Filter>();
        public List<UserControlFilter> userControlFilters { get; set; } = new List<UserControlFilter>();
        public List<FormFilter> etcFilters { get; set; } = new List<FormFilter>();

        /// <summary>
        /// A value of a form's control that filters charts by one of their formulas.
        /// </summary>
        public class FormFilter
        {
            public int form { get; set; }
            public string control { get; set; }
            public string formula { get; set; }
            public List<string> values { get; set; }
            public int valueType { get; set; }
        }
    }
}
