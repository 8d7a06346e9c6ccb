/*
 * One log entry. Date and Time are optional and kept apart, followed by the Username, client IP
 * and agent, Subject, Operation and ResultCode, then the EntityType, a Detail text and a Sign.
 */
namespace EDMs
{
    using System;

    public partial class tbl_Logs
    {
        public int Id { get; set; }
        public DateTime? Date { get; set; }
        public TimeSpan? Time { get; set; }
        public string Username { get; set; }
        public string ClientIp { get; set; }
        public string ClientAgent { get; set; }
        public string Subject { get; set; }
        public string Operation { get; set; }
        public string ResultCode { get; set; }
        public string EntityType { get; set; }
        public string Detail { get; set; }
        public string Sign { get; set; }
    }
}
