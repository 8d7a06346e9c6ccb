using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A filter control on a dashboard page (a chart of type 7 or 9): the dimension of a data
    /// source it filters and its starting values.
    /// </summary>
    public class UserControlFilter
    {
        public int chartInPageId { get; set; }
        public int datasourceId { get; set; }
        public string dimensionName { get; set; }
        /// <summary>
        /// The global variable it sets (-1: none).
        /// </summary>
        public int id { get; set; }
        public int variableType { get; set; }
        public List<string> values { get; set; }
        public List<string> valuesCaption { get; set; }
        /// <summary>
        /// The values its default function gave.
        /// </summary>
        public List<string> defaultValue { get; set; }
        public bool disableClear { get; set; }
        public string localVariableName { get; set; }
    }
}
