using System.Linq;
using BLL.Forms;
using BLL.Process;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Workflow
{
    /// <summary>
    /// Runs a workflow on the rows of its form.
    /// </summary>
    public class Engine
    {
        /// <summary>
        /// Starts the workflow, as its owner, on each row of its form that no instance of it is
        /// running on; returns how many instances it started.
        /// </summary>
        public int startWorkflow(int id)
        {
            using (var db = new DashboardAppDataEntities())
            {
                var w = db.wrk_Workflows.Find((long)id) ?? throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
                var form = db.tbl_Forms.Find(w.Form ?? 0) ?? throw new UserErrorException("فرمی که گردش کار روی آن اجرا می‌شود را انتخاب کنید");
                var owner = db.security_Users.Find(w.Owner ?? 0) ?? throw new UserErrorException("مالک گردش کار وجود ندارد");
                var idCol = JsonConvert.DeserializeObject<Model>(form.Detail).getColumnId();
                var rows = Tables.ExecList("SELECT " + Tables.Q(idCol) + " FROM " + Tables.Q(form.TableName), null, db, null)
                    .Select(long.Parse).ToList();
                var busy = db.wrk_WorkflowInstances.Where(m => m.WorkflowId == id && m.FormRowId != null && m.StateType != (int)WorkflowHelper.TaskElement.TaskType.EndEvent)
                    .Select(m => m.FormRowId.Value).ToList();
                var started = 0;
                using (var tran = db.Database.BeginTransaction())
                {
                    var engine = new ProccessEngine(db, id, owner, false);
                    foreach (var row in rows.Except(busy))
                    {
                        engine.getInstance(0, form.Id, null, true, null);
                        engine.setRowId((int)row, 0);
                        engine.NextState("");
                        started++;
                    }
                    db.SaveChanges();
                    tran.Commit();
                }
                return started;
            }
        }
    }
}
