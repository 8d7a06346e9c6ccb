namespace EDMs
{
    /// <summary>
    /// A role or a user that may start a workflow (ProcessId, its wrk_Workflows id).
    /// </summary>
    public partial class wrk_WorkflowInitiators
    {
        public int Id { get; set; }
        public long ProcessId { get; set; }
        public int? RoleId { get; set; }
        public int? UserId { get; set; }

        public virtual wrk_Workflows wrk_Workflows { get; set; }
    }
}
