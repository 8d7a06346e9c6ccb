namespace BLL.Forms
{
    /// <summary>
    /// A mistake in a sent row: the control (name, "_all" for the whole form) and the message.
    /// </summary>
    public class ControlError
    {
        public string name { get; set; }
        public string error { get; set; }
    }
}
