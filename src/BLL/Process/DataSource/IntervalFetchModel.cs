namespace BLL.Process.DataSource
{
    /// <summary>
    /// A source that is fetched in intervals: its query (or URL) holds @{from} and @{to}, which
    /// each fetch replaces with the bounds of one interval; the rows of each interval are kept in
    /// the source's table under their interval's id (column _IntervalId).
    /// </summary>
    public class IntervalFetchModel
    {
        public const string Gregorian = "date";
        public const string Persian = "jalali-date";

        public bool enable { get; set; }
        /// <summary>
        /// Calendar of the bounds: "date" Gregorian, "jalali-date" Persian.
        /// </summary>
        public string dateType { get; set; }
        /// <summary>
        /// Format of the bounds in the query, e.g. "yyyy/MM/dd HH:mm" (the default).
        /// </summary>
        public string format { get; set; }
        public bool hasTrash { get; set; }
        public bool hasId { get; set; }
        /// <summary>
        /// Date formats (see WebAccessibleResource.DataMatchFunction) that the automatic fetch
        /// applies to each bound.
        /// </summary>
        public string formulaFrom { get; set; }
        public string formulaTo { get; set; }
    }
}
