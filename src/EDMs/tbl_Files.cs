/*
 * A stored file's bytes with its FileName, optional Type and GUID, the Username and a timestamp.
 */
namespace EDMs
{
    using System;

    public partial class tbl_Files
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public int? Type { get; set; }
        public byte[] Data { get; set; }
        public string Username { get; set; }
        public DateTime? DateTime { get; set; }
        public Guid? GUID { get; set; }
    }
}
