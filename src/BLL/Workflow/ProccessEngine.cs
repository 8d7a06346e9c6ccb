using BLL.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using BLL.Forms;
using BLL.Process;
using EDMs;
using TaskType = BLL.Workflow.WorkflowHelper.TaskElement.TaskType;

namespace BLL.Workflow
{
    /// <summary>
    /// A workflow (wrk_Workflows, run on the rows of its form) and one of its instances
    /// (wrk_WorkflowInstances: a row of the form going through the workflow), as seen by a user:
    /// starting an instance, moving it to its next step, rejecting, withdrawing or resetting it.
    /// Each move is kept in wrk_WorkflowInstancesHistory and the new step is assigned to its
    /// users (wrk_WorkflowAssignees); moves (with a new instance) are saved at once, in the
    /// caller's transaction if it has one.
    /// </summary>
    public class ProccessEngine
    {
        private readonly DashboardAppDataEntities db;
        private readonly security_Users user;
        private readonly ProcessModel model;
        private readonly WorkflowHelper.ModelElements elements;

        public wrk_Workflows process { get; private set; }
        public wrk_WorkflowInstances processInstance { get; private set; }

        /// <summary>
        /// The engine of an instance (byInstance, id its wrk_WorkflowInstances id) or of a
        /// workflow (id its wrk_Workflows id). An instance without its workflow's id is of its
        /// form's workflow.
        /// </summary>
        public ProccessEngine(DashboardAppDataEntities db, long id, security_Users user, bool byInstance)
        {
            this.db = db;
            this.user = user;
            if (byInstance)
            {
                processInstance = db.wrk_WorkflowInstances.Find(id) ?? throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
                process = db.wrk_Workflows.Find(processInstance.WorkflowId ?? 0L) ?? db.wrk_Workflows.FirstOrDefault(m => m.Form == processInstance.FormId);
            }
            else
                process = db.wrk_Workflows.Find(id);
            if (process == null)
                throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
            model = ProcessModel.Parse(process.Model);
            elements = WorkflowHelper.getModelElements(model?.xml);
        }

        private List<int> Roles => user?.security_Roles.Select(m => m.Id).ToList() ?? new List<int>();

        /// <summary>
        /// Takes the instance instanceId of the workflow, or, for 0, starts a new instance of the
        /// form formId (the workflow's) at the start event start (or the first one the user's
        /// roles may use) for a user who may start it. True when a new instance was started: it
        /// is at its start event and goes on with NextState (which saves it).
        /// </summary>
        public bool getInstance(long instanceId, int formId, string hamesh, bool goNext, string start)
        {
            if (instanceId > 0)
            {
                processInstance = db.wrk_WorkflowInstances.FirstOrDefault(m => m.Id == instanceId && m.WorkflowId == process.Id)
                    ?? throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
                return false;
            }
            if (formId != (process.Form ?? 0))
                throw new UserErrorException("گردش کار «" + process.Name + "» روی این فرم اجرا نمی‌شود");
            if (!WorkflowHelper.CanStart(db, process, user))
                throw new UserErrorException("شما اجازه شروع گردش کار «" + process.Name + "» را ندارید");
            var startEvent = string.IsNullOrEmpty(start) ? null : elements.startEvent.FirstOrDefault(m => m.id == start);
            if (startEvent == null)
            {
                var first = WorkflowHelper.getNextState(elements, model, null, null, Roles);
                startEvent = elements.startEvent.FirstOrDefault(s => elements.Outgoing(s.id).Any()) ?? elements.startEvent.FirstOrDefault();
                if (first == null || startEvent == null)
                    throw new UserErrorException("گردش کار «" + process.Name + "» رویداد شروعی ندارد");
            }
            processInstance = new wrk_WorkflowInstances
            {
                WorkflowId = process.Id,
                FormId = formId,
                State = startEvent.id,
                StateName = startEvent.name ?? startEvent.id,
                StateType = (int)TaskType.StartEvent,
                Owner = user?.Id,
                CreateDate = DateTime.Now
            };
            db.wrk_WorkflowInstances.Add(processInstance);
            return true;
        }

        /// <summary>
        /// The row of the form the instance is about, and the version of it saved with the
        /// last step.
        /// </summary>
        public void setRowId(int rowId, int versionId)
        {
            processInstance.FormRowId = rowId;
            var last = db.wrk_WorkflowInstancesHistory.Local.Where(m => m.InstanceId == processInstance.Id).OrderByDescending(m => m.Id).FirstOrDefault()
                ?? db.wrk_WorkflowInstancesHistory.Where(m => m.InstanceId == processInstance.Id).OrderByDescending(m => m.Id).FirstOrDefault();
            if (last != null && versionId > 0)
                last.VersionId = versionId;
        }

        /// <summary>
        /// setRowId with the row's id and its version's id (0 for none), as a submit returns them.
        /// </summary>
        public void setRowId(int[] rowIds)
        {
            setRowId(rowIds[0], rowIds.Length > 1 ? rowIds[1] : 0);
        }

