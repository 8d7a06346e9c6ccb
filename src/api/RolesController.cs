/*
 * A Web API controller for security roles, which are arranged in a tree through ParentRole, with
 * actions to list, inspect, create or edit, and delete them. getPermissions works out, for each
 * requested role id, whether the caller may edit it and whether the caller administers it. canEdit
 * turns that into a guard that logs and throws on the first id that is not editable. Delete,
 * GetInfo, GetRoleFunctional and Edit call that guard before acting on a role, and the two list
 * actions attach the same flags to every row. Actions create their own DashboardAppDataEntities
 * context, and only Edit wraps its work in a transaction.
 */
namespace Web.api
{
    using BLL.ApplicationLicense;
    using BLL.Log;
    using BLL.Process;
    using static BLL.Process.CommonUtils;
    using BLL.Process.NotificationMnagaer;
    using BLL.Security;
    using static BLL.Security.Roles;
    using EDMs;
    using Newtonsoft.Json;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Diagnostics;
    using Debugger = BLL.Process.Debugger;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http;

    public class RolesController : ApiController
    {
        /// <summary>
        /// Row shape for the raw SQL in GetList. Its property names match the query's column
        /// aliases so that SqlQuery can map each column, and childs carries the count of direct
        /// children.
        /// </summary>
        public class RoleModel
        {
            public int id { get; set; }
            public string name { get; set; }
            public int type { get; set; }
            public int childs { get; set; }
        }
        [HttpGet]
        public IHttpActionResult Get(string query = null)
        {
            var db = new DashboardAppDataEntities();
            // Holders of the Roles functional permission get canEdit and isAdmin set to true on
            // every row. For everyone else these first values are replaced by per-role flags
            // below.
            var adminUser = Permissions.HasFunctionalPermission((int)FnId.Roles, User.Identity.Name);
            var info = LogManager.GetRouteInfo(this);
            // Only Type 0 roles are listed. The search is a substring match against the
            // lower-cased RoleName, and a null or empty query returns every Type 0 role. ToList
            // runs the query before the in-memory projection.
            var roles = db.security_Roles.Where(m => m.Type == 0).Where(m => string.IsNullOrEmpty(query) || m.RoleName.ToLower().Contains(query)).ToList().Select(m =>
                new
                {
                    id = m.Id,
                    name = m.RoleName,
                    canEdit = adminUser,
                    isAdmin = adminUser,
                    parent = m.ParentRole,
                    sign = true
                }).ToList();

            if (!adminUser)
            {
                // Permissions for all listed ids come from one getPermissions call. adminUser is
                // false inside this branch, so both flags come from the matching RolePermission,
                // and an id with no entry gets false for both.
                List<RolePermission> permissions = getPermissions(User.Identity.Name, roles.Select(m => m.id).ToList());
                roles = roles.Select(m =>
                {
                    bool canEdit = adminUser ? true : permissions.FirstOrDefault(p => p.Id == m.id)?.CanEdit ?? false;
                    bool isAdmin = adminUser ? true : permissions.FirstOrDefault(p => p.Id == m.id)?.IsAdmin ?? false;
                    return new
                    {
                        id = m.id,
                        name = m.name,
                        canEdit,
                        isAdmin,
                        parent = m.parent,
                        sign = m.sign
                    };
                }).ToList();
            }


            // Besides the rows, the client receives the caller's admin flag, the license's
            // SecurityCert and Theme, and the useApp setting.
            return Ok(new
            {
                Data = roles,
                adminUser = adminUser,
                certificate = ClientLicenseManager.GetInstance(false).License.SecurityCert,
                color = ClientLicenseManager.GetInstance(false).License.Theme,
                useApp = AppSettings.useApp()
            });
        }

