using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A filter control's settings (chartProp.info of its chart's Detail).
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
        public DefaultValue variableDefault { get; set; }
        /// <summary>
        /// "NONE", "function" or the kind of a stored default.
        /// </summary>
        public string variableDefaultType { get; set; }
        /// <summary>
        /// The default function (see GlobalVariable.GetValueFromFunction), "NONE" for none.
        /// </summary>
        public string variableDefaultFunction { get; set; }
        public string functionDateFormat { get; set; }
        public string functionUnitAgo { get; set; }
        public string functionUnitAgoTwo { get; set; }
        public string functionUnitAgoOffset { get; set; }
        public string functionUnitAgoTwoOffset { get; set; }
        public string dateOp { get; set; }

        /// <summary>
        /// A default: its kind (Parameter.Types) and values.
        /// </summary>
        public class DefaultValue
        {
            public int type { get; set; }
            public List<string> values { get; set; }
            public List<string> valuesCaption { get; set; }
        }
    }
}
