using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A named filter of a public export and its values.
    /// </summary>
    public class ExportData
    {
        public string key { get; set; }
        public List<string> values { get; set; }
    }
}
