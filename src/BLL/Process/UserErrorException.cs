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
        /// Reports a failure with the message of its innermost cause.
        /// </summary>
        public UserErrorException(Exception cause) : base(Innermost(cause).Message, cause)
        {
        }

        private static Exception Innermost(Exception e)
        {
            while (e.InnerException != null && !(e is UserErrorException) && !(e is SadafException))
                e = e.InnerException;
            return e;
        }
    }
}
