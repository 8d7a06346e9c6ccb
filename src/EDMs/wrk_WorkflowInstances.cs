namespace EDMs
{
    using System;

    /// <summary>
    /// A row of a form going through a workflow: the step it is at (State, a BPMN element id,
    /// with its name and kind: StateType 3 is the end) and who started it (Owner).
    /// </summary>
    public partial class wrk_WorkflowInstances
    {
        public long Id { get; set; }
        public long? WorkflowId { get; set; }
        public int? FormId { get; set; }
        public long? FormRowId { get; set; }
        public string State { get; set; }
        public string StateName { get; set; }
        public int? StateType { get; set; }
        public int? Owner { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? EditDate { get; set; }
    }
}
