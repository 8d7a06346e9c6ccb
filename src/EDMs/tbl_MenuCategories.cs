/*
 * A menu category with a Type and an Order. Through MainMenuId it can sit under a tbl_MainMenus
 * row.
 */
namespace EDMs
{
    public partial class tbl_MenuCategories
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Order { get; set; }
        public int? MainMenuId { get; set; }

        public virtual tbl_MainMenus tbl_MainMenus { get; set; }
    }
}
