using System.Collections.Generic;

namespace BLL.Security
{
    public static partial class Roles
    {
        /// <summary>
        /// A role (id) and the actions (each a flag: 1 view, 2 edit, 4 delete, 8 change rights)
        /// it gets on an item beyond the usual ones.
        /// </summary>
        public class ExtraPermission
        {
            public int id { get; set; }
            public List<int> permissions { get; set; }
        }
    }
}
