/*
 * Holds a version string under an integer Id.
 */
namespace EDMs
{
    public partial class tbl_Version
    {
        public int Id { get; set; }
        public string version { get; set; }
    }
}