        [HttpGet]
        public IHttpActionResult GetList(int id)
        {
            var adminUser = Permissions.HasFunctionalPermission((int)FnId.Roles, User.Identity.Name);
            var info = LogManager.GetRouteInfo(this);
            var db = new DashboardAppDataEntities();
            // Selects the Type 0 roles whose ParentRole equals id, and counts each one's own
            // children through a self left join. A leaf gets 0 because COUNT skips the null r2.Id.
            // Rows with a null ParentRole never satisfy the equality. Results are ordered newest
            // id first.
            var roles = db.Database.SqlQuery<RoleModel>(@"SELECT r1.Id as id, r1.RoleName as name, r1.Type as [type], count(r2.Id) as childs
                                        FROM [dbo].[security_Roles] r1
                                        left join [dbo].[security_Roles] r2 on r1.Id= r2.ParentRole
                                        where ( r1.ParentRole = @p) and r1.[type] = 0
										group by r1.Id, r1.RoleName, r1.Type
                                        order by id desc
                                        ", new System.Data.SqlClient.SqlParameter("p", id)).ToList().Select(m =>
                                               new
                                               {
                                                   id = m.id,
                                                   name = m.name,
                                                   canEdit = adminUser,
                                                   isAdmin = adminUser,
                                                   childs = m.childs
                                               }).ToList();


            if (!adminUser)
            {
                // Applies the same per-role permission overlay as Get, so children of any node
                // carry editable and admin flags.
                List<RolePermission> permissions = getPermissions(User.Identity.Name, roles.Select(m => m.id).ToList());
                roles = roles.Select(m =>
                {
                    bool canEdit = adminUser ? true : permissions.FirstOrDefault(p => p.Id == m.id)?.CanEdit ?? false;
                    bool isAdmin = adminUser ? true : permissions.FirstOrDefault(p => p.Id == m.id)?.IsAdmin ?? false;
                    return new
                    {
                        id = m.id,
                        name = m.name,
                        canEdit,
                        isAdmin,
                        childs = m.childs
                    };
                }).ToList();
            }


            return Ok(new
            {
                Data = roles,
                adminUser = adminUser,
                certificate = ClientLicenseManager.GetInstance(false).License.SecurityCert,
                color = ClientLicenseManager.GetInstance(false).License.Theme,
                useApp = AppSettings.useApp()
            });
        }

        [HttpPost, Web.WebApiConfig.ValidateAntiForgeryToken()]
        public async Task<IHttpActionResult> Delete(List<int> RolesId, [FromUri]bool withChild = false)
        {
            var info = LogManager.GetRouteInfo(this);
            canEdit(User.Identity.Name, RolesId, info);
            var db = new DashboardAppDataEntities();
            if (withChild)
            {
                var childRoles = Roles.getChilds(db, RolesId).Select(m => m.ParentId).ToList();
                // With withChild, descendants returned by Roles.getChilds are appended to RolesId
                // (their ids are read from ParentId), so the whole branch is deleted in one
                // RemoveRange; the permission check above covered only the ids originally
                // posted.
                RolesId.AddRange(childRoles);
            }
            // The name check is case-insensitive ("Admin", "ADMIN"), and any request that includes
            // such a role, or a branch holding it, is rejected before anything is changed.
            if (db.security_Roles.Any(m => m.RoleName.ToLower().Equals("admin") &&
            RolesId.Contains(m.Id)))
            {
                throw new SolmerioException("خطا", "نقش Admin را نمی‌توان حذف کرد");
            }

            // Without withChild, each direct child of a deleted role is re-parented to the nearest
            // ancestor that is not removed too, so the hierarchy stays connected.
            if (!withChild)
                RolesId.ForEach(r =>
                {
                    var role = db.security_Roles.Find(r);
                    var parent = role.ParentRole;
                    // Walks upward while the candidate parent is also being deleted. The walk is
                    // capped at RolesId.Count steps, so it ends even if the parent chain loops. A
                    // null parent is tested as 0. Example: deleting 5 and 3, where 5's parent is 3
                    // and 3's parent is 1, moves 5's children under 1.
                    for (var i = 0; i < RolesId.Count && RolesId.Contains(parent ?? 0); i++) parent = db.security_Roles.Find(parent).ParentRole;
                    // The re-parenting changes are only tracked here. They are saved together with
                    // the removals by the single SaveChanges below.
                    db.security_Roles.Where(m => m.ParentRole == r).ToList().ForEach(m => m.ParentRole = parent);
                });

            // roles stays a query, so ids and names each run it separately. Ids that match no
            // stored role simply do not appear in the returned list.
            var roles = db.security_Roles.Where(r => RolesId.Contains(r.Id));
            var ids = roles.Select(m => m.Id).ToList();
            var names = roles.Select(m => m.RoleName).ToList();
            db.security_Roles.RemoveRange(roles.ToList());
            db.SaveChanges();
            // The audit entry lists the deleted role names, both comma-joined and as JSON.
            await LogManager.Instance.Log(this, "Roles", "Delete", "Ok", String.Join(", ", names), JsonConvert.SerializeObject(names));
            return Ok(ids);
        }

