/*
 * Links a UserId to a RoleId; the role row is also reachable through the security_Roles
 * navigation.
 */
namespace EDMs
{
    public partial class security_RoleAdmins
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int RoleId { get; set; }

        public virtual security_Roles security_Roles { get; set; }
    }
}
