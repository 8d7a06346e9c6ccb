using System.Collections.Generic;
using BLL.Process.Alert;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// A chart's settings (tbl_Charts.Detail, JSON): chartProp holds its alerts; the rest is
    /// carried as it is.
    /// </summary>
    public class ChartDetail
    {
        public ChartProp chartProp { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }

        public class ChartProp
        {
            /// <summary>
            /// The alerts defined on the chart.
            /// </summary>
            public List<AlertInfo> alerts { get; set; }

            [JsonExtensionData]
            public IDictionary<string, JToken> Settings { get; set; }
        }
    }
}
