/*
 * A calculated column on a datasource: its Name, Formula, FormulaType, ColumnType and DataType
 * codes.
 */
namespace EDMs
{
    public partial class tbl_OlapCalculatedColumn
    {
        public int Id { get; set; }
        public int DatasourceId { get; set; }
        public string Name { get; set; }
        public string Formula { get; set; }
        public int FormulaType { get; set; }
        public int ColumnType { get; set; }
        public int DataType { get; set; }
    }
}
