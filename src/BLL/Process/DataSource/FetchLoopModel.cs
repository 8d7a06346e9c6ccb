namespace BLL.Process.DataSource
{
    /// <summary>
    /// A source read in pages: its query (or URL) holds @{offset} and @{limit}; pages are
    /// read until one comes back shorter than limit (or maxPages are read).
    /// </summary>
    public class FetchLoopModel
    {
        public bool enable { get; set; }
        public int limit { get; set; } = 1000;
        public int maxPages { get; set; } = 1000;
    }
}
