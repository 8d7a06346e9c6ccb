using BLL.Security;

namespace BLL.Vaset
{
    /// <summary>
    /// The functions of the KPI pages.
    /// </summary>
    public static class CustomUserManager
    {
        /// <summary>
        /// Seeing, adding and changing indicators and their values.
        /// </summary>
        public const int KPIs = (int)FunctionalPermission.KPIs;
    }
}
