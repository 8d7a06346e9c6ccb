namespace BLL.Process
{
    /// <summary>
    /// How a chart shows one of its series (chartProp.series of its Detail).
    /// </summary>
    public class SeriesSettings
    {
        /// <summary>
        /// The number format of the series' values.
        /// </summary>
        public string formatString { get; set; }
    }
}
