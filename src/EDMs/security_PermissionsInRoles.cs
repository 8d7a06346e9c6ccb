/*
 * Ties a RoleId to an Action code on the object named by ObjectType and ObjectId.
 */
namespace EDMs
{
    public partial class security_PermissionsInRoles
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public int ObjectType { get; set; }
        public int ObjectId { get; set; }
        public int Action { get; set; }
    }
}
