/*
 * Publishes a menu at a Url, switched by Enable, optionally as an AlternateSystemUser.
 */
namespace EDMs
{
    public partial class tbl_PublishDashboard
    {
        public int Id { get; set; }
        public int MenuId { get; set; }
        public int UserId { get; set; }
        public string Url { get; set; }
        public bool Enable { get; set; }
        public int? AlternateSystemUser { get; set; }
    }
}
