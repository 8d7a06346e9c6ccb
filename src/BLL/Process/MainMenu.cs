using System;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// Main menus (tbl_MainMenus, Type 2 for the apps users build): a tree by Parent, each with
    /// its categories of menus.
    /// </summary>
    public static class MainMenu
    {
        /// <summary>
        /// A main menu's settings, kept as JSON in tbl_MainMenus.Detail: its picture (a tbl_Files
        /// row; pic carries a new picture as base64 until it is saved) and its theme.
        /// </summary>
        public class Detail : MainMenuModel
        {
            public string pic { get; set; }
            public int picId { get; set; }

            public string Encode()
            {
                return JsonConvert.SerializeObject(this);
            }

            public static Detail Decode(string detail)
            {
                return JsonConvert.DeserializeObject<Detail>(detail ?? "") ?? new Detail();
            }
        }

        /// <summary>
        /// Renames a main menu; returns it.
        /// </summary>
        public static tbl_MainMenus Edit(string name, int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var main = db.tbl_MainMenus.Find(id);
                if (main == null)
                    throw new SolmerioException("منو وجود ندارد", "منوی اصلی مورد نظر در سیستم وجود ندارد");
                main.Name = name;
                main.UpdateDate = DateTime.Now;
                db.SaveChanges();
                return main;
            }
        }
    }

    /// <summary>
    /// What the main page reads of a main menu: the theme (tbl_Themes id, 0 for none) its pages
    /// show.
    /// </summary>
    public class MainMenuModel
    {
        public int theme { get; set; }
    }
}
