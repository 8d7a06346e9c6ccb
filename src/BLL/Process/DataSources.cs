namespace BLL.Process
{
    /// <summary>
    /// Data sources (tbl_DataSources).
    /// </summary>
    public static partial class DataSources
    {
    }
}
