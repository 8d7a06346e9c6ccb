using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// A level of a chart (tbl_Charts.Hierarchies, SeriesLevel, Provisions): its name, formula
    /// and sort, the user variables it is filtered by; its other settings are carried as they
    /// are.
    /// </summary>
    public class HierarchyInfo
    {
        public List<string> UserProperties { get; set; }
        public string Name { get; set; }
        public string UniqueName { get; set; }
        /// <summary>
        /// The level's SQL over its data source's table, named [id{data source id}].
        /// </summary>
        public string formula { get; set; }
        public string sortFormula { get; set; }
        public string sortKey { get; set; }
        /// <summary>
        /// As a filter (ChartInfo.Where): the values the formula must have.
        /// </summary>
        public List<string> Members { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }
    }
}
