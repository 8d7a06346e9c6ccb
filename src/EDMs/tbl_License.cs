/*
 * Holds the license Data text under an integer Id.
 */
namespace EDMs
{
    public partial class tbl_License
    {
        public int Id { get; set; }
        public string Data { get; set; }
    }
}
