namespace BLL.Process
{
    /// <summary>
    /// Numbers the calculated columns use.
    /// </summary>
    public static class EnumData
    {
        /// <summary>
        /// Where a source's calculated columns are computed (tbl_DataSources.ModelType): in SQL
        /// on its table (report), or in the analytical model (analytical).
        /// </summary>
        public enum ModelType
        {
            report = 0,
            analytical = OLAP.ConnectionStringHelper.SourceType.MultiDimensional
        }

        /// <summary>
        /// Data types of columns (Tabular numbers): text until read from the column.
        /// </summary>
        public enum dynamicPropertiesDataType
        {
            nvarchar = 2
        }
    }
}