        [HttpGet]
        public IHttpActionResult GetInfo(int id)
        {
            List<string> times = new List<string>();
            var timer = Stopwatch.StartNew();
            // Checkpoints record whole seconds (elapsed milliseconds divided by 1000), so a call
            // under one second reports 0 at every step. The list is returned to the client as
            // times.
            times.Add($"0={timer.ElapsedMilliseconds / 1000}");
            var info = LogManager.GetRouteInfo(this);
            canEdit(User.Identity.Name, new List<int>() { id }, info);
            times.Add($"1={timer.ElapsedMilliseconds / 1000}");
            var db = new DashboardAppDataEntities();
            var role = db.security_Roles.Find(id);
            times.Add($"2={timer.ElapsedMilliseconds / 1000}");
            var childRoles = Roles.getChilds(db, new List<int>() { id });
            // As in Delete, the descendant ids are read from the ParentId of each entry returned
            // by Roles.getChilds.
            var childIds = childRoles.Select(m => m.ParentId).ToList();
            times.Add($"3={timer.ElapsedMilliseconds / 1000}");
            var model = new EditRoleModel(role, User.Identity.Name);
            times.Add($"4={timer.ElapsedMilliseconds / 1000}");
            return Ok(new
            {
                times = times,
                Data = model,
                AdminUser = true,
                certificate = ClientLicenseManager.GetInstance(false).License.SecurityCert,
                adminHaveFnPermission = Permissions.HasFunctionalPermission((int)FnId.Roles, User.Identity.Name),
                Roles = db.security_Roles.Where(m => childIds.Contains(m.Id)).Select(m => new { name = m.RoleName, id = m.Id, parent = m.ParentRole }).ToList(),
                color = ClientLicenseManager.GetInstance(false).License.Theme,
                useApp = AppSettings.useApp()
            });
        }

        [HttpGet]
        public IHttpActionResult GetRoleFunctional(int id)
        {
            // For id 0 the action returns the ids 1 through 49 (49 values) without a permission
            // check or any database access.
            if (id == 0)
            {
                var allIds = new List<int>();
                for (int i = 1; i < 50; i++)
                    allIds.Add(i);
                return Ok(allIds);
            }
            var db = new DashboardAppDataEntities();
            var info = LogManager.GetRouteInfo(this);
            canEdit(User.Identity.Name, new List<int> { id }, info);

            // Any other id first passes canEdit; the result then comes from
            // EditRoleModel.putActionIntLists.
            return Ok(EditRoleModel.putActionIntLists(id, Permissions.FunctionObjectType));
        }

