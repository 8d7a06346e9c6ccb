using System.Collections.Generic;
using BLL.Process.DataProvider;
using BLL.Security;

namespace BLL.Process.Alert
{
    /// <summary>
    /// A chart's data as the chart data service gives it (read back from its JSON): a pivot
    /// result has one matrix row (the members of the dimensions, CurrentDimName) per row of
    /// series.data (a value per series label); a plain table has headers and nonPivotMatrix.
    /// </summary>
    public class ChartResult
    {
        public bool result { get; set; }
        public string title { get; set; }
        public List<DimensionInfo> matrix { get; set; }
        public SeriesInfoResult series { get; set; }

        /// <summary>
        /// The series labels as shown.
        /// </summary>
        public List<string> seriesLablesCaptions { get; set; }
        public List<string> CurrentDimName { get; set; }
        public List<string> headers { get; set; }
        public List<List<string>> nonPivotMatrix { get; set; }

        /// <summary>
        /// The filters the data was read with: Key the level, Value its values.
        /// </summary>
        public List<UsersProperty> FinalWhereList { get; set; }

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
