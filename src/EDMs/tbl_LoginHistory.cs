/*
 * One sign-in record: the username, its Date and an optional result code.
 */
namespace EDMs
{
    using System;

    public partial class tbl_LoginHistory
    {
        public int Id { get; set; }
        public string username { get; set; }
        public DateTime Date { get; set; }
        public int? result { get; set; }
    }
}
