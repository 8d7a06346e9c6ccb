using System;

namespace BLL.Process
{
    /// <summary>
    /// A mistake of the user's that the program reports with its own message.
    /// </summary>
    public class UserErrorException : Exception
    {
        public UserErrorException(string message) : base(message)
        {
        }

        /// <summary>
        /// Reports a failure with the message of the error behind it.
        /// </summary>
        public UserErrorException(Exception inner) : base(inner.Message, inner)
        {
        }
    }
}
