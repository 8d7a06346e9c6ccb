/*
 * Serves the user-management API: it lists users limited to those the caller may manage, reads and
 * edits one user, verifies and approves a user's identity, creates users in bulk and deletes them,
 * and offers self-service actions for the signed-in user's profile, settings, password, variables,
 * login history and sessions. Every action finds the caller through User.Identity.Name. Management
 * actions are gated by functional permissions or by role-admin links computed with the Roles
 * helpers, and checkPermission is the shared check for a single target user. Writes to a user
 * record recompute Sign through Integrity after the fields change. Passwords are stored as a
 * Base64 SHA256 digest of the password joined to a per-user salt, and setUserDetailPasswordPolicy
 * merges user and role password rules into the stored detail.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using BLL.Workflow;
using EDMs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Web.api
{
    /// <summary>
    /// Each action opens its own DashboardAppDataEntities context, so no entity state is shared
    /// between requests or between helper calls.
    /// </summary>
    public class UsersController : ApiController
    {
        /// <summary>
        /// Returns the users the caller may see, with their roles and last successful login.
        /// Callers with Users_ChangeData see every non-system user. Callers with only
        /// Users_ViewList see users reachable from roles they belong to. Callers with neither see
        /// users of roles they administer. Anyone else is rejected. A non-zero parentRole replaces
        /// these rules with a check on that role.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Get(String query = null, int parentRole = 0, int role = 0)
        {
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var user = Users.getUserByUsername(User.Identity.Name);
            var routeData = LogManager.GetRouteInfo(this);
            // True when the caller administers at least one role; it is read only by the third
            // scoping branch.
            bool userIsParent = db.security_RoleAdmins.Any(m => m.UserId == user.Id);

            var canManageUsers = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name);
            var canViewUserList = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ViewList, User.Identity.Name);

            // Stays an IQueryable, so each Where added below joins the same SQL query until ToList
            // runs.
            var users = db.security_Users.Where(m => m.Type != (int)Users.UserTypes.SystemUser);
            if (!String.IsNullOrEmpty(query))
            {
                // Case-insensitive substring match on first name, last name or username. For
                // example, query "Ali" matches the username "ali.r".
                users = users.Where(r => r.FirstName.ToLower().Contains(query.ToLower()) || r.LastName.ToLower().Contains(query.ToLower()) || r.Username.ToLower().Contains(query.ToLower()));
            }
            if (parentRole != 0)
            {
                // The allowed set is parentRole plus every ancestor that getParents returns, so an
                // admin of any ancestor role passes the check below.
                var parentLinks = Roles.getParents(new List<int> { parentRole });
                var parents = parentLinks.Select(m => m.ParentId).ToList(); parents.Add(parentRole);
                // Rejects the caller unless they administer parentRole or one of its ancestors, or
                // hold Users_ChangeData.
                if (!db.security_RoleAdmins.Any(m => m.UserId == user.Id && parents.Contains(m.RoleId)) && !canManageUsers)
                {
                    throw new Exception("Access Denied!");
                }
                // The role argument is passed through unchanged as the filter GetManageableUsers
                // applies within parentRole.
                var manageableUsers = Roles.GetManageableUsers(db, new List<int> { parentRole }, role);

                users = users.Where(r => manageableUsers.Contains(r.Id));
            }
            else if (!(canManageUsers || !canViewUserList))
            {
                // This branch runs only when the caller lacks Users_ChangeData but has
                // Users_ViewList. The scope combines roles the caller belongs to with the roles
                // getSubRoleAdmin returns for them.
                List<int> rolesWhereUserIsMember = user.security_Roles.Select(m => m.Id).ToList();
                List<int> subRoles = Roles.getSubRoleAdmin(db, rolesWhereUserIsMember);
                subRoles.AddRange(rolesWhereUserIsMember);
                List<int> manageableUsers = Roles.GetManageableUsers(db, subRoles, role).ToList();
                users = users.Where(r => manageableUsers.Contains(r.Id));
            }
            else if (!canManageUsers && userIsParent)
            {
                // Reached only when the caller has neither Users_ChangeData nor Users_ViewList but
                // administers at least one role, so the scope is exactly the administered roles.
                var rolesWhereUserIsAdmin = db.security_RoleAdmins.Where(m => m.UserId == user.Id).Select(m => m.RoleId).ToList();
                List<int> manageableUsers = Roles.GetManageableUsers(db, rolesWhereUserIsAdmin, role).ToList();
                users = users.Where(r => manageableUsers.Contains(r.Id));
            }
            else if (!canManageUsers)
            {
                // Callers with no right at all are rejected here. Callers with Users_ChangeData
                // skip every branch and keep the full list of non-system users.
                throw new Exception("Access denied!");
            }
            // Takes the latest successful login (result = 1) for each username. Users with no such
            // row get a null lastLogin below.
            var history = db.Database.SqlQuery<LoginInfo>("select username , max(date) as [lastDate] from dbo.[tbl_LoginHistory] where result = 1 group by username").ToList();
            // Loads user, role and role-name triples for the filtered user ids. When the filtered
            // set is empty the condition becomes 1=1, but the per-user join below then has no
            // users to attach rows to.
            var userRolesName = solmerio.BLL.Process.EfCoreHelper.RawSqlQueryDic($@"
                                        select u.id uid, r.id rid, r.RoleName rname 
                                        from dbo.security_users u inner join dbo.security_UsersInRoles ur on u.id = ur.userid
                                        inner join dbo.security_roles r on r.id = ur.roleId 
                                        where {(users.Count() == 0 ? "1=1" : ("u.id in(" + String.Join(",",users.Select(x => x.Id).ToList()) + ")"))}
                        ",db).Select(m => new { uid = (int)m["uid"], rid = (int)m["rid"], name = (string)m["rname"] }).ToList();


            // The filtered users are loaded into memory, and each one is joined in memory to its
            // role rows by id and to its login history by exact username.
            var res = users.ToList().Select(r => new
            {
                id = r.Id,
                name = r.FirstName + " " + r.LastName,
                username = r.Username,
                checked_ = true,
                roles = userRolesName.Where(m => m.uid == r.Id).Select(m => new { Id = m.rid, RoleName = m.name }).ToList(),
                type = r.Type,
                state = r.State,
                accessType = r.AccessType,
                lastLogin = history.FirstOrDefault(c => c.username == r.Username)?.lastDate
            });

            // canManageLicense is decided by the same Users_ChangeData permission as
            // canManageUsers. canViewLicense reports the license's SecurityCert flag.
            var canManageLicense = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name);
            return Ok(new { result = res.ToList(), canManageLicense, canViewLicense = ClientLicenseManager.GetInstance().License.SecurityCert });
        }

        /// <summary>
        /// Returns the edit model for one user, whether its stored signature is valid, the
        /// userVerification setting, and the roles the user administers.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetInfo(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                // Runs before any data is read, so a caller who may not manage this id gets the
                // UserErrorException and receives nothing.
                checkPermission(User.Identity.Name, id);
                var routeData = LogManager.GetRouteInfo(this);
                var user = Users.getUserByUserId(id);
                var user_ = new Users.EditUserModel(user);
                // Only reports the signature result as integrityUser; this action does not block
                // or change anything when the signature is invalid.
                var signOk = Integrity.Instance.CheckSign(user, routeData);
                var userVerification = CommonUtils.AppSettings.userVerification();

                return Ok(new
                {
                    user = user_,
                    integrityUser = signOk,
                    userVerification,
                    mainRole = db.security_RoleAdmins.Where(m => m.UserId == id).Select(m => new
                    {
                        roleName = m.security_Roles.RoleName,
                        roleId = m.security_Roles.Id
                    }).ToList()
                });
            }
        }

        /// <summary>
        /// Runs Authentication.AuthenticateUser for the target user after the per-target permission
        /// check. It then reports the name and phone verification flags read from the user's
        /// Detail.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public IHttpActionResult verify(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var routeData = LogManager.GetRouteInfo(this);
                this.checkPermission(User.Identity.Name, id);
                Authentication.AuthenticateUser(id, routeData);
                // The record is loaded after AuthenticateUser returns. When the decoded detail has
                // no Authentication part, both flags in the response are null.
                var user = db.security_Users.Find(id);
                var details = BLL.Security.Users.UsersDetail.Decode(user.Detail);
                return Ok(new
                {
                    IsNameAuthenticated = details.Authentication?.IsNameAuthenticated(),
                    IsPhoneOwner = details.Authentication?.IsPhoneOwner(),
                    FirstName = user.FirstName,
                    LastName = user.LastName
                });
            }
        }

        /// <summary>
        /// Marks the target user as fully verified. The mobile and name states are set to STATE_OK,
        /// a MobileVerification with response 200 is recorded, and IsAuthenticate is set to true.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public IHttpActionResult approve(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var routeData = LogManager.GetRouteInfo(this);
                this.checkPermission(User.Identity.Name, id);
                var user = db.security_Users.Find(id);
                var details = BLL.Security.Users.UsersDetail.Decode(user.Detail);
                // Creates an empty model when the detail has none, so the assignments below never
                // dereference null.
                details.Authentication = details.Authentication ?? new Authentication.AuthenticationModel();
                details.Authentication.StateMobile = Authentication.AuthenticationModel.STATE_OK;
                details.Authentication.StateName = Authentication.AuthenticationModel.STATE_OK;
                details.Authentication.MobileVerification = new MobileVerification.Info() { response = 200 };
                details.Authentication.IsAuthenticate = true;
                user.Detail = details.Encode();
                db.SaveChanges();
                return Ok(new { success = true, mobileApprove = true });
            }
        }

        /// <summary>
        /// Throws UserErrorException unless the caller may manage user id. It returns true in every
        /// case that does not throw. The caller's role set combines roles they administer, roles
        /// they belong to, and the sub-admin roles of the latter. Roles.canManageUser decides the
        /// result, and Users_ChangeData bypasses it.
        /// </summary>
        private bool checkPermission(string name, int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                bool canManageUsers = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name);
                var user = Users.getUserByUsername(User.Identity.Name);
                List<int> rolesWhereUserIsMember = user.security_Roles.Select(m => m.Id).ToList();
                List<int> subRoles = Roles.getSubRoleAdmin(db, rolesWhereUserIsMember);
                var rolesWhereUserIsAdmin = user.security_RoleAdmins.Select(m => m.RoleId).ToList();
                // The merged list can hold the same role id more than once; it is passed to
                // canManageUser as it is.
                rolesWhereUserIsAdmin.AddRange(subRoles); rolesWhereUserIsAdmin.AddRange(rolesWhereUserIsMember);
                if (!Roles.canManageUser(db, rolesWhereUserIsAdmin, id) && !canManageUsers)
                {
                    throw new UserErrorException("Access Denied!");
                }
                return true;
            }
        }

        /// <summary>
        /// Creates a user when model.Id is 0 and updates one otherwise. The order is: permission
        /// checks, validation, field copy, role changes, password, detail, save and sign, then
        /// role-permission rows, session kick, notification and log. Validation errors throw before
        /// anything is saved.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task Edit(Users.EditUserModel model)
        {
            var routeData = LogManager.GetRouteInfo(this);
            // Checks the caller against Users_ChangeUser and Users_ChangeData and throws when the
            // check fails.
            Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalPermission.Users_ChangeUser,
                (int)FunctionalPermission.Users_ChangeData }, User.Identity.Name, routeData);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var user = Users.getUserByUsername(User.Identity.Name);
            // A snapshot taken before any change. It feeds the ManagebleRoles difference and the
            // log entry later, and is null when creating.
            var oldModel = model.Id == 0 ? null : new Users.EditUserModel(Users.getUserByUserId((int)model.Id));
            security_Users user_;

            if (model.Id > 0)
            {
                // Editing an existing user also requires the per-target role check.
                checkPermission(User.Identity.Name, (int)model.Id);
                user_ = db.security_Users.Find(model.Id);

                // A rename to a different name, compared case-insensitively, that another user
                // already holds adds a model error. Changing only the letter case of the user's
                // own name passes.
                if (!model.Username.Equals(user_.Username, StringComparison.InvariantCultureIgnoreCase) && Users.getUserByUsername(model.Username) != null)
                {
                    ModelState.AddModelError("Username", "نام کاربری تکراری است");
                }
                // AccessType holds 1 for read-only and 0 for full. The license is checked only
                // when the type changes. For example, a full user (0) saved with readonly set
                // triggers checkLicese(1, readonly).
                if (user_.AccessType != (model.@readonly ? 1 : 0))
                {
                    Users.checkLicese(1, model.@readonly ? Users.AccessTypes.@readonly : Users.AccessTypes.full);
                }
            }
            else
            {
                // The new entity is tracked before its fields are set. If validation throws below,
                // SaveChanges is never reached, so nothing is written.
                db.security_Users.Add(user_ = new EDMs.security_Users());
                Users.checkLicese(1, model.@readonly ? Users.AccessTypes.@readonly : Users.AccessTypes.full);
                user_.Username = Users.CleanUsername(model.Username);
                // Compares the submitted name, lowercased, with every stored username.
                if (db.security_Users.Any(m => m.Username.ToLower().Equals(model.Username.ToLower())))
                {
                    ModelState.AddModelError("Username", "نام کاربری تکراری است");
                }
                // A salt is generated only for new users. Existing users keep their salt, so their
                // password hashes stay comparable.
                user_.PAsswordSalt = Users.getRandomString();

            }
            // Role ids before the edit; empty for a new user. They are used later to find newly
            // joined roles.
            var oldrolesIds = user_.security_Roles.Select(m => m.Id).ToList();
            // A password is required only when creating; on edit an empty password leaves the
            // stored one unchanged.
            if (model.Id == 0 && string.IsNullOrEmpty(model.Password))
            {
                ModelState.AddModelError("password", "Password is empty.");
            }
            // Every model error, including those added above, is joined into one HTML list and
            // thrown as a single titled exception.
            if (!ModelState.IsValid)
            {
                var errors = ModelState.Keys.SelectMany(key => ModelState[key].Errors);
                string errorsList = "<ul>";
                foreach (var error in errors)
                {
                    errorsList += "<li>" + error.ErrorMessage + "</li>" + Environment.NewLine;
                }
                errorsList += "</ul>";
                throw new SolmerioException("خطا", errorsList);
            }

            try
            {
                // The match check runs only when either field is non-empty. Null and empty count
                // as equal because both are turned into "" before the comparison.
                if (!String.IsNullOrEmpty(model.Password) || !String.IsNullOrEmpty(model.PasswordRepeat))
                {
                    if ((model.Password ?? "") != (model.PasswordRepeat ?? ""))
                        throw new SolmerioException("خطا", "کلمه عبور و تکرار آن یکسان نیست");  //خطا: پسورد یکسان نیست
                }
            }
            catch (Exception e)
            {
                BLL.Process.Debugger.LogString("salam");
                // Any failure in the match check is logged, then thrown again to the caller.
                BLL.Process.Debugger.LogException(e);
                throw e;
            }
            user_.FirstName = model.FirstName;
            user_.LastName = model.LastName;
            user_.Mobile = model.Mobile;
            user_.Email = model.Email;
            user_.Properties = model.Properties;
            user_.ExpireTime = BLL.Process.CommonUtils.GetDateFromPersionStringDate(model.Expire);
            user_.ForceChangePass = model.ForceChangePass;
            user_.PasswordPolicy = model.PasswordPolicy;
            // The boolean active is mapped onto the State_Active or State_Inactive value.
            user_.State = model.active ? Users.State_Active : Users.State_Inactive;
            user_.sessionTime = model.sessionTime;
            user_.Organization = model.organization;

            // Any non-empty properties other than "[]" need the license's CanUseUserVariable flag.
            if (!String.IsNullOrEmpty(model.Properties) && !"[]".Equals(model.Properties) && !ClientLicenseManager.GetInstance().License.CanUseUserVariable)
                throw new SolmerioException("رد دسترسی", "برای استفاده از متغیر کاربری باید از ماژول «متغیرهای کاربری» استفاده کنید.");

            // Null properties are read as "[]". The first property whose key is listed in
            // Users.SystemUserVaribale is reported, and the edit is rejected.
            var variableContains = JsonConvert.DeserializeObject<List<UsersProperty>>(model.Properties ?? "[]")?.FirstOrDefault(m => Users.SystemUserVaribale.Contains(m.Key));
            if (variableContains != null)
                throw new SolmerioException("متغیر غیرمجاز", $"نام متغیر {variableContains.Key} را نمی‌توانید انتخاب کنید. لطفا یک نام جدید برای متغیر انتخاب کنید.");

            bool canManageUsers = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name);
            // By default the caller may change every role; this holds for callers with
            // Users_ChangeData.
            List<int> rolesCanChange = db.security_Roles.Select(m => m.Id).ToList();
            if (!canManageUsers)
            {
                // Without Users_ChangeData, the changeable roles are the roles the caller
                // administers, the ParentId of each link getChilds returns for them, and the
                // sub-admin roles of the caller's member roles.
                List<int> rolesWhereUserIsAdmin = user.security_RoleAdmins.Select(m => m.RoleId).Distinct().ToList();
                var childRoles = Roles.getChilds(db, rolesWhereUserIsAdmin).Select(m => m.ParentId).ToList();
                childRoles.AddRange(rolesWhereUserIsAdmin);
                List<int> otherRolesWhereUserIsMember = user.security_Roles.Select(m => m.Id).ToList();
                var subRoles = Roles.getSubRoleAdmin(db, otherRolesWhereUserIsMember);
                childRoles.AddRange(subRoles);
                rolesCanChange = childRoles;
            }
            //remove
            if (model.Roles != null)
            {
                // Current roles the caller may change are removed, then the submitted roles the
                // caller may change are added, and other roles stay as they are. For example,
                // current {1,5}, changeable {1,2,3} and submitted {2,5} leave {5,2}. A null
                // model.Roles leaves roles untouched.
                user_.security_Roles.Where(m => rolesCanChange.Contains(m.Id))
                    .ToList().ForEach(m => user_.security_Roles.Remove(m));

                var rls = rolesCanChange.Intersect(model.Roles).ToList();
                rls.ForEach(m =>
                {
                    var r = db.security_Roles.Find(m);
                    user_.security_Roles.Add(r);
                });
            }
            if (!string.IsNullOrEmpty(model.Password))
            {
                // Setting a password also requires Users_ChangePassword or Users_ChangeData,
                // checked again here after the general edit check.
                Permissions.HasFunctionalPermissionWithException(new int[] { (int)FunctionalPermission.Users_ChangePassword,
                (int)FunctionalPermission.Users_ChangeData}, User.Identity.Name, routeData);
                if (model.PasswordPolicy)
                {
                    // The user-level policy requires all four character classes and a minimum
                    // length of 8.
                    Users.checkPolicy(model.Password, true, true, true, true, 8);
                }
                // Stored as Base64 of SHA256 over the UTF-8 bytes of the password followed by the
                // salt. For example, password "pw" with salt "abc" hashes "pwabc".
                user_.Password = Convert.ToBase64String(System.Security.Cryptography.HashAlgorithm.Create("SHA256").ComputeHash(Encoding.UTF8.GetBytes(model.Password + user_.PAsswordSalt)));
            }

            // A null Detail is read as "{}", which gives a default UsersDetail.
            var userDetail = Newtonsoft.Json.JsonConvert.DeserializeObject<Users.UsersDetail>(user_.Detail ?? "{}");
            // Role password policies apply only to Ordinary users who are setting a password. They
            // are read from the roles as they stand after the changes above.
            if (user_.Type == (int)Users.UserTypes.Ordinary && !string.IsNullOrEmpty(model.Password))
            {
                var roleDetails = user_.security_Roles.Select(rr => Newtonsoft.Json.JsonConvert.DeserializeObject<RoleDetail>(rr.Detail)).ToList();
                Users.checkPolicyOfRoles(user_, model.Password, roleDetails);
                setUserDetailPasswordPolicy(model.PasswordPolicy, roleDetails, userDetail);
            }
            // These three detail values are always replaced from the model, even when the model
            // leaves them empty.
            userDetail.mainRole = model.mainRole;
            userDetail.urlbaseActiveRole = model.urlbaseActiveRole;
            userDetail.Language = model.Lang;
            user_.Detail = userDetail.Encode();
            user_.AccessType = model.@readonly ? (int)Users.AccessTypes.@readonly : (int)Users.AccessTypes.full;

            // Sign is calculated after the first save, over the saved field values, and the second
            // save writes it.
            db.SaveChanges();
            user_.Sign = Integrity.Instance.CalcSign(user_);
            db.SaveChanges();
            Roles.CheckUserPasswordPolicy(db, user_.security_Roles?.ToList());
            var rolesToRemove = oldrolesIds.Except(model.Roles ?? oldrolesIds).ToList();
            // Role ids the user has now but did not have before. A null model.Roles gives an empty
            // list. For example, old {1,2} and submitted {2,3} give {3}.
            var joinedRoles = (model.Roles ?? oldrolesIds).Except(oldrolesIds).ToList();
            var pList = new List<EDMs.security_PermissionsInRoles>();
            joinedRoles.ForEach(role =>
            {
                // Each parent of a newly joined role gets an Action 1 User permission row for this
                // user, unless the database already has one. The rows are only queued in pList
                // here.
                var parents = Roles.getParents(new List<int> { role }).Select(m => m.ParentId).ToList();
                foreach (int parent in parents)
                {
                    if (!db.security_PermissionsInRoles.Any(m => m.ObjectId == user_.Id &&
                             m.ObjectType == (int)BLL.Dashboard.ObjectType.User && m.Action == 1 && m.RoleId == parent))
                    {
                        pList.Add(new security_PermissionsInRoles()
                        {
                            ObjectId = user_.Id,
                            ObjectType = (int)BLL.Dashboard.ObjectType.User,
                            Action = 1,
                            RoleId = parent
                        });
                    }
                }
            });

            // A null list counts as empty, so every previously manageable role is treated as
            // unmanaged.
            if (model.ManagebleRoles == null) model.ManagebleRoles = new List<int>();
            // Set differences between the old and new manageable roles. For example, old {4,6} and
            // new {6,7} give unmanaged {4} and rolesToAdd {7}.
            var unmanagedRoles = (oldModel?.ManagebleRoles ?? new List<int>()).Except(model.ManagebleRoles);
            var rolesToAdd = model.ManagebleRoles.Except(oldModel?.ManagebleRoles ?? new List<int>());

            // Grants go to new manageable roles the caller may change, plus every role the caller
            // belongs to.
            var add = rolesCanChange.Intersect(rolesToAdd).ToList();
            add.AddRange(user.security_Roles.Select(m => m.Id)
                .ToList());

            add.ForEach(k =>
            {
                // Rows already in the database are skipped. The check does not look at pList.
                if (!db.security_PermissionsInRoles.Any(m => m.ObjectId == user_.Id &&
                            m.ObjectType == (int)BLL.Dashboard.ObjectType.User && m.Action == 1 && m.RoleId == k))
                {
                    pList.Add(new security_PermissionsInRoles()
                    {
                        ObjectId = user_.Id,
                        ObjectType = (int)BLL.Dashboard.ObjectType.User,
                        Action = 1,
                        RoleId = k
                    });
                }
            });
            // An unmanaged role is revoked only when it is not being granted again in pList and
            // the caller may change it. Its permission row is removed, and this user is removed
            // from each related role that getChilds returns.
            unmanagedRoles.Where(m => !pList.Any(k => k.RoleId == m) && rolesCanChange.Any(x => x == m)).ToList().ForEach(d =>
            {
                var pm = db.security_PermissionsInRoles.FirstOrDefault(m => m.ObjectId == user_.Id &&
                            m.ObjectType == (int)BLL.Dashboard.ObjectType.User && m.Action == 1 && m.RoleId == d);
                if (pm != null) db.security_PermissionsInRoles.Remove(pm);

                var childs = Roles.getChilds(db, new List<int> { d });
                childs.ForEach(child =>
                {
                    security_Roles childRole = db.security_Roles.FirstOrDefault(r => r.Id == child.ParentId);
                    childRole.security_Users.Where(u => u.Id == user_.Id).ToList().ForEach(x =>
                    {
                        childRole.security_Users.Remove(x);
                    });
                });
            });

            // All queued permission rows are inserted by this single save.
            db.security_PermissionsInRoles.AddRange(pList.Distinct().ToList());
            db.SaveChanges();
            // With SecurityCert on, the edited user's sessions are ended after the change, unless
            // callers are editing themselves.
            if (ClientLicenseManager.GetInstance().License.SecurityCert && user_.Id != user.Id)
            {
                OnlineUsersHelper.kickUsers(new List<int> { user_.Id }, "خروج به علت تغییر اطلاعات حساب کاربری", routeData);
            }

            BLL.Process.NotificationMnagaer.NotificationEventManager.Instance.notifyUserEvent(BLL.Process.NotificationMnagaer.NotificationEventManager.NotificationUserDataEvents.ChangeUserData, new BLL.Process.NotificationMnagaer.NotificationEventManager.GetUserMessage(user_), routeData);
            // A failure in ResetAllAssignes is ignored, so the saved edit still completes and is
            // logged.
            try { WorkflowHelper.ResetAllAssignes(db); } catch (Exception) { }
            // The password fields are cleared before the model is serialized into the log entry.
            model.Password = null;
            model.PasswordRepeat = null;
            await LogManager.Instance.Log(this, "Users", model.Id == 0 ? "New" : "Edit", "Ok", model.Username,
                Newtonsoft.Json.JsonConvert
                .SerializeObject(new { username = model.Username, model = model, oldModel = oldModel }));
        }

        /// <summary>
        /// Computes the caller's effective password policy from the user flag and the caller's role
        /// details, without saving. passwordPolicy is true when the user flag or any role's
        /// passwordPolicy is set.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getPolicy()
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            var details = new Users.UsersDetail();
            var roleDetails = user.security_Roles.Select(rr => Newtonsoft.Json.JsonConvert.DeserializeObject<RoleDetail>(rr.Detail)).ToList();
            setUserDetailPasswordPolicy(user.PasswordPolicy, roleDetails, details);
            var passwordPolicy = roleDetails.Any(m => m.passwordPolicy) || user.PasswordPolicy;
            return Ok(new
            {
                passwordPolicy,
                char_ = details.passwordPolicyChar,
                digit = details.passwordPolicyDigit,
                length = details.passwordPolicyLength,
                lower = details.passwordPolicyLower,
                upper = details.passwordPolicyUpper,
                needChange = user.ForceChangePass
            });
        }
        /// <summary>
        /// Requires Users_ChangeData. If any requested id belongs to the user named admin, compared
        /// after lowercasing, the whole batch is rejected. Otherwise chart links to these users are
        /// cleared, the users are removed, and the ids actually found are returned; unknown ids are
        /// skipped.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<IHttpActionResult> Delete(List<int> UserId)
        {
            var routeData = LogManager.GetRouteInfo(this);
            Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, this.User.Identity.Name, routeData);

            DashboardAppDataEntities db = new DashboardAppDataEntities();
            if (db.security_Users.Any(m => m.Username.ToLower().Equals("admin") && UserId.Contains(m.Id)))
            {
                throw new SolmerioException("خطا", "کاربر Admin را نمی‌توان حذف کرد");
            }
            var users = db.security_Users.Where(r => UserId.Contains(r.Id) && !r.Username.Equals("admin"));
            var ids = users.Select(m => m.Id).ToList();
            List<string> userNames = users.Select(m => m.Username).ToList();
            // A chart whose UserId or OwnerUser is in the list has both fields set to null, so
            // charts are kept after the owner is deleted. Null ids become -1 so they never match.
            db.tbl_Charts.Where(m => UserId.Contains(m.UserId ?? -1) || UserId.Contains(m.OwnerUser ?? -1)).ToList().ForEach(m =>
            {
                m.UserId = null;
                m.OwnerUser = null;
            });
            db.security_Users.RemoveRange(users.ToList());

            db.SaveChanges();
            // The log records the usernames read before the delete.
            await LogManager.Instance.Log(this, "Users", "Delete", "Ok", String.Join(", ",userNames), Newtonsoft.Json.JsonConvert.SerializeObject(userNames));
            return Ok(ids);
        }

        /// <summary>
        /// Receives rows from the raw login-history query in Get; the property names match its
        /// column aliases username and lastDate.
        /// </summary>
        public class LoginInfo
        {
            public string username { get; set; }
            public DateTime lastDate { get; set; }
        }

        /// <summary>
        /// Exchanged by GetCurrent, Update, UpdateSettings and changePass. The properties with
        /// internal setters are filled only by server code for the response.
        /// </summary>
        public class UserInfo
        {
            public string name { get; set; }
            public string family { get; set; }
            public int theme { get; set; }
            public bool? englishDigit { get; set; }
            /// <summary>
            /// A phone number must pass the Phone check and be at least 10 characters long. Update
            /// rejects the request through ModelState when either check fails.
            /// </summary>
            [Phone(ErrorMessage = "شماره تلفن وارد شده صحیح نیست")]
            [MinLength(10, ErrorMessage = "شماره تلفن حداقل باید ۱۰ رقم باشد")]
            public string phone { get; set; }
            [EmailAddress(ErrorMessage = "پست الکترونیک وارد شده صحیح نیست")]
            public string email { get; set; }
            public string passwordOld { get; set; }
            public string passwordNew { get; set; }
            public string passwordRepeat { get; set; }
            public int? slideTimeout { get; set; }
            public int? language { get; set; }
            public bool isAuthenticated { get; internal set; }
            public bool isMobileVerified { get; internal set; }
            public bool isNameVerified { get; internal set; }
            public double remainTime { get; internal set; }
            public bool verification { get; internal set; }
            public bool themeModule { get; internal set; }
            public int state { get; internal set; }
            public bool forceChangePass { get; set; }

        }
        /// <summary>
        /// Reports success or failure to the client, with a message to show.
        /// </summary>
        public class Result
        {
            public bool result { get; set; }
            public string message { get; set; }
        }
        /// <summary>
        /// Builds the caller's profile from the user row, the decoded detail, the userVerification
        /// setting and the license Theme flag. A missing Authentication part is replaced with an
        /// empty model, so the verification calls below always have an object.
        /// </summary>
        public UserInfo GetCurrent()
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            var detail = Users.UsersDetail.Decode(user.Detail);
            detail.Authentication = detail.Authentication ?? new Authentication.AuthenticationModel();
            var userVerification = CommonUtils.AppSettings.userVerification();
            var themeModule = ClientLicenseManager.GetInstance().License.Theme;
            return new UserInfo()
            {
                themeModule = themeModule,
                name = user.FirstName,
                family = user.LastName,
                phone = user.Mobile,
                email = user.Email,
                theme = detail.theme,
                englishDigit = detail.englishDigit,
                language = detail.Language,
                slideTimeout = detail.PageSwiching,
                verification = userVerification,
                isAuthenticated = detail.Authentication.IsAuthenticate,
                isMobileVerified = detail.Authentication.IsPhoneOwner(),
                isNameVerified = detail.Authentication.IsNameAuthenticated(),
                remainTime = detail.Authentication.remineDaysOfMobileCorrection() ,
                state = user.State,
                forceChangePass = user.ForceChangePass
            };
        }
        /// <summary>
        /// Updates the caller's name, mobile and email. Validation errors are returned as a failed
        /// Result rather than thrown.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<Result> Update(UserInfo user)
        {
            if (!ModelState.IsValid)
            {
                var errors = ModelState.Keys.SelectMany(key => ModelState[key].Errors);
                string errorsList = "<ul>";
                foreach (var error in errors)
                {
                    errorsList += "<li>" + error.ErrorMessage + "</li>" + Environment.NewLine;
                }
                errorsList += "</ul>";
                return new Result() { message = errorsList, result = false };
            }
            var db = new DashboardAppDataEntities();
            // First throws when no user matches the caller's name.
            var login = db.security_Users.First(m => m.Username.Equals(User.Identity.Name));

            // Runs only when the license has SecurityCert. An invalid signature blocks the update
            // only when integrityFailActions contains BlockUser; otherwise the update goes ahead.
            if (ClientLicenseManager.GetInstance().License.SecurityCert && user != null && !Integrity.Instance.CheckSign(login, LogManager.GetRouteInfo(this)))
            {
                var failActions = BLL.Process.GeneralSetting.GetInstance().integrityFailActions;
                if (failActions?.Contains(BLL.Process.GeneralSetting.IntegrityFailActions.BlockUser) ?? false)
                {
                    throw new UserErrorException("کاربر به طور غیر مجاز تغییر کرده است");
                }
            }

            var userDetail = Users.UsersDetail.Decode(login.Detail);
            // With verification off, name and mobile are always replaced. With it on, a verified
            // phone or name is kept. For example, a verified phone with an unverified name keeps
            // the mobile and updates the name.
            if (!CommonUtils.AppSettings.userVerification())
            {
                login.FirstName = user.name;
                login.LastName = user.family;
                login.Mobile = user.phone;
            }
            else
            {
                if (!(userDetail.Authentication?.IsPhoneOwner() ?? false))
                    login.Mobile = user.phone;
                if (!(userDetail.Authentication?.IsNameAuthenticated() ?? false))
                {
                    login.FirstName = user.name;
                    login.LastName = user.family;
                }
            }
            // Email is always replaced; the signature is recomputed afterwards, so it covers the
            // new values.
            login.Email = user.email;
            login.Sign = Integrity.Instance.CalcSign(login);
            db.SaveChanges();
            await LogManager.Instance.Log(this, "Users", "UpdateInfo", "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(new { username = User.Identity.Name, user = user }));
            return new Result()
            {
                message = "تغییرات با موفقیت ثبت شد",
                result = true
            };
        }
        /// <summary>
        /// Saves the caller's display settings. A null language or slideTimeout keeps the stored
        /// value. theme and englishDigit are always replaced, so an omitted theme becomes 0 and an
        /// omitted englishDigit becomes null.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<Result> UpdateSettings(UserInfo user)
        {
            var db = new DashboardAppDataEntities();
            var login = db.security_Users.First(m => m.Username.Equals(User.Identity.Name));
            var userDetail = Users.UsersDetail.Decode(login.Detail);

            userDetail.Language = user.language ?? userDetail.Language;
            userDetail.PageSwiching = user.slideTimeout ?? userDetail.PageSwiching;
            userDetail.theme = user.theme;
            userDetail.englishDigit = user.englishDigit;
            login.Detail = userDetail.Encode();
            login.Sign = Integrity.Instance.CalcSign(login);
            db.SaveChanges();

            await LogManager.Instance.Log(this, "Users", "UpdateSettings", "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(new { username = User.Identity.Name, user = user }));
            return new Result()
            {
                message = "تغییرات با موفقیت ثبت شد",
                result = true
            };
        }

        /// <summary>
        /// Verifies the old password first and logs the attempt whether it succeeds or fails. A
        /// failed verification throws, while problems with the new password return a failed Result.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public async Task<Result> changePass(UserInfo pass)
        {
            var isValid = Users.Verify(User.Identity.Name, pass.passwordOld, "", LogManager.GetRouteInfo(this));
            await BLL.Log.LogManager.Instance.Log(this, "Users", "VerifyPassword", isValid.IsValid ? "Ok" : "Failed", null, JsonConvert.SerializeObject(new { username = User.Identity.Name, isValid = isValid }));
            if (!isValid.IsValid)
            {
                throw new UserErrorException(isValid.Error);
            }
            // An empty new password, or one that differs from passwordRepeat, returns a failed
            // Result before the user row is loaded.
            if (String.IsNullOrEmpty(pass.passwordNew))
            {
                return new Result() { result = false, message = "کلمه عبور جدید را وارد کنید" };
            }
            else if (!pass.passwordNew.Equals(pass.passwordRepeat))
            {
                return new Result() { result = false, message = "کلمه عبور جدید و تکرار آن مشابه نیست" };
            }
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            // Matches the username case-insensitively; First throws when there is no match.
            var user = db.security_Users.First(m => m.Username.Equals(User.Identity.Name, StringComparison.InvariantCultureIgnoreCase));
            // Unlike Update, a blocked integrity failure here returns a failed Result instead of
            // throwing.
            if (ClientLicenseManager.GetInstance().License.SecurityCert && user != null && !Integrity.Instance.CheckSign(user, LogManager.GetRouteInfo(this)))
            {
                var failActions = BLL.Process.GeneralSetting.GetInstance().integrityFailActions;
                if (failActions?.Contains(BLL.Process.GeneralSetting.IntegrityFailActions.BlockUser) ?? false)
                {
                    return new Result() { result = false, message = "کاربر به طور غیر مجاز تغییر کرده است" };
                }
            }
            // The user's own policy is checked first, then every role policy, and either check can
            // throw before anything changes.
            if (user.PasswordPolicy)
            {
                Users.checkPolicy(pass.passwordNew, true, true, true, true, 8);
            }

            List<BLL.Security.RoleDetail> roleDetails = user.security_Roles.Select(m => Newtonsoft.Json.JsonConvert.DeserializeObject<BLL.Security.RoleDetail>(m.Detail)).ToList();
            Users.checkPolicyOfRoles(user, pass.passwordNew, roleDetails);
            var detail = Newtonsoft.Json.JsonConvert.DeserializeObject<Users.UsersDetail>(user.Detail ?? "{}");

            // The merged policy flags are written into the detail, so getPolicy and later checks
            // see the current rules.
            setUserDetailPasswordPolicy(user.PasswordPolicy, roleDetails, detail);
            user.Detail = detail.Encode();
            // The change clears any forced-change flag. The new hash uses the existing salt, and
            // the signature is recomputed after all field changes.
            user.ForceChangePass = false;
            user.Password = Convert.ToBase64String(System.Security.Cryptography.HashAlgorithm.Create("SHA256").ComputeHash(Encoding.UTF8.GetBytes(pass.passwordNew + user.PAsswordSalt)));
            user.Sign = Integrity.Instance.CalcSign(user);
            db.SaveChanges();
            await LogManager.Instance.Log(this, "Users", "ChangePassword", "Ok", null, Newtonsoft.Json.JsonConvert.SerializeObject(new { username = User.Identity.Name, isValid = isValid }));

            return new Result()
            {
                message = "کلمه عبور با موفقیت تغییر کرد",
                result = true
            };
        }

        /// <summary>
        /// Each character-class flag is true when the user flag is set or any role with
        /// passwordPolicy on requires that class. The length is the largest length among roles with
        /// the policy on, 0 when there are none, raised to 8 when the user flag is set. For
        /// example, role lengths 6 (on) and 10 (off) with the user flag give 8.
        /// </summary>
        private void setUserDetailPasswordPolicy(bool userPasswordPolicyChecked, List<RoleDetail> roleDetails, Users.UsersDetail detail)
        {
            detail.passwordPolicyChar = userPasswordPolicyChecked || roleDetails.Any(rr => rr.passwordPolicyChar && (rr.passwordPolicy));
            detail.passwordPolicyUpper = userPasswordPolicyChecked || roleDetails.Any(rr => rr.passwordPolicyUpper && (rr.passwordPolicy));
            detail.passwordPolicyLower = userPasswordPolicyChecked || roleDetails.Any(rr => rr.passwordPolicyLower && (rr.passwordPolicy));
            detail.passwordPolicyDigit = userPasswordPolicyChecked || roleDetails.Any(rr => rr.passwordPolicyDigit && (rr.passwordPolicy));
            var length = roleDetails.Select(rr => rr.passwordPolicy ? rr.passwordPolicyLength : 0).DefaultIfEmpty().Max();
            if (userPasswordPolicyChecked && length < 8)
            {
                length = 8;
            }
            detail.passwordPolicyLength = length;
        }

        /// <summary>
        /// Stores the caller's fullscreen preference in the user detail. Under SecurityCert with
        /// BlockUser, an invalid signature stops the change first. The row is loaded again in a new
        /// context so it can be saved and signed.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public void toogleFullscreen(bool isFullscreen)
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            if (ClientLicenseManager.GetInstance().License.SecurityCert && user != null && !Integrity.Instance.CheckSign(user, LogManager.GetRouteInfo(this)))
            {
                var failActions = BLL.Process.GeneralSetting.GetInstance().integrityFailActions;
                if (failActions?.Contains(BLL.Process.GeneralSetting.IntegrityFailActions.BlockUser) ?? false)
                {
                    throw new UserErrorException("کاربر به طور غیر مجاز تغییر کرده است");
                }
            }
            var detail = BLL.Security.Users.UsersDetail.Decode(user.Detail);
            detail.IsFullScreen = isFullscreen;
            var encodedDetail = BLL.Security.Users.UsersDetail.Encode(detail);
            DashboardAppDataEntities db = new DashboardAppDataEntities();
            var u = db.security_Users.Find(user.Id);
            u.Detail = encodedDetail;
            u.Sign = Integrity.Instance.CalcSign(u);
            db.SaveChanges();
        }

        /// <summary>
        /// One row of a bulk import. complex becomes PasswordPolicy, needChange becomes
        /// ForceChangePass, and readonly selects the AccessType.
        /// </summary>
        public class BulkInsertUser
        {
            public string name { get; set; }
            public string family { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public bool complex { get; set; }
            public bool needChange { get; set; }
            public bool @readonly { get; set; }

        }
        /// <summary>
        /// Users to create and the roles every one of them joins.
        /// </summary>
        public class BulkInsertModel
        {
            public List<BulkInsertUser> users { get; set; }
            public List<RoleJsonModel> roles { get; set; }
        }

        /// <summary>
        /// Creates the listed users with the same roles, skipping usernames that already exist, and
        /// returns both lists. Everything is saved by one SaveChanges at the end, so an exception
        /// in the loop leaves no new user stored.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryToken]
        public IHttpActionResult BulkInsert(BulkInsertModel model)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var routeData = LogManager.GetRouteInfo(this);
                Permissions.HasFunctionalPermissionWithException((int)FunctionalPermission.Users_ChangeData, this.User.Identity.Name, routeData);
                // A null body returns null without touching the database.
                if (model == null)
                    return null;
                var duplicates = new List<BulkInsertUser>();
                var added = new List<BulkInsertUser>();

                // First throws when a role id does not exist; this happens before any user is
                // created.
                var roles = model.roles.Select(r => db.security_Roles.First(n => n.Id == r.id)).ToList();
                // License capacity is checked for the full count of submitted rows as full-access
                // users.
                Users.checkLicese(model.users.Count, Users.AccessTypes.full);
                foreach (var usr in model.users)
                {
                    // The lowercased username is compared with stored users; a match is reported
                    // as a duplicate and skipped.
                    if (db.security_Users.Any(u => u.Username.ToLower().Equals(usr.username.ToLower())))
                    {
                        duplicates.Add(usr);
                        continue;
                    }
                    added.Add(usr);
                    var user = new security_Users();
                    user.Username = usr.username;
                    // Each user gets its own 10-character salt, which is then hashed with the
                    // password in the same way as in Edit.
                    user.PAsswordSalt = CommonUtils.RandomString(10, true, true);
                    user.Password = Convert.ToBase64String(System.Security.Cryptography.HashAlgorithm.Create("SHA256").ComputeHash(Encoding.UTF8.GetBytes(usr.password + user.PAsswordSalt)));
                    user.FirstName = usr.name;
                    user.LastName = usr.family;
                    user.Type = (int)Users.UserTypes.Ordinary;
                    user.ForceChangePass = usr.needChange;
                    user.PasswordPolicy = usr.complex;
                    user.AccessType = usr.@readonly ? (int)Users.AccessTypes.@readonly : (int)Users.AccessTypes.full;
                    if (user.PasswordPolicy)
                    {
                        // A password that fails the policy throws and aborts the whole batch,
                        // because nothing has been saved yet.
                        Users.checkPolicy(usr.password, true, true, true, true, 8);
                    }
                    // The detail starts as a default UsersDetail and is rewritten below with the
                    // merged role and user policy.
                    user.Detail = new Users.UsersDetail().Encode();
                    db.security_Users.Add(user);

                    foreach (var r in roles)
                    {
                        user.security_Roles.Add(r);
                    }
                    List<RoleDetail> roleDetails = user.security_Roles.Select(rr => Newtonsoft.Json.JsonConvert.DeserializeObject<RoleDetail>(rr.Detail)).ToList();
                    Users.checkPolicyOfRoles(user, usr.password, roleDetails);
                    var detail = Newtonsoft.Json.JsonConvert.DeserializeObject<Users.UsersDetail>(user.Detail);
                    setUserDetailPasswordPolicy(user.PasswordPolicy, roleDetails, detail);
                    user.Detail = detail.Encode();
                    user.Sign = Integrity.Instance.CalcSign(user);
                }
                db.SaveChanges();

                return Ok(new { duplicates = duplicates, added = added });
            }
        }

        /// <summary>
        /// Merges variables into the caller's own Properties. Incoming keys replace stored entries
        /// with the same key, compared case-sensitively, and other stored entries are kept. For
        /// example, stored {a:1,b:2} with input {b:3,c:4} gives {a:1,b:3,c:4}. The input list is
        /// returned.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public List<UsersProperty> SetUserVariable(List<BLL.Security.UsersProperty> values)
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            using (DashboardAppDataEntities db = new DashboardAppDataEntities())
            {
                var u = db.security_Users.FirstOrDefault(m => m.Id == user.Id);
                var before = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BLL.Security.UsersProperty>>(u.Properties ?? "[]");
                var all = before.Where(m => !values.Any(v => m.Key.Equals(v.Key))).ToList();
                all.AddRange(values);
                u.Properties = Newtonsoft.Json.JsonConvert.SerializeObject(all);
                u.Sign = Integrity.Instance.CalcSign(u);
                db.SaveChanges();
            }
            return values;
        }

        /// <summary>
        /// Returns the caller's latest 10 login rows. While the oldest row fetched is newer than 30
        /// minutes, it fetches further pages of 10 until a page is empty or at least 200 rows are
        /// held. For example, 25 logins in the last 30 minutes give 30 rows.
        /// </summary>
        [HttpGet]
        public List<tbl_LoginHistory> getLoginHistory()
        {
            using (var db = new DashboardAppDataEntities())
            {
                var all = db.tbl_LoginHistory.Where(m => m.username.ToLower().Equals(User.Identity.Name.ToLower()))
                    .OrderByDescending(m => m.Date).Take(10).ToList();
                var taken = 10;
                // With no rows, LastOrDefault is null, the lifted comparison is false, and the
                // loop never runs.
                while (all.LastOrDefault()?.Date > DateTime.Now.AddMinutes(-30) && all.Count < 200)
                {
                    var nextPage = db.tbl_LoginHistory.Where(m => m.username.ToLower().Equals(User.Identity.Name.ToLower()))
                    .OrderByDescending(m => m.Date).Skip(taken).Take(10).ToList();
                    if (nextPage.Count == 0) break;
                    taken += nextPage.Count;
                    all.AddRange(nextPage);
                }

                return all;
            }
        }

        /// <summary>
        /// Lists only the caller's own online sessions, with the selected columns.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getActiveSessions()
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            using (var db = new DashboardAppDataEntities())
            {
                var all = db.tbl_OnlineUsers.Where(m => m.UserId == user.Id).Select(m => new
                {
                    m.Id, m.LastActivity, m.LastLogin, m.Agent, m.Type
                }).ToList();
                return Ok(all);
            }
        }

        /// <summary>
        /// Ends one of the caller's own sessions. An unknown id returns without error, and a
        /// session owned by someone else throws.
        /// </summary>
        [HttpPost]
        [WebApiConfig.ValidateAntiForgeryTokenAttribute]
        public void kick(int id)
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            using (var db = new DashboardAppDataEntities())
            {
                var session = db.tbl_OnlineUsers.FirstOrDefault(m => m.Id == id);
                if (session == null) return;
                else
                if (session.UserId != user.Id) throw new UserErrorException("Access Denied");
                db.tbl_OnlineUsers.Remove(session);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Collects property keys and values across all users for autocomplete. Access needs
        /// role-admin status, Users_ChangeData or Users_ViewList.
        /// </summary>
        [HttpGet]
        public IHttpActionResult getPropertyAutoCompleteEntries()
        {
            var user = Users.getUserByUsername(User.Identity.Name);
            var isRoleAdmin = user.security_RoleAdmins.Any();
            var canManageUsers = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ChangeData, User.Identity.Name);
            var canViewUserList = Permissions.HasFunctionalPermission((int)FunctionalPermission.Users_ViewList, User.Identity.Name);
            if (!isRoleAdmin && !canManageUsers && !canViewUserList) throw new UserErrorException("Access Denied");

            var users = new DashboardAppDataEntities().security_Users.ToList();

            var dics = new Dictionary<string,List<string>>();
            var keys = new List<string>();
            foreach (var u in users)
            {
                foreach (var p in Users.GetUserProperties(u, false))
                {
                    // Properties with an empty key are skipped, so they add neither a key nor
                    // values.
                    if (string.IsNullOrEmpty(p.Key)) continue;
                    keys.Add(p.Key);
                    if (!dics.ContainsKey(p.Key))dics[p.Key] = new List<string>();
                    dics[p.Key].AddRange(p.Value);
                }
            }
            // Keys are de-duplicated, and each key's value list is de-duplicated separately.
            return Ok(new
            {
                all = keys.Distinct().ToList(),
                dics = dics.Select(m => new { property = m.Key, values = m.Value.Distinct().ToList() })
            });
        }


    }
}
