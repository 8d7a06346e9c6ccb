namespace BLL
{
    /// <summary>
    /// Kinds of data source and of secured item under the names the file source editor uses.
    /// </summary>
    public static class Structure
    {
        public enum DataSourceType
        {
            File = Process.DataSource.DataSourceType.File
        }

        public enum ModulesProccessConstants
        {
            Datasources = Dashboard.ObjectType.DataSource
        }
    }
}
