using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A filter a user applied to a chart on a page: the dimension of a data source and the
    /// values picked.
    /// </summary>
    public class Filter
    {
        public int chartInPageId { get; set; }
        public int datasourceId { get; set; }
        public string dimensionName { get; set; }
        public int variableType { get; set; }
        public List<string> values { get; set; }
    }
}
