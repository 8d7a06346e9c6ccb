namespace BLL.Process
{
    /// <summary>
    /// The parts of a chart's editor only its managers see: its notification rules.
    /// </summary>
    public class ManagementOnly
    {
        public NotificationData notifications { get; set; }
    }
}
