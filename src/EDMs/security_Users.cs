/*
 * A user account row. It holds the Username with Password and PAsswordSalt side by side, contact
 * details, the numeric Type, State and AccessType codes, and per-user options such as
 * ForceChangePass, PasswordPolicy, an optional ExpireTime and sessionTime. The constructor fills
 * both collections with empty sets, so roles and role-admin links can be attached before saving.
 */
namespace EDMs
{
    using System;
    using System.Collections.Generic;

    public partial class security_Users
    {
        public security_Users()
        {
            this.security_Roles = new HashSet<security_Roles>();
            this.security_RoleAdmins = new HashSet<security_RoleAdmins>();
        }

        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string PAsswordSalt { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Mobile { get; set; }
        public string Organization { get; set; }
        public int Type { get; set; }
        public int State { get; set; }
        public int AccessType { get; set; }
        public bool ForceChangePass { get; set; }
        public bool PasswordPolicy { get; set; }
        public DateTime? ExpireTime { get; set; }
        public int? sessionTime { get; set; }
        public string Properties { get; set; }
        /// <summary>
        /// Drill decodes this text through UsersDetail.Decode to get the user's language. A
        /// language of 0 makes Drill use the Persian calendar.
        /// </summary>
        public string Detail { get; set; }
        public string Sign { get; set; }

        public virtual ICollection<security_Roles> security_Roles { get; set; }
        public virtual ICollection<security_RoleAdmins> security_RoleAdmins { get; set; }
    }
}
