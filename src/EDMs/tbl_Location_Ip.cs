/*
 * A location entry holding just an Id and a Country.
 */
namespace EDMs
{
    public partial class tbl_Location_Ip
    {
        public int Id { get; set; }
        public string Country { get; set; }
    }
}
