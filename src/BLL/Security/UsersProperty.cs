using System.Collections.Generic;

namespace BLL.Security
{
    /// <summary>
    /// A user's values of a user variable, kept as JSON in security_Users.Properties.
    /// </summary>
    public partial class UsersProperty
    {
        public string Key { get; set; }
        public string Caption { get; set; }
        public List<string> Value { get; set; } = new List<string>();
        /// <summary>
        /// How the values are read: 0 a choice of values, 1 a range of numbers, 2 a range of dates.
        /// </summary>
        public int ValuesType { get; set; }
    }
}
