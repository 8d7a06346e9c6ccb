/*
 * A named relation set with Data text and an optional package id.
 */
namespace EDMs
{
    public partial class tbl_DatasourceInterRelationMeta
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public int? PackageId { get; set; }
    }
}
