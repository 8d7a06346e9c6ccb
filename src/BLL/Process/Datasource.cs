namespace BLL.Process
{
    /// <summary>
    /// Kinds of data source (tbl_DataSources.Type) under the names the chart editor uses.
    /// </summary>
    public static class Datasource
    {
        public enum Type
        {
            SSAS = DataSource.DataSourceType.Olap,
            SqlServer = DataSource.DataSourceType.SqlServer
        }
    }
}