        [HttpPost, Web.WebApiConfig.ValidateAntiForgeryToken()]
        public async Task<int> Edit(EditRoleModel model)
        {
            var routeInfo = LogManager.GetRouteInfo(this);
            var timer = Stopwatch.StartNew();
            var times = new List<string>();
            using (var db = new DashboardAppDataEntities())
            {
                // Roles.EditRole receives this same context, so any work it does through it is
                // committed or rolled back with the transaction.
                var transaction = db.Database.BeginTransaction();
                try
                {
                    // A non-zero ParentRole requires the HierarchicalRole license feature. Roles
                    // placed at the root (ParentRole 0) skip this check.
                    if (model.ParentRole != 0 && !ClientLicenseManager.GetInstance(false).License.HierarchicalRole)
                        throw new UserErrorException("ماژول نقش‌های سلسله مراتبی باید به برنامه اضافه شود");

                    times.Add($"t1={timer.ElapsedMilliseconds:000}");

                    // The caller must administer the target parent, and 0 is checked like any
                    // other id. Holders of the Roles functional permission always pass. For other
                    // users the error message names the parent role, or the root.
                    if (!(getPermissions(User.Identity.Name, new List<int>() { model.ParentRole }).FirstOrDefault()?.IsAdmin ?? false))
                        throw new Exception($"اجازه اضافه کردن نقش به زیر مجموعه نقش { (model.ParentRole == 0 ? "ریشه" : (new DashboardAppDataEntities()).security_Roles.FirstOrDefault(m => m.Id == model.ParentRole)?.RoleName) } را ندارید");

                    times.Add($"t2={timer.ElapsedMilliseconds:000}");

                    // The role's state is captured before EditRole changes it. That snapshot feeds
                    // the user diff and the logged oldModel, and it is null when creating.
                    var role = model.Id == 0 ? null : new EditRoleModel(db.security_Roles.Find(model.Id), User.Identity.Name);
                    times.Add($"t3={timer.ElapsedMilliseconds:000}");
                    if (model.Id != 0)
                    {
                        canEdit(User.Identity.Name, new List<int>() { (int)model.Id }, routeInfo);
                    }
                    times.Add($"t4={timer.ElapsedMilliseconds:000}");
                    // FirstMenuId is dropped from validation. The remaining non-empty error
                    // messages are joined into an HTML list and thrown as one error.
                    ModelState.Remove("FirstMenuId");
                    if (!ModelState.IsValid)
                    {
                        var errors = ModelState.Keys.SelectMany(key => ModelState[key].Errors).Where(m => !string.IsNullOrEmpty(m.ErrorMessage)).ToList();
                        string error = "<ul>";
                        foreach (var modelError in errors)
                            error += "<li>" + modelError.ErrorMessage + "</li>" + Environment.NewLine;
                        error += "</ul>";
                        throw new SolmerioException("خطا", error);
                    }
                    times.Add($"t5={timer.ElapsedMilliseconds:000}");
                    // When the password policy is on, the minimum length must be at least 8: a
                    // length of 6 is rejected and 8 is accepted.
                    if (model.passwordPolicy == true && model.passwordPolicyLength < 8)
                    {
                        throw new SolmerioException("خطا", "حداقل طول کلمه عبور در کلمه عبور پیچیده باید ۸ کاراکتر باشد");
                    }
                    times.Add($"t6={timer.ElapsedMilliseconds:000}");
                    var editRole = Roles.EditRole(db, model, User.Identity.Name);
                    times.Add($"t7={timer.ElapsedMilliseconds:000}");
                    // With SecurityCert licensed, users whose membership changed are forced out.
                    // Example: old users {1,2} and new {2,3} give removeUser {1} and addUser {3},
                    // so users 3 and 1 are kicked. For a new role the old list is null and every
                    // assigned user is kicked.
                    if (ClientLicenseManager.GetInstance(false).License.SecurityCert)
                    {
                        var hasUsers = role?.Users;


                        var nowHasUsers = (editRole?.security_Users.Select(m => m.Id).ToList());
                        var removeUser = hasUsers != null ? hasUsers.Except(nowHasUsers ?? new List<int>()).ToList() : null;
                        var addUser = nowHasUsers != null ? nowHasUsers.Except(hasUsers ?? new List<int>()).ToList() : null;
                        var kickUser = new List<int>();
                        if (addUser != null)
                            kickUser.AddRange(addUser);
                        if (removeUser != null)
                            kickUser.AddRange(removeUser);
                        OnlineUsersHelper.kickUsers(kickUser, "خروج به علت تغییر نقش", LogManager.GetRouteInfo(this));
                    }
                    times.Add($"t8={timer.ElapsedMilliseconds:000}");
                    await LogManager.Instance.Log(this, "Roles", model.Id == 0 ? "New" : "Edit", "Ok", model.RoleName, JsonConvert.SerializeObject(new
                    {
                        model.RoleName,
                        Model = model,
                        oldModel = role
                    }));
                    times.Add($"t9={timer.ElapsedMilliseconds:000}");
                    // The log entry and the role-change notification are both issued before
                    // Commit.
                    NotificationEventManager.Instance.notifyEventRoleChange((int)NotificationEventManager.NotifyIdsEnum.Role,
                        new NotificationEventManager.GetRoleMessage(editRole), routeInfo);
                    times.Add($"t10={timer.ElapsedMilliseconds:000}");
                    Debugger.LogString("Role Controller", String.Join(", ", times));
                    transaction.Commit();
                    return editRole.Id;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    Debugger.LogException(ex, true);
                    throw ex;
                }
            }
        }