        /// <summary>
        /// Moves the instance to its next step (WorkflowHelper.getNextState, on the values of
        /// controls, or of its row when none are given): only from its start, or by a user the
        /// current task is assigned to. The new step is assigned to its users; an end event ends
        /// the instance.
        /// </summary>
        public void NextState(string hamesh, List<Control> controls = null)
        {
            if (processInstance == null)
                throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
            var type = (TaskType)(processInstance.StateType ?? 0);
            if (type != TaskType.StartEvent && type != TaskType.UserTask)
                throw new UserErrorException("گردش کار در حال اجرا نیست");
            if (type == TaskType.UserTask && !db.wrk_WorkflowAssignees.Any(m => m.InstanceId == processInstance.Id && m.State == processInstance.State && m.UserId == user.Id))
                throw new UserErrorException("امکان تغییر گردش برای شما وجود ندارد");
            if (controls == null && processInstance.FormRowId > 0)
            {
                var form = db.tbl_Forms.Find(processInstance.FormId ?? 0);
                if (form != null)
                    controls = Tables.GetAllControls(FormModelHelper.getBindedValueModel(form, user, (int)processInstance.FormRowId.Value, true)).ToList();
            }
            var next = WorkflowHelper.getNextState(elements, model, processInstance.State, controls, Roles)
                ?? throw new UserErrorException("مرحله بعد از «" + processInstance.StateName + "» در گردش کار تعریف نشده است");
            Move(next.id, next.name ?? next.id, next.type, hamesh);
        }

        /// <summary>
        /// Ends the instance as rejected or withdrawn, or (Initialization) takes it back to its
        /// start event to go through the workflow again (with NextState).
        /// </summary>
        public void setState(string hamesh, TaskType type)
        {
            if (type == TaskType.Initialization)
            {
                var start = elements.startEvent.FirstOrDefault(s => elements.Outgoing(s.id).Any()) ?? elements.startEvent.FirstOrDefault()
                    ?? throw new UserErrorException("گردش کار «" + process.Name + "» رویداد شروعی ندارد");
                Move(start.id, start.name ?? start.id, TaskType.StartEvent, hamesh);
                return;
            }
            Move(processInstance.State, type == TaskType.Rejected ? "مردود" : type == TaskType.Withdrawn ? "انصراف" : processInstance.StateName, type, hamesh);
        }

        private void Move(string state, string name, TaskType type, string hamesh)
        {
            if (processInstance.Id == 0)
                db.SaveChanges();
            db.wrk_WorkflowInstancesHistory.Add(new wrk_WorkflowInstancesHistory
            {
                InstanceId = processInstance.Id,
                State = processInstance.State,
                StateName = processInstance.StateName,
                ToState = state,
                ToStateName = name,
                StateType = (int)type,
                UserId = user?.Id,
                Date = DateTime.Now,
                Hamesh = hamesh
            });
            processInstance.State = state;
            processInstance.StateName = name;
            processInstance.StateType = (int)type;
            processInstance.EditDate = DateTime.Now;
            db.SaveChanges();
            WorkflowHelper.SetAssignees(db, processInstance, model);
            db.SaveChanges();
        }

        /// <summary>
        /// What the user may do at the instance's current step.
        /// </summary>
        public WorkflowHelper.WorkflowAccessModelInfo GetAccess()
        {
            if (processInstance == null)
                return null;
            var state = elements.Find(processInstance.State);
            if (state == null)
                return new WorkflowHelper.WorkflowAccessModelInfo { state = processInstance.State };
            var info = WorkflowHelper.getAccess(db, model, state, user, processInstance.Id);
            if (processInstance.StateType != (int)state.type)
            {
                info.assigned = info.showNext = info.showReject = info.showBack = info.showReasign = false;
            }
            return info;
        }

        /// <summary>
        /// Notes that the user has seen the instance's current step.
        /// </summary>
        public void checkSeen()
        {
            foreach (var a in db.wrk_WorkflowAssignees.Where(m => m.InstanceId == processInstance.Id && m.State == processInstance.State && m.UserId == user.Id && !m.Seen).ToList())
            {
                a.Seen = true;
                a.SeenDate = DateTime.Now;
            }
        }

        /// <summary>
        /// The label of the way on from the current step (its flow's name).
        /// </summary>
        public string getnextKeyLabel()
        {
            if (processInstance == null)
                return null;
            return elements.Outgoing(processInstance.State).Select(m => m.name).FirstOrDefault(m => !string.IsNullOrEmpty(m)) ?? "ارسال";
        }
    

        /// <summary>
        /// Who is told of something, and how (alert type) and in what colour.
        /// </summary>
        public class NotifyInfo
        {
            public int alertType { get; set; }
            public List<int> users { get; set; }
            public string color { get; set; }
        }

        /// <summary>
        /// Whom to tell of a comment on the instance: as notifications, the workflow's owner and
        /// its initiators (their users and the members of their roles), not the one who wrote it.
        /// </summary>
        public List<NotifyInfo> commentNotifyRoles(LogManager.RouteInfo routeInfo)
        {
            var initiators = db.wrk_WorkflowInitiators.Where(m => m.ProcessId == process.Id).ToList();
            var roleIds = initiators.Where(m => m.RoleId != null).Select(m => m.RoleId.Value).ToList();
            var users = initiators.Where(m => m.UserId != null).Select(m => m.UserId.Value)
                .Union(db.security_Roles.Where(r => roleIds.Contains(r.Id)).SelectMany(r => r.security_Users).Select(u => u.Id).ToList())
                .ToList();
            if (process.Owner != null)
                users.Add(process.Owner.Value);
            users = users.Distinct().Where(u => u != user?.Id).ToList();
            if (users.Count == 0)
                return new List<NotifyInfo>();
            return new List<NotifyInfo> { new NotifyInfo { alertType = (int)BLL.Process.NotificationMnagaer.NotificationEventManager.AlertTypes.Notification, users = users } };
        }
}
}
