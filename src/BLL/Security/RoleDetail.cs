using System.Collections.Generic;
using Newtonsoft.Json;

namespace BLL.Security
{
    /// <summary>
    /// A role's settings, kept as JSON in security_Roles.Detail: the password rules its members'
    /// passwords must follow, the page they open first and their theme.
    /// </summary>
    public class RoleDetail
    {
        public bool passwordPolicy { get; set; }
        public bool passwordPolicyChar { get; set; }
        public bool passwordPolicyUpper { get; set; }
        public bool passwordPolicyLower { get; set; }
        public bool passwordPolicyDigit { get; set; }
        public int passwordPolicyLength { get; set; }
        public string FirstMenuId { get; set; }
        /// <summary>
        /// The theme (tbl_Themes id, 0 for none) of the role's members.
        /// </summary>
        public int activeTheme { get; set; }
        /// <summary>
        /// User variables that filter the charts of some dashboards for the role's users.
        /// </summary>
        public List<DashboardVariable> dashboardVariables { get; set; }

        public class DashboardVariable
        {
            public List<int> dashboards { get; set; }
            public List<UserVariable> userVariables { get; set; }
        }

        /// <summary>
        /// A user variable (name) and the formula of the charts' column it filters.
        /// </summary>
        public class UserVariable
        {
            public string name { get; set; }
            public string formula { get; set; }
        }

        public static RoleDetail Decode(string detail)
        {
            return JsonConvert.DeserializeObject<RoleDetail>(detail ?? "") ?? new RoleDetail();
        }
    }
}
