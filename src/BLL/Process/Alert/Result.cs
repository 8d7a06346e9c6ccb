using System.Collections.Generic;

namespace BLL.Process.Alert
{
    /// <summary>
    /// The outcome of checking an alert: whether it fired, why not (errorMessage, with the
    /// chart's data in extraInfo) and what was sent to whom.
    /// </summary>
    public class Result
    {
        public bool result { get; set; }
        public string errorMessage { get; set; }
        public object extraInfo { get; set; }
        public List<AlertResultModel> messages { get; set; }
    }

    /// <summary>
    /// One message of an alert: its text, the users and addresses (mobile numbers or mail
    /// addresses) it went to, and whether it was sent (not in a preview).
    /// </summary>
    public class AlertResultModel
    {
        public string type { get; set; }
        public string title { get; set; }
        public string text { get; set; }
        public List<string> users { get; set; }
        public List<string> recipients { get; set; }
        public bool sent { get; set; }
    }
}
