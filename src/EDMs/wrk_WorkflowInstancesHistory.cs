namespace EDMs
{
    using System;

    /// <summary>
    /// A step taken by a workflow instance: from which state to which, by whom, when, with the
    /// note written (Hamesh) and the version of the row saved with it.
    /// </summary>
    public partial class wrk_WorkflowInstancesHistory
    {
        public long Id { get; set; }
        public long InstanceId { get; set; }
        public string State { get; set; }
        public string StateName { get; set; }
        public string ToState { get; set; }
        public string ToStateName { get; set; }
        public int? StateType { get; set; }
        public int? UserId { get; set; }
        public DateTime? Date { get; set; }
        public string Hamesh { get; set; }
        public int? VersionId { get; set; }
    }
}
