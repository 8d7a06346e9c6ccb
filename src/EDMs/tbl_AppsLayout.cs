/*
 * Stores a layout string under a parent id.
 */
namespace EDMs
{
    public partial class tbl_AppsLayout
    {
        public int Id { get; set; }
        public int parent { get; set; }
        public string layout { get; set; }
    }
}
