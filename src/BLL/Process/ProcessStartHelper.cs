using System.Linq;
using System.Threading.Tasks;
using BLL.Forms;
using BLL.Log;
using BLL.Workflow;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// Starting workflows on saved rows of their forms.
    /// </summary>
    public static class ProcessStartHelper
    {
        /// <summary>
        /// A workflow (process, its wrk_Workflows id) to start on a row (rowId) of its form, at
        /// the start event start (or the first one the user may use), with a note (hamesh).
        /// </summary>
        public class StartProcessModel
        {
            public int process { get; set; }
            public int rowId { get; set; }
            public string start { get; set; }
            public string hamesh { get; set; }
        }

        /// <summary>
        /// Starts the workflow on the row for the user (who must be allowed to start it), unless
        /// an instance of it is already running on the row, and moves it to its first step.
        /// Runs in the caller's context and transaction.
        /// </summary>
        public static Task startProcess(LogManager.RouteInfo routeInfo, DashboardAppDataEntities db, security_Users user, StartProcessModel model)
        {
            var engine = new ProccessEngine(db, model.process, user, false);
            var form = db.tbl_Forms.Find(engine.process.Form ?? 0) ?? throw new UserErrorException("فرمی که گردش کار روی آن اجرا می‌شود وجود ندارد");
            var idCol = JsonConvert.DeserializeObject<Model>(form.Detail).getColumnId();
            var exists = Tables.ExecScalar("SELECT COUNT(*) FROM " + Tables.Q(form.TableName) + " WHERE " + Tables.Q(idCol) + " = @id",
                new System.Collections.Generic.List<System.Data.SqlClient.SqlParameter> { new System.Data.SqlClient.SqlParameter("@id", model.rowId) }, db, null);
            if (exists == "0")
                throw new UserErrorException("ردیف " + model.rowId + " در فرم «" + form.Name + "» وجود ندارد");
            if (db.wrk_WorkflowInstances.Any(m => m.WorkflowId == engine.process.Id && m.FormRowId == model.rowId && m.StateType != (int)WorkflowHelper.TaskElement.TaskType.EndEvent))
                throw new UserErrorException("ردیف " + model.rowId + " در حال گردش است و نمی‌توان دوباره گردش داده شود.");
            engine.getInstance(0, form.Id, model.hamesh, true, model.start);
            engine.setRowId(model.rowId, 0);
            engine.NextState(model.hamesh);
            LogManager.Instance.Log(routeInfo, "Process", "Start", "Ok", engine.process.Name, JsonConvert.SerializeObject(model));
            return Task.CompletedTask;
        }
    }
}
