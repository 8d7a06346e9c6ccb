using BLL.Security;

namespace BLL.Common
{
    /// <summary>
    /// Names of the program's functions used by some pages.
    /// </summary>
    public static class Dictionaries
    {
        public enum ApplicationFunctionality
        {
            /// <summary>
            /// The users' page: managing users and the login page.
            /// </summary>
            UserPage = FunctionalPermission.Users_ChangeData
        }
    }
}
