using System.Collections.Generic;

namespace BLL.Process
{
    /// <summary>
    /// The outcome of a delete of several items: the names of those deleted and a message for
    /// each that was not.
    /// </summary>
    public class DeleteItemInfo
    {
        public List<string> deleted { get; set; } = new List<string>();
        public List<string> errors { get; set; } = new List<string>();
    }
}
