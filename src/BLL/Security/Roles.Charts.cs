/*
 * Lists all roles by name, and when a role loses rights on items, also removes those rights from
 * related roles found through getChilds. removeFromChildeRoles compares the before and after rows,
 * looks up related roles only for roles that lost rights, and removes the matching rows on the
 * caller's context.
 */
using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Security
{
    public static partial class Roles
    {
        /// <summary>
        /// Every role (id and name), by name.
        /// </summary>
        public static List<RoleInfo> GetAllRoles()
        {
            using (var db = new DashboardAppDataEntities())
                return db.security_Roles.OrderBy(m => m.RoleName).Select(m => new RoleInfo { Id = m.Id, Name = m.RoleName }).ToList();
        }

        public class RoleInfo
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Rights on an item that a role held before (before) and no longer holds (after) are
        /// taken from the roles below it too.
        /// </summary>
        public static void removeFromChildeRoles(DashboardAppDataEntities db, List<security_PermissionsInRoles> before, List<security_PermissionsInRoles> after)
        {
            // A right is lost when no after row matches its role, object type, object id and
            // action. A null list counts as empty, so a null after loses every before row.
            var lost = (before ?? new List<security_PermissionsInRoles>())
                .Where(b => !(after ?? new List<security_PermissionsInRoles>()).Any(a => a.RoleId == b.RoleId && a.ObjectType == b.ObjectType && a.ObjectId == b.ObjectId && a.Action == b.Action))
                .ToList();
            if (lost.Count == 0)
                return;
            var children = getChilds(db, lost.Select(m => m.RoleId).Distinct().ToList());
            foreach (var right in lost)
            {
                // For the rows getChilds returned for this right's role, ParentId names the roles
                // whose matching rows are removed.
                var below = children.Where(m => m.RoleId == right.RoleId).Select(m => m.ParentId).ToList();
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => below.Contains(m.RoleId)
                    && m.ObjectType == right.ObjectType && m.ObjectId == right.ObjectId && m.Action == right.Action));
            }
            // One save covers all removals.
            db.SaveChanges();
        }
    }
}
