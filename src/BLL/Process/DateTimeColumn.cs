namespace BLL.Process
{
    /// <summary>
    /// A Persian date column of a source ([id{n}].[name]) turned into a date column: a calendar
    /// source is made for it and related to it.
    /// </summary>
    public class DateTimeColumn
    {
        public int datasource { get; set; }
        public string column { get; set; }
        public string name { get; set; }
        public bool showAllLeft { get; set; }
        public bool showAllRight { get; set; }
        public string timeColumn { get; set; }
        /// <summary>
        /// Skip the check that the column holds yyyy/MM/dd dates.
        /// </summary>
        public bool force { get; set; }
    }
}
