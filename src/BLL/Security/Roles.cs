/*
 * Reads and edits the role tree and role settings. Walk runs a breadth-first search over a map
 * from role id to related role ids; getParents builds that map upward from ParentRole and
 * getChilds builds it downward. getSubRoleAdmin, GetManageableUsers and canManageUser build on
 * getChilds to find the roles and users below given roles. EditRole writes an EditRoleModel back,
 * replacing members, admins and functional rights only when those lists are given, and then
 * CheckUserPasswordPolicy flags members whose passwords fall short of the role's rules.
 * AddPermissionToRole splits an action bitmask into one row per flag.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Security
{
    /// <summary>
    /// The role tree (security_Roles.ParentRole, 0 for a role at the root), its members, the
    /// users who administer each role (security_RoleAdmins) and the functions it holds.
    /// </summary>
    public static partial class Roles
    {
        /// <summary>
        /// A pair of related roles: for getParents, ParentId is an ancestor of RoleId; for
        /// getChilds, ParentId is a descendant of RoleId.
        /// </summary>
        public class RoleRelation
        {
            public int RoleId { get; set; }
            public int ParentId { get; set; }
        }

        public class RolePermission
        {
            public int Id { get; set; }
            public bool CanEdit { get; set; }
            public bool IsAdmin { get; set; }
        }

        /// <summary>
        /// A separate search runs for each start id. The seen set ends loops and reports each
        /// related role once per start, and the start itself is never reported. For 7 with parent 3
        /// with parent 1, getParents([7]) gives (7,3) and (7,1).
        /// </summary>
        private static List<RoleRelation> Walk(Dictionary<int, List<int>> next, IEnumerable<int> ids)
        {
            var result = new List<RoleRelation>();
            foreach (var id in ids.Distinct())
            {
                var seen = new HashSet<int>();
                // The queue starts with the direct neighbours; an id with no entry in the map
                // gives no pairs.
                var queue = new Queue<int>(next.TryGetValue(id, out var first) ? first : new List<int>());
                while (queue.Count > 0)
                {
                    var r = queue.Dequeue();
                    if (r == id || !seen.Add(r)) continue;
                    result.Add(new RoleRelation { RoleId = id, ParentId = r });
                    if (next.TryGetValue(r, out var more)) more.ForEach(queue.Enqueue);
                }
            }
            return result;
        }

        public static List<RoleRelation> getParents(List<int> ids)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Roles whose ParentRole is null or 0 are at the root and get no entry, so the
                // upward walk stops there.
                var up = db.security_Roles.Where(m => m.ParentRole != null && m.ParentRole != 0).ToList()
                    .ToDictionary(m => m.Id, m => new List<int> { (int)m.ParentRole });
                return Walk(up, ids ?? new List<int>());
            }
        }

        public static List<RoleRelation> getChilds(DashboardAppDataEntities db, List<int> ids)
        {
            // Only null parents are left out, so root roles are grouped under key 0; passing 0
            // among the ids yields every role under the root.
            var down = db.security_Roles.Where(m => m.ParentRole != null).ToList()
                .GroupBy(m => (int)m.ParentRole).ToDictionary(g => g.Key, g => g.Select(m => m.Id).ToList());
            return Walk(down, ids);
        }

        /// <summary>
        /// The roles below the given ones, at any depth.
        /// </summary>
        public static List<int> getSubRoleAdmin(DashboardAppDataEntities db, List<int> roleIds)
        {
            // In getChilds pairs, ParentId holds the descendant; Distinct is needed because two
            // start roles may share descendants.
            return getChilds(db, roleIds).Select(m => m.ParentId).Distinct().ToList();
        }

        /// <summary>
        /// The members of the given roles and of the roles below them; a role other than 0
        /// keeps only its own members.
        /// </summary>
        public static List<int> GetManageableUsers(DashboardAppDataEntities db, List<int> roleIds, int role = 0)
        {
            // The given roles are included along with their descendants; roleIds must not be null.
            var all = roleIds.Union(getSubRoleAdmin(db, roleIds)).ToList();
            // Still a query here, so the role filter below is also run in SQL.
            var users = db.security_Roles.Where(r => all.Contains(r.Id)).SelectMany(r => r.security_Users).Select(u => u.Id);
            // A nonzero role keeps only the users who are also members of that role.
            if (role != 0)
                users = users.Where(u => db.security_Roles.Any(r => r.Id == role && r.security_Users.Any(x => x.Id == u)));
            return users.Distinct().ToList();
        }

        public static bool canManageUser(DashboardAppDataEntities db, List<int> roleIds, int userId)
        {
            return GetManageableUsers(db, roleIds, 0).Contains(userId);
        }

        public static security_Roles EditRole(DashboardAppDataEntities db, EditRoleModel model, string username)
        {
            // An Id of 0 or null creates a new role of Type 0; any other Id is looked up with
            // Find.
            var role = model.Id == 0 || model.Id == null ? db.security_Roles.Add(new security_Roles { Type = 0 }) : db.security_Roles.Find(model.Id);
            role.RoleName = model.RoleName;
            // ParentRole is an int in the model, so a root role is stored as 0, which getParents
            // treats as the root.
            role.ParentRole = model.ParentRole;
            // Detail is rewritten as a whole, as JSON of the password rules and FirstMenuId.
            role.Detail = JsonConvert.SerializeObject(new RoleDetail
            {
                passwordPolicy = model.passwordPolicy,
                passwordPolicyChar = model.passwordPolicyChar,
                passwordPolicyUpper = model.passwordPolicyUpper,
                passwordPolicyLower = model.passwordPolicyLower,
                passwordPolicyDigit = model.passwordPolicyDigit,
                passwordPolicyLength = model.passwordPolicyLength,
                FirstMenuId = model.FirstMenuId
            });
            // A null list leaves the members as they are; an empty list removes them all.
            if (model.Users != null)
            {
                role.security_Users.Clear();
                db.security_Users.Where(u => model.Users.Contains(u.Id)).ToList().ForEach(role.security_Users.Add);
            }
            // Saved here so that a new role has its Id before the admin and rights rows below use
            // role.Id.
            db.SaveChanges();
            if (model.Admins != null)
            {
                // Admins are replaced as a set; Distinct keeps a repeated user id from making
                // duplicate rows.
                db.security_RoleAdmins.RemoveRange(db.security_RoleAdmins.Where(m => m.RoleId == role.Id));
                db.security_RoleAdmins.AddRange(model.Admins.Distinct().Select(u => new security_RoleAdmins { RoleId = role.Id, UserId = u }));
            }
            if (model.Functionals != null)
            {
                // Only functional rights rows are replaced, each with Action 1; rights on items
                // are kept.
                db.security_PermissionsInRoles.RemoveRange(db.security_PermissionsInRoles.Where(m => m.RoleId == role.Id && m.ObjectType == Permissions.FunctionObjectType));
                db.security_PermissionsInRoles.AddRange(model.Functionals.Distinct().Select(f => new security_PermissionsInRoles
                { RoleId = role.Id, ObjectType = Permissions.FunctionObjectType, ObjectId = f, Action = 1 }));
            }
            db.SaveChanges();
            // Runs after the save, so the new membership is what gets checked.
            CheckUserPasswordPolicy(db, new List<security_Roles> { role });
            return role;
        }

        /// <summary>
        /// Members whose password was set under weaker rules than a password-policy role of
        /// theirs asks for must change it at their next sign-in.
        /// </summary>
        public static void CheckUserPasswordPolicy(DashboardAppDataEntities db, List<security_Roles> roles)
        {
            foreach (var role in roles ?? new List<security_Roles>())
            {
                // Roles without passwordPolicy are skipped.
                var rule = RoleDetail.Decode(role.Detail);
                if (!rule.passwordPolicy) continue;
                foreach (var user in role.security_Users)
                {
                    var had = Users.UsersDetail.Decode(user.Detail);
                    // The user's detail records the rules their password met. For example, a rule
                    // of length 8 with digits and a password that met length 6 gives a flag. The
                    // flag is only ever set here, never cleared.
                    if (had.passwordPolicyLength < rule.passwordPolicyLength || (rule.passwordPolicyChar && !had.passwordPolicyChar)
                        || (rule.passwordPolicyUpper && !had.passwordPolicyUpper) || (rule.passwordPolicyLower && !had.passwordPolicyLower)
                        || (rule.passwordPolicyDigit && !had.passwordPolicyDigit))
                        user.ForceChangePass = true;
                }
            }
            // Saves even when no user was flagged.
            db.SaveChanges();
        }

        /// <summary>
        /// A role as its editor shows and posts it.
        /// </summary>
        public class EditRoleModel : RoleDetail
        {
            public int? Id { get; set; }
            [Required(ErrorMessage = "نام نقش را وارد کنید")]
            public string RoleName { get; set; }
            /// <summary>
            /// 0 stands for a root role, matching the value EditRole stores.
            /// </summary>
            public int ParentRole { get; set; }
            public List<int> Users { get; set; }
            public List<int> Admins { get; set; }
            public List<int> Functionals { get; set; }

            public EditRoleModel() { }

            /// <summary>
            /// Loads a role for the editor; admins and functional rights come from separate
            /// contexts, so the role entity only needs its members loaded.
            /// </summary>
            public EditRoleModel(security_Roles role, string username)
            {
                var detail = Decode(role.Detail);
                Id = role.Id;
                RoleName = role.RoleName;
                ParentRole = role.ParentRole ?? 0;
                passwordPolicy = detail.passwordPolicy;
                passwordPolicyChar = detail.passwordPolicyChar;
                passwordPolicyUpper = detail.passwordPolicyUpper;
                passwordPolicyLower = detail.passwordPolicyLower;
                passwordPolicyDigit = detail.passwordPolicyDigit;
                passwordPolicyLength = detail.passwordPolicyLength;
                FirstMenuId = detail.FirstMenuId;
                Users = role.security_Users.Select(m => m.Id).ToList();
                using (var db = new DashboardAppDataEntities())
                    Admins = db.security_RoleAdmins.Where(m => m.RoleId == role.Id).Select(m => m.UserId).ToList();
                Functionals = putActionIntLists(role.Id, Permissions.FunctionObjectType);
            }

            /// <summary>
            /// The ids of the items of one type that the role holds rights on.
            /// </summary>
            public static List<int> putActionIntLists(int roleId, int objectType)
            {
                // Distinct is needed because one item may have several rows, one for each action
                // flag, as AddPermissionToRole writes them.
                using (var db = new DashboardAppDataEntities())
                    return db.security_PermissionsInRoles.Where(m => m.RoleId == roleId && m.ObjectType == objectType)
                        .Select(m => m.ObjectId).Distinct().ToList();
            }
        }

        /// <summary>
        /// Gives the role the action's flags on an item (one row per flag it doesn't hold yet).
        /// </summary>
        public static void AddPermissionToRole(int roleId, int action, int objectId, int objectType)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Walks the flags 1, 2, 4 and so on up to action. For action 5, rows for flags 1
                // and 4 are added unless present. An action of 0 or less adds nothing, and rows
                // already there are kept, so this only grants.
                for (var flag = 1; flag <= action; flag <<= 1)
                    if ((action & flag) != 0 && !db.security_PermissionsInRoles.Any(m => m.RoleId == roleId && m.ObjectType == objectType && m.ObjectId == objectId && m.Action == flag))
                        db.security_PermissionsInRoles.Add(new security_PermissionsInRoles { RoleId = roleId, ObjectType = objectType, ObjectId = objectId, Action = flag });
                // A single save covers all the added rows.
                db.SaveChanges();
            }
        }
    }
}
