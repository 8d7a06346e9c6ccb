namespace BLL.Process.OLAP
{
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// The model a source is added to (tbl_DataSources.ModelType).
        /// </summary>
        public enum SourceType
        {
            Tabular = 0,
            MultiDimensional = 1
        }
    }
}
