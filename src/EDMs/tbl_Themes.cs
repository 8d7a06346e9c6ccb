/*
 * A named theme with its Detail text under an Id.
 */
namespace EDMs
{
    public partial class tbl_Themes
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
    }
}
