using BLL.Process.DataSource;

namespace Framework.Data
{
    /// <summary>
    /// The kinds of data source (tbl_DataSources.Type) under the names the older file source
    /// page uses.
    /// </summary>
    public enum DatabaseTypes
    {
        File = DataSourceType.File
    }
}
