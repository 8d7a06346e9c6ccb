/*
 * Joins one cache row to one datasource it was built from.
 */
namespace EDMs
{
    public partial class tbl_Cache_Datasource
    {
        public int CacheId { get; set; }
        public int DatasourceId { get; set; }
    }
}
