using System.Collections.Generic;
using BLL.Process.DataProvider;
using BLL.Security;

namespace BLL.Process.Alert
{
    /// <summary>
    /// A chart's result as read back from its JSON: the rows (matrix), the measures (series),
    /// a plain table (nonPivotMatrix and headers) and the filters used; org keeps the answer
    /// as the service gave it (e.g. its errorMessage).
    /// </summary>
    public class ChartResult
    {
        public bool result { get; set; }
        public int isPivot { get; set; } = -1;
        public string title { get; set; }

        /// <summary>
        /// The series labels as shown.
        /// </summary>
        public List<string> seriesLablesCaptions { get; set; }
        public List<DimensionInfo> matrix { get; set; }
        public SeriesInfoResult series { get; set; }
        public List<string> CurrentDimName { get; set; }
        public List<List<string>> nonPivotMatrix { get; set; }
        public List<string> headers { get; set; }
        public List<UsersProperty> FinalWhereList { get; set; }
        public List<dynamic> data { get; set; }

        /// <summary>
        /// The answer as the service gave it.
        /// </summary>
        public Dictionary<string, object> org { get; set; }

        public class SeriesInfoResult
        {
            public List<string> labels { get; set; }
            public List<List<string>> data { get; set; }
        }
    }
}
