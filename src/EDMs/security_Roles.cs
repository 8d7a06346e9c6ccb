/*
 * A role record with a Type code and an optional ParentRole id. Its users sit in a many-to-many
 * collection.
 */
namespace EDMs
{
    using System.Collections.Generic;

    public partial class security_Roles
    {
        public security_Roles()
        {
            // Starting with an empty set lets users be added to a new role before the first save.
            this.security_Users = new HashSet<security_Users>();
        }

        public int Id { get; set; }
        public string RoleName { get; set; }
        public string Detail { get; set; }
        public int? ParentRole { get; set; }
        public int Type { get; set; }

        public virtual ICollection<security_Users> security_Users { get; set; }
    }
}
