/*
 * Stores a Model string for a session key and a user, with a Date.
 */
namespace EDMs
{
    using System;

    public partial class tbl_Sessions
    {
        public int Id { get; set; }
        public string session { get; set; }
        public int UserId { get; set; }
        public string Model { get; set; }
        public DateTime Date { get; set; }
    }
}
