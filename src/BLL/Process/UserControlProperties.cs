using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// The settings of a filter control (chartProp.info of its Detail): its kind, the global
    /// variable it sets and that variable's default, and its date limits.
    /// </summary>
    public class UserControlProperties
    {
        public string type { get; set; }
        /// <summary>
        /// The global variable the control sets (-1: none, its default is its own).
        /// </summary>
        public int variableId { get; set; } = -1;
        public bool? useLocalVariable { get; set; }
        public string localVariable { get; set; }
        public bool disableClear { get; set; }
        public string variableDefaultType { get; set; }
        public string variableDefaultFunction { get; set; } = "NONE";
        public string functionDateFormat { get; set; }
        public string functionUnitAgo { get; set; }
        public string functionUnitAgoTwo { get; set; }
        public string functionUnitAgoOffset { get; set; }
        public string functionUnitAgoTwoOffset { get; set; }
        public string dateOp { get; set; }
        public DefaultValue variableDefault { get; set; }
        public DateLimit dateLimit { get; set; }

        public class DefaultValue
        {
            public int type { get; set; }
            public List<string> values { get; set; }
            public List<string> valuesCaption { get; set; }
        }

        public class DateLimit
        {
            public bool enable { get; set; }
            public bool useDataMinMax { get; set; }
        }
    }
}
