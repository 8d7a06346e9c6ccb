/*
 * A stored file whose bytes are in Data, keyed by GUID, with the Username, a Type code and a Date.
 * TypeEnum defines one code, Excel = 1.
 */
namespace EDMs
{
    using System;

    public partial class tbl_FileCache
    {
        public int Id { get; set; }
        public Guid GUID { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public int Type { get; set; }
        public byte[] Data { get; set; }
        public DateTime Date { get; set; }

        public enum TypeEnum
        {
            Excel = 1
        }
    }
}
