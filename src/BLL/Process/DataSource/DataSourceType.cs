namespace BLL.Process.DataSource
{
    /// <summary>
    /// The kinds of data source (tbl_DataSources.Type), and the kinds the program makes itself
    /// (tbl_DataSources.SystemType).
    /// </summary>
    public enum DataSourceType
    {
        Olap = 1,
        /// <summary>
        /// An OLAP source, as the older chart designer names it.
        /// </summary>
        cube = Olap,
        SqlServer = 2,
        MySql = 3,
        File = 4,
        WebService = 5,
        Join = 6,

        /// <summary>
        /// SystemType of a source that a user defines.
        /// </summary>
        UserDefined = 1,
        /// <summary>
        /// SystemType of a calendar source made for a date column.
        /// </summary>
        DateTime = 6,
        QueryHtml = 9,
        BasedOnHtml = 10,
        SubForm = 11,
        BasedOnOtherSource = 12
    }

    /// <summary>
    /// SystemType of a source kept only for management (not offered for charts).
    /// </summary>
    public enum SystemDataSourceType
    {
        ManagementOnly = 3
    }

    /// <summary>
    /// The same kinds under the names the join editor uses.
    /// </summary>
    public enum eType
    {
        Olap = DataSourceType.Olap,
        Join = DataSourceType.Join
    }

    public enum DashSourcesType
    {
        SSAS = DataSourceType.Olap,
        Relation = DataSourceType.Join
    }

    /// <summary>
    /// The same kinds under the names the web-service editor uses.
    /// </summary>
    public enum DatasourceType
    {
        WebResource = DataSourceType.WebService
    }
}
