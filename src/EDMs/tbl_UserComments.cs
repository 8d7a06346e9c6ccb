/*
 * A comment on an object in some Scope, with an optional ReplayId, the Owner, the Message, and
 * creation and update times.
 */
namespace EDMs
{
    using System;

    public partial class tbl_UserComments
    {
        public long Id { get; set; }
        public long ObjectId { get; set; }
        public int Scope { get; set; }
        public long? ReplayId { get; set; }
        public int Owner { get; set; }
        public string Message { get; set; }
        public DateTime DateTime { get; set; }
        public DateTime? UpdateDateTime { get; set; }
    }
}
