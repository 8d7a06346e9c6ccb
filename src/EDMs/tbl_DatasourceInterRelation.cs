/*
 * One join condition between two datasources. A left column and a right column are compared with
 * Operand, and the row carries JoinType, Cardinality and Direction codes. Rows are grouped by
 * DatasourceInterRelationMetaId, and IsActive switches a row on or off.
 */
namespace EDMs
{
    public partial class tbl_DatasourceInterRelation
    {
        public int Id { get; set; }
        public int DatasourceInterRelationMetaId { get; set; }
        public int LeftDatasourceId { get; set; }
        public string LeftColumnName { get; set; }
        public int RightDatasourceId { get; set; }
        public string RightColumnName { get; set; }
        public string Operand { get; set; }
        public string JoinType { get; set; }
        public int Cardinality { get; set; }
        public int Direction { get; set; }
        public bool IsActive { get; set; }
    }
}
