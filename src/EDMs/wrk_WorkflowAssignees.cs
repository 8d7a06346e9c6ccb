namespace EDMs
{
    using System;

    /// <summary>
    /// A user a workflow instance's current step (State) is assigned to, and whether they have
    /// seen it.
    /// </summary>
    public partial class wrk_WorkflowAssignees
    {
        public long Id { get; set; }
        public long InstanceId { get; set; }
        public string State { get; set; }
        public int UserId { get; set; }
        public bool Seen { get; set; }
        public DateTime? SeenDate { get; set; }
    }
}
