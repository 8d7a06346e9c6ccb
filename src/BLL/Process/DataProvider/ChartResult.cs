using System.Collections.Generic;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A chart's result as a table: the columns (levels, then measures) and the rows.
    /// </summary>
    public class ChartResult
    {
        public List<string> headers { get; set; } = new List<string>();
        public List<List<string>> data { get; set; } = new List<List<string>>();
    }
}
