using System.Collections.Generic;
using System.Linq;
using EDMs;

namespace BLL.Security
{
    public static partial class Users
    {
        /// <summary>
        /// The page the user opens first and its main menu: the first page (RoleDetail.FirstMenuId)
        /// of the user's main role, else of their first role that names one; 0 where there is none.
        /// </summary>
        public static int[] getDefaultPage(security_Users user)
        {
            var detail = UsersDetail.Decode(user?.Detail);
            var roles = user?.security_Roles.OrderBy(r => r.Id == detail.mainRole ? 0 : 1).ThenBy(r => r.Id).ToList() ?? new List<security_Roles>();
            var menuId = roles.Select(r => int.TryParse(RoleDetail.Decode(r.Detail).FirstMenuId, out var id) ? id : 0).FirstOrDefault(m => m > 0);
            if (menuId == 0)
                return new[] { 0, 0 };
            using (var db = new DashboardAppDataEntities())
            {
                var mainMenuId = (from l in db.tbl_Menu_MenuCategory
                                  join c in db.tbl_MenuCategories on l.MenuCategoryId equals c.Id
                                  where l.MenuId == menuId
                                  select c.MainMenuId).FirstOrDefault() ?? 0;
                return new[] { menuId, mainMenuId };
            }
        }

        /// <summary>
        /// Forgets the values the user gave the global variables, so that pages open with their
        /// defaults.
        /// </summary>
        public static void ResetGlobalVariables(string username)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var user = getUserByUsername(username, db);
                if (user == null)
                    return;
                var detail = UsersDetail.Decode(user.Detail);
                if (detail.GlobalVariables == null || detail.GlobalVariables.Count == 0)
                    return;
                detail.GlobalVariables = new List<UsersProperty>();
                user.Detail = detail.Encode();
                db.SaveChanges();
            }
        }

        public partial class UsersDetail
        {
            /// <summary>
            /// The languages of UsersDetail.Language.
            /// </summary>
            public static class Languages
            {
                public const int Persian = 0;
                public const int English = 1;
            }

            /// <summary>
            /// The user's language (Persian when none is set).
            /// </summary>
            public int GetLanguage()
            {
                return Language ?? Languages.Persian;
            }
        }
    }
}
