using EDMs;

namespace BLL.Process.AnalysisHelper.DataObjects
{
    /// <summary>
    /// A column of a source that charts group or measure by.
    /// </summary>
    public class Hierarchy
    {
        public string Name { get; set; }
        public string Formula { get; set; }
        public int DataType { get; set; }

        /// <summary>
        /// The hierarchy of a calculated column.
        /// </summary>
        public static Hierarchy getFromCalculate(tbl_OlapCalculatedColumn column)
        {
            return new Hierarchy { Name = column.Name, Formula = column.Formula, DataType = column.DataType };
        }
    }
}
