/*
 * One sign-in of a user, with its Type, the Agent string, the LastLogin and LastActivity times and
 * the Session. The user row is reachable through security_Users.
 */
namespace EDMs
{
    using System;

    public partial class tbl_OnlineUsers
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int Type { get; set; }
        public string Agent { get; set; }
        public DateTime LastLogin { get; set; }
        public DateTime LastActivity { get; set; }
        /// <summary>
        /// UserCookie.Session of the sign-in.
        /// </summary>
        public string Session { get; set; }

        public virtual security_Users security_Users { get; set; }
    }
}
