using System.Collections.Generic;

namespace BLL.Security
{
    /// <summary>
    /// A user's values of a user variable, kept as JSON in security_Users.Properties.
    /// </summary>
    public class UsersProperty
    {
        public string Key { get; set; }
        public string Caption { get; set; }
        public List<string> Value { get; set; }
    }
}
