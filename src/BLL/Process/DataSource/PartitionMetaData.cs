using System.Collections.Generic;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// One part of a source split into parts (its own schedule and the formulas that replace
    /// @{0}, @{1} ... in the query). Splitting is a licensed module.
    /// </summary>
    public class PartitionMetaData
    {
        public class Formula
        {
            public string formula { get; set; }
        }

        public int autoRefresh { get; set; }
        public object schedule { get; set; }
        public List<Formula> formulas { get; set; }
    }
}
