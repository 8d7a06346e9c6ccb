namespace BLL.Security
{
    /// <summary>
    /// A user's value of a global variable, kept in the user's details.
    /// </summary>
    public class UsersProperty
    {
    }
}