        private List<RolePermission> getPermissions(string name, List<int> ids)
        {
            // This functional check reads the current request's user name, while the lookups below
            // use the name parameter. When the check passes, every id is granted both CanEdit and
            // IsAdmin.
            if (Permissions.HasFunctionalPermission((int)FnId.Roles, User.Identity.Name))
                return ids.Select(m => new RolePermission()
                {
                    Id = m,
                    CanEdit = true,
                    IsAdmin = true,
                }).ToList();

            var user = Users.getUserByUsername(name);
            var db = new DashboardAppDataEntities();
            // Groups each requested role's ancestors by role. adminByParent is true when any
            // ancestor of the role has a RoleAdmins record for the user.
            var roleParentsGroup = Roles.getParents(ids).GroupBy(m => m.RoleId).ToList();
            var roleAdmins = db.security_RoleAdmins.Where(r => r.UserId == user.Id).ToList();
            // subRoles is computed from the roles the user belongs to. Any id found in it is
            // granted both rights.
            var subRoles = Roles.getSubRoleAdmin(db, user.security_Roles.Select(m => m.Id).ToList());

            return ids.Select(roleId =>
            {
                bool adminByParent = roleParentsGroup.FirstOrDefault(r => r.Key == roleId)?.Any(r => roleAdmins.Any(ra => ra.RoleId == r.ParentId)) ?? false;

                bool isSubRole = subRoles.Any(s => s == roleId);

                return new RolePermission()
                {
                    Id = roleId,
                    CanEdit = adminByParent || isSubRole,
                    IsAdmin = adminByParent || isSubRole || roleAdmins.Any(px => roleId == px.RoleId)
                };
            }).ToList();

        }

        /// <summary>
        /// Throws on the first id whose CanEdit is false, after logging a Failed permission entry
        /// that names that role. On success, a single Ok entry names only the first id's role, and
        /// an empty id list logs nothing.
        /// </summary>
        private void canEdit(string name, List<int> ids, LogManager.RouteInfo routeInfo)
        {
            var permissions = getPermissions(name, ids);
            string roleName = "";
            var cantEdit = permissions.FirstOrDefault(m => !m.CanEdit);
            if (cantEdit != null)
            {
                roleName = new DashboardAppDataEntities().security_Roles.FirstOrDefault(m => m.Id == cantEdit.Id)?.RoleName;
                LogManager.Instance.Log(routeInfo, "Permission", "Check", "Failed", roleName, routeInfo.path);
                throw new Exception("رد دسترسی جهت ویرایش نقش " + roleName);
            }

            if (ids.Count > 0)
            {
                int firstId = ids[0];
                roleName = new DashboardAppDataEntities().security_Roles.FirstOrDefault(m => m.Id == firstId)?.RoleName;
                LogManager.Instance.Log(routeInfo, "Permission", "Check", "Ok", roleName, routeInfo.path);
            }
        }
    }
}
