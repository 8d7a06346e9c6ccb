namespace BLL.Process
{
    /// <summary>
    /// A request for the members of a chart's first level.
    /// </summary>
    public class UserControlModel
    {
        public ChartInfo ChartInfo { get; set; }
    }
}
