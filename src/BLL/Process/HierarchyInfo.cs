using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// A level of a chart (tbl_Charts.Hierarchies, SeriesLevel, Provisions): a column or SQL
    /// expression of its source ([id{n}].[column]), the members it is limited to and the user
    /// variables it is filtered by; other settings are carried as they are.
    /// </summary>
    public class HierarchyInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// The SQL expression of the level; a measure holds its aggregate, e.g. sum([id5].[amount]).
        /// </summary>
        public string formula { get; set; }
        /// <summary>
        /// How a measure adds up (SUM, COUNT, AVG, MIN, MAX) when its formula has no aggregate.
        /// </summary>
        public string aggregation { get; set; }
        /// <summary>
        /// The only values of the level shown (none: all).
        /// </summary>
        public List<string> Members { get; set; }
        public List<string> UserProperties { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }
    }
}
