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

        public static RoleDetail Decode(string detail)
        {
            return JsonConvert.DeserializeObject<RoleDetail>(detail ?? "") ?? new RoleDetail();
        }
    }
}
