/*
 * Publishes a form at a Url, switched by Enable, optionally as an AlternateSystemUser.
 */
namespace EDMs
{
    public partial class tbl_PublishForm
    {
        public int Id { get; set; }
        public int FormId { get; set; }
        public int UserId { get; set; }
        public string Url { get; set; }
        public bool Enable { get; set; }
        public int? AlternateSystemUser { get; set; }
    }
}
