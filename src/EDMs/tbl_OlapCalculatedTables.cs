/*
 * A calculated table on a datasource, defined by a Name and a Formula.
 */
namespace EDMs
{
    public partial class tbl_OlapCalculatedTables
    {
        public int Id { get; set; }
        public int DatasourceId { get; set; }
        public string Name { get; set; }
        public string Formula { get; set; }
    }
}
