using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// The settings of a chart kept in tbl_Charts.Detail that the program reads: its kind and the
    /// parameters its public export takes.
    /// </summary>
    public class ChartDetail
    {
        public string chartType { get; set; }
        public ChartProp chartProp { get; set; }

        public class ChartProp
        {
            public Info info { get; set; }
        }

        public class Info
        {
            public bool exportApi { get; set; }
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
