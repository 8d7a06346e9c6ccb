using System.Collections.Generic;

namespace BLL.Process.DataProvider
{
    /// <summary>
    /// A row of a chart's result: the members of its dimensions, as shown (captions) and as
    /// stored (values).
    /// </summary>
    public class DimensionInfo
    {
        public List<string> captions { get; set; }
        public List<string> values { get; set; }
    }
}
