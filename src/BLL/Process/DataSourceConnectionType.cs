namespace BLL.Process
{
    /// <summary>
    /// Which kind of connection string DataSourceAddMsOlap.GetConnectionString gives: by the
    /// source's type, or a SQL Server or MySQL one whatever its type.
    /// </summary>
    public enum DataSourceConnectionType
    {
        byType = 0,
        sql = -1,
        mysql = -2
    }
}
