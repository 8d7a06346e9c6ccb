using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Function ids under the names the map API uses (the same as the older map page's).
    /// </summary>
    public static class ELVIVEXEnums
    {
        public enum functionalPermission
        {
            مشاهده_نقشه = FunctionalPermission.ChartEdit,
            ویرایش_نقشه = FunctionalPermission.ChartDesign,
            حذف_نقشه = FunctionalPermission.Users_ChangeData
        }
    }
}
