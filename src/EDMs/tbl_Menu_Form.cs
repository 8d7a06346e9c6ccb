/*
 * Links a form to a menu by MenuId and FormId.
 */
namespace EDMs
{
    public partial class tbl_Menu_Form
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int FormId { get; set; }

        public virtual tbl_Forms tbl_Forms { get; set; }
    }
}
