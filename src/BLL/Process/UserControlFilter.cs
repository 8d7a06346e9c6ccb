using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A filter control on a dashboard page (a chart of type 7 or 9): the level of a data source
    /// it filters and the values picked.
    /// </summary>
    public class UserControlFilter : Filter
    {
        /// <summary>
        /// The global variable it sets (-1: none).
        /// </summary>
        public int id { get; set; }
        public List<string> valuesCaption { get; set; }
        public List<string> defaultValue { get; set; }
        public bool disableClear { get; set; }
        /// <summary>
        /// The name its values go by on a page without charts of the source (variableType 8).
        /// </summary>
        public string localVariableName { get; set; }
    }
}
