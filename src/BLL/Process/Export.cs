namespace BLL.Process
{
    /// <summary>
    /// Kinds of exported file kept for download (tbl_FileCache.Type).
    /// </summary>
    public static class Export
    {
        public enum enFileCacheType
        {
            excel = EDMs.tbl_FileCache.TypeEnum.Excel
        }
    }
}
