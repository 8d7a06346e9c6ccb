using System.Collections.Generic;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A row of a chart's result: the members of its levels as shown (captions) and as values.
    /// </summary>
    public class DimensionInfo
    {
        public List<string> captions { get; set; }
        public List<string> values { get; set; }
    }
}
