using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// A text message a form sends when one of its rows is added, edited or deleted (events):
    /// to the fixed numbers and to the number held by the control mobileControl, its text with
    /// @field-N replaced by the values of the row's controls.
    /// </summary>
    public class SmsTrigger
    {
        public enum Event
        {
            Insert = 1,
            Edit = 2,
            Delete = 3
        }

        public List<int> events { get; set; }
        public List<string> numbers { get; set; }
        public string mobileControl { get; set; }
        public string text { get; set; }
    }
}
