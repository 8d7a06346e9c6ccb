/*
 * A saved form Model tied to an optional FormId and Parent, with a Date.
 */
namespace EDMs
{
    using System;

    public partial class tbl_FormBackups
    {
        public long Id { get; set; }
        public long? FormId { get; set; }
        public long? Parent { get; set; }
        public DateTime? Date { get; set; }
        public string Model { get; set; }
    }
}
