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

        /// <summary>
        /// Replaces @{offset} and @{limit} in a query or URL with those of page (counted from 0).
        /// </summary>
        public string replacePatterns(string text, int page)
        {
            return text.Replace("@{offset}", (page * limit).ToString()).Replace("@{limit}", limit.ToString());
        }
    }
}
