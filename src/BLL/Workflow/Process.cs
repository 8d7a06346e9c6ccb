namespace BLL.Workflow
{
    /// <summary>
    /// An action on a workflow instance (id): type "reject" or "withdraw" for a rejection, with
    /// the note (hamesh) it must carry.
    /// </summary>
    public class Process
    {
        public long id { get; set; }
        public string type { get; set; }
        public string hamesh { get; set; }
    }
}
