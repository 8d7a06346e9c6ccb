using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// The database the settings tables are copied to (a SQL Server), and the items of the
    /// destination to remove afterwards, each "table:id".
    /// </summary>
    public class CompareModel
    {
        public string host { get; set; }
        public string database { get; set; }
        public string user { get; set; }
        public string pass { get; set; }
        public List<string> deleteObjects { get; set; }
    }
}
