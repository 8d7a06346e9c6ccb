/*
 * A report template file whose bytes are in Data, with a Name and FileName. It has an optional
 * Scope and ObjectId, an Owner, and creation and update times.
 */
namespace EDMs
{
    using System;

    public partial class tbl_ReportTemplates
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public int? Scope { get; set; }
        public int? ObjectId { get; set; }
        public int? Owner { get; set; }
        public byte[] Data { get; set; }
        public DateTime DateTime { get; set; }
        public DateTime? UpdateDateTime { get; set; }
    }
}
