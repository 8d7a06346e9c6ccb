using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// A level of a chart (tbl_Charts.Hierarchies, SeriesLevel, Provisions): its name, its
    /// formula (which names its data source as [id&lt;n&gt;] and the column) and the user
    /// variables it is filtered by; its other settings are carried as they are.
    /// </summary>
    public class HierarchyInfo
    {
        public string Name { get; set; }
        public string formula { get; set; }
        public List<string> UserProperties { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }
    }
}
