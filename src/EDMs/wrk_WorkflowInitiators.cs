namespace EDMs
{
    public partial class wrk_WorkflowInitiators
    {
        public int Id { get; set; }
        public int ProcessId { get; set; }
        public int? RoleId { get; set; }
        public int? UserId { get; set; }
    }
}
