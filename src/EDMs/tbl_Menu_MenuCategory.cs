/*
 * Puts a menu into a menu category, with an Order value.
 */
namespace EDMs
{
    public partial class tbl_Menu_MenuCategory
    {
        public int MenuId { get; set; }
        public int MenuCategoryId { get; set; }
        public int Order { get; set; }

        public virtual tbl_MenuCategories tbl_MenuCategories { get; set; }
    }
}
