namespace BLL.Process
{
    /// <summary>
    /// A filter from a chart kept by its public id (tbl_Charts.PublicId); detail as in Filter.
    /// </summary>
    public class EtcFilter
    {
        public string chart { get; set; }
        public string detail { get; set; }
    }
}
