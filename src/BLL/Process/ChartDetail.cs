using System.Collections.Generic;
using BLL.Process.Alert;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process
{
    /// <summary>
    /// The settings of a chart kept in tbl_Charts.Detail that the program reads: its kind, the
    /// parameters its public export takes and its alerts; the rest is carried as it is.
    /// </summary>
    public class ChartDetail
    {
        public string chartType { get; set; }
        public ChartProp chartProp { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; }

        public class ChartProp
        {
            public Info info { get; set; }

            /// <summary>
            /// The alerts defined on the chart.
            /// </summary>
            public List<AlertInfo> alerts { get; set; }

            [JsonExtensionData]
            public IDictionary<string, JToken> Settings { get; set; }
        }

        public class Info
        {
            public bool exportApi { get; set; }
            /// <summary>
            /// The chart is switched off (not shown on its pages).
            /// </summary>
            public bool disable { get; set; }
            public string selectable { get; set; }
            public bool transpose { get; set; }
            public List<ExportApiParam> exportApiParams { get; set; }
        }

        /// <summary>
        /// A named parameter of the public export: its values filter each of its columns.
        /// </summary>
        public class ExportApiParam
        {
            public string name { get; set; }
            public int type { get; set; }
            public List<Column> columns { get; set; }
        }

        public class Column
        {
            public string formula { get; set; }
        }
    }
}
