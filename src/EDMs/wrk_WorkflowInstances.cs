namespace EDMs
{
    public partial class wrk_WorkflowInstances
    {
        public long Id { get; set; }
        public int? FormId { get; set; }
        public long? FormRowId { get; set; }
        public int? StateType { get; set; }
    }
}
