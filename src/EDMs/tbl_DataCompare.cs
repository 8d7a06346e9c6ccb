/*
 * A dated record holding a detail string under an Id.
 */
namespace EDMs
{
    using System;

    public partial class tbl_DataCompare
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string detail { get; set; }
    }
}
