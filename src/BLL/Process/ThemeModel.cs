using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// A theme (tbl_Themes, kept as JSON in Detail) or a login-page logo (tbl_LoginPageLogo) as the
    /// editors send and receive it.
    /// </summary>
    public class ThemeModel
    {
        public int id { get; set; }
        public string name { get; set; }

        /// <summary>
        /// A new logo as a data URL (data:mime;base64,...); empty keeps the stored one.
        /// </summary>
        public string logo { get; set; }

        /// <summary>
        /// The tbl_Files id of the stored logo.
        /// </summary>
        public int logoId { get; set; }

        /// <summary>
        /// The text shown on the login page under the logo.
        /// </summary>
        public string loginText { get; set; }

        /// <summary>
        /// The user's rights on the theme.
        /// </summary>
        public Permissions.ObjectPemission permissions { get; set; }
    }
}
