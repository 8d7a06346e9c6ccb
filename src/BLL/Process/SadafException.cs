using System;

namespace BLL.Process
{
    /// <summary>
    /// An error with a title and description for the user; UnhandledExceptionFilter turns it into
    /// its JSON reply (type and forceSignout tell the client how to show it).
    /// </summary>
    public class SadafException : Exception
    {
        public string title { get; set; }
        public string desc { get; set; }
        public bool forceSignout { get; set; }
        public int type { get; set; }

        public SadafException(string title, string desc) : base(desc)
        {
            this.title = title;
            this.desc = desc;
        }
    }
}
