using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using BLL.Process;
using EDMs;

namespace BLL.Workflow
{
    /// <summary>
    /// A workflow (wrk_Workflows, run on the rows of its form) and one of its instances
    /// (wrk_WorkflowInstances: a row of the form going through the workflow), as seen by a user.
    /// </summary>
    public class ProccessEngine
    {
        private readonly DashboardAppDataEntities db;
        private readonly security_Users user;

        public wrk_Workflows process { get; private set; }
        public wrk_WorkflowInstances processInstance { get; private set; }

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
        /// The engine of an instance (byInstance) or of a workflow (id is then the workflow's).
        /// </summary>
        public ProccessEngine(DashboardAppDataEntities db, long id, security_Users user, bool byInstance)
        {
            this.db = db;
            this.user = user;
            if (byInstance)
            {
                processInstance = db.wrk_WorkflowInstances.Find(id);
                if (processInstance == null)
                    throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
                process = db.wrk_Workflows.FirstOrDefault(m => m.Form == processInstance.FormId);
            }
            else
                process = db.wrk_Workflows.Find((int)id);
            if (process == null)
                throw new UserErrorException("گردش کار مورد نظر وجود ندارد");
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
            return new List<NotifyInfo> { new NotifyInfo { alertType = (int)Process.NotificationMnagaer.NotificationEventManager.AlertTypes.Notification, users = users } };
        }
    }
}
