namespace BLL.Security
{
    public static partial class Permissions
    {
        /// <summary>
        /// Kinds of item under the names the form submissions use.
        /// </summary>
        public enum MENU_ALIAS
        {
            FORM = Dashboard.ObjectType.Form
        }
    }
}
