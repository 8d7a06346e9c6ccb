using EDMs;

namespace BLL.Workflow
{
    /// <summary>
    /// Workflow helpers (the form builder's processes).
    /// </summary>
    public static partial class WorkflowHelper
    {
        /// <summary>
        /// Called after users or roles change so that workflow task assignees are worked out
        /// again. Assignees are read from wrk_WorkflowInitiators each time a task is assigned and
        /// nothing derived from them is kept, so there is nothing to reset.
        /// </summary>
        public static void ResetAllAssignes(DashboardAppDataEntities db)
        {
        }
    }
}
