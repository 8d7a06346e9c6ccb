using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using BLL.Dashboard;
using BLL.Forms;
using BLL.Process;
using BLL.Process.DataProvider.TableForm;
using BLL.Process.DataSource;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Workflow
{
    /// <summary>
    /// Workflows over the rows of forms: the elements of a workflow's BPMN diagram, the way
    /// from one step to the next, who a step is assigned to (kept per instance in
    /// wrk_WorkflowAssignees) and what a user may do at a step, and the data sources (views) that
    /// list the instances: one per workflow with its form's columns, and one of all instances
    /// with their assignees (the universal cartable).
    /// </summary>
    public static partial class WorkflowHelper
    {
        /// <summary>
        /// tbl_DataSources.SystemType of the views of instances.
        /// </summary>
        public const int CartableSystemType = 8;

        /// <summary>
        /// The view of all instances and their assignees.
        /// </summary>
        public const string UniversalCartableTable = "wrk_cartable";

        /// <summary>
        /// An element of the diagram: a start or end event, a task, a gateway.
        /// </summary>
        public class TaskElement
        {
            /// <summary>
            /// Kinds of element; also the kind of step an instance is at
            /// (wrk_WorkflowInstances.StateType: 3 ended, 5 rejected, 6 withdrawn).
            /// </summary>
            public enum TaskType
            {
                Initialization = 0,
                UserTask = 1,
                StartEvent = 2,
                EndEvent = 3,
                Gateway = 4,
                Rejected = 5,
                Withdrawn = 6
            }

            public string id { get; set; }
            public string name { get; set; }
            public TaskType type { get; set; }
        }

        /// <summary>
        /// A sequence flow: from source to target, with its label.
        /// </summary>
        public class FlowElement
        {
            public string id { get; set; }
            public string name { get; set; }
            public string source { get; set; }
            public string target { get; set; }
        }

        public class ModelElements
        {
            public List<TaskElement> tasks { get; set; } = new List<TaskElement>();
            public List<TaskElement> startEvent { get; set; } = new List<TaskElement>();
            public List<FlowElement> flows { get; set; } = new List<FlowElement>();

            public TaskElement Find(string id)
            {
                return tasks.FirstOrDefault(m => m.id == id);
            }

            public List<FlowElement> Outgoing(string id)
            {
                return flows.Where(m => m.source == id).ToList();
            }
        }

        /// <summary>
        /// What a user may do at a step (state) of an instance: assigned, the step is theirs.
        /// </summary>
        public class WorkflowAccessModelInfo
        {
            public string state { get; set; }
            public bool assigned { get; set; }
            public bool showNext { get; set; }
            public bool showBack { get; set; }
            public bool showReasign { get; set; }
            public bool showReset { get; set; }
            public bool showWithdraw { get; set; }
            public bool showReject { get; set; }
        }

        public class HistoryItem
        {
            public string from { get; set; }
            public string to { get; set; }
            public string user { get; set; }
            public string date { get; set; }
            public string hamesh { get; set; }
            public int? version { get; set; }
        }

        /// <summary>
        /// The elements of a BPMN diagram (its processes' events, tasks, gateways and flows);
        /// none for no diagram.
        /// </summary>
        public static ModelElements getModelElements(string xml)
        {
            var result = new ModelElements();
            if (string.IsNullOrWhiteSpace(xml))
                return result;
            XDocument doc;
            try
            {
                doc = XDocument.Parse(xml);
            }
            catch (System.Xml.XmlException e)
            {
                throw new UserErrorException("نمودار گردش کار نامعتبر است: " + e.Message);
            }
            foreach (var e in doc.Descendants().Where(m => m.Parent?.Name.LocalName == "process" || m.Parent?.Name.LocalName == "subProcess"))
            {
                var id = (string)e.Attribute("id");
                var name = (string)e.Attribute("name");
                var kind = e.Name.LocalName;
                if (kind == "sequenceFlow")
                {
                    result.flows.Add(new FlowElement { id = id, name = name, source = (string)e.Attribute("sourceRef"), target = (string)e.Attribute("targetRef") });
                    continue;
                }
                TaskElement.TaskType type;
                if (kind == "startEvent")
                    type = TaskElement.TaskType.StartEvent;
                else if (kind == "endEvent")
                    type = TaskElement.TaskType.EndEvent;
                else if (kind.EndsWith("Gateway"))
                    type = TaskElement.TaskType.Gateway;
                else if (kind.EndsWith("Task") || kind == "task")
                    type = TaskElement.TaskType.UserTask;
                else
                    continue;
                var t = new TaskElement { id = id, name = name, type = type };
                result.tasks.Add(t);
                if (type == TaskElement.TaskType.StartEvent)
                    result.startEvent.Add(t);
            }
            return result;
        }

        /// <summary>
        /// The step an instance goes to from state (null: from a start event the roles may use):
        /// along the first outgoing flow whose condition the controls' values meet (a flow with
        /// no condition is taken when no conditioned one is met), through gateways; null when
        /// there is none.
        /// </summary>
        public static TaskElement getNextState(ModelElements element, ProcessModel model, string state, List<Control> controls, List<int> roleIds)
        {
            var node = state == null
                ? element.startEvent.FirstOrDefault(s =>
                {
                    var roles = model?.Settings(s.id)["initiators"]?.ToObject<ProcessModel.People>()?.roles ?? new List<int>();
                    return roles.Count == 0 || roles.Intersect(roleIds ?? new List<int>()).Any();
                })
                : element.Find(state);
            var seen = new HashSet<string>();
            while (node != null && seen.Add(node.id))
            {
                var flows = element.Outgoing(node.id);
                var flow = flows.FirstOrDefault(f => model?.ConditionOf(f.id) != null && Holds(model.ConditionOf(f.id), controls))
                    ?? flows.FirstOrDefault(f => model?.ConditionOf(f.id) == null);
                var target = flow == null ? null : element.Find(flow.target);
                if (target == null || target.type != TaskElement.TaskType.Gateway)
                    return target;
                node = target;
            }
            return null;
        }

        private static bool Holds(ProcessModel.Condition c, List<Control> controls)
        {
            var value = controls?.FirstOrDefault(m => m.name == c.field)?.getValue() ?? "";
            var expected = c.value ?? "";
            var numbers = decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var a)
                & decimal.TryParse(Control.LatinDigits(expected), NumberStyles.Number, CultureInfo.InvariantCulture, out var b);
            var cmp = numbers ? a.CompareTo(b) : string.Compare(value, expected, StringComparison.OrdinalIgnoreCase);
            switch (c.op)
            {
                case "!=": return cmp != 0;
                case ">": return cmp > 0;
                case "<": return cmp < 0;
                case ">=": return cmp >= 0;
                case "<=": return cmp <= 0;
                case "contains": return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                default: return cmp == 0;
            }
        }

        /// <summary>
        /// The users a task is assigned to: its users, the members of its roles and, when it says
        /// so (or names no one), the instance's initiator (ownerId).
        /// </summary>
        public static List<int> AssigneeIds(DashboardAppDataEntities db, ProcessModel model, string taskId, int? ownerId)
        {
            var p = model?.Assignees(taskId) ?? new ProcessModel.People { initiator = true };
            var ids = new List<int>(p.users);
            if (p.roles.Count > 0)
                ids.AddRange(db.security_Roles.Where(r => p.roles.Contains(r.Id)).SelectMany(r => r.security_Users).Select(u => u.Id).ToList());
            if (p.initiator && ownerId != null)
                ids.Add(ownerId.Value);
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// Assigns the instance's current step to its assignees (none when it is not a task);
        /// those who keep it keep whether they have seen it.
        /// </summary>
        public static void SetAssignees(DashboardAppDataEntities db, wrk_WorkflowInstances instance, ProcessModel model)
        {
            var old = db.wrk_WorkflowAssignees.Where(m => m.InstanceId == instance.Id).ToList();
            var ids = instance.StateType == (int)TaskElement.TaskType.UserTask ? AssigneeIds(db, model, instance.State, instance.Owner) : new List<int>();
            db.wrk_WorkflowAssignees.RemoveRange(old.Where(m => m.State != instance.State || !ids.Contains(m.UserId)));
            foreach (var id in ids.Where(id => !old.Any(m => m.State == instance.State && m.UserId == id)))
                db.wrk_WorkflowAssignees.Add(new wrk_WorkflowAssignees { InstanceId = instance.Id, State = instance.State, UserId = id });
        }

        /// <summary>
        /// Whether the user may start the workflow: its owner, or one of its initiators (the
        /// user, or one of the user's roles).
        /// </summary>
        public static bool CanStart(DashboardAppDataEntities db, wrk_Workflows w, security_Users user)
        {
            if (user == null)
                return false;
            if (w.Owner == user.Id)
                return true;
            var roles = user.security_Roles.Select(m => m.Id).ToList();
            return db.wrk_WorkflowInitiators.Any(m => m.ProcessId == w.Id && (m.UserId == user.Id || roles.Contains(m.RoleId ?? 0)));
        }

        /// <summary>
        /// What the user may do at a step: of an instance (instanceId), or of a new instance
        /// that the user would start (0).
        /// </summary>
        public static WorkflowAccessModelInfo getAccess(DashboardAppDataEntities db, ProcessModel model, TaskElement state, security_Users user, long instanceId)
        {
            var info = new WorkflowAccessModelInfo { state = state?.id };
            if (state == null || user == null)
                return info;
            var instance = instanceId > 0 ? db.wrk_WorkflowInstances.Find(instanceId) : null;
            var running = instance == null || instance.StateType == (int)TaskElement.TaskType.UserTask || instance.StateType == (int)TaskElement.TaskType.StartEvent;
            if (instance == null)
                info.assigned = state.type == TaskElement.TaskType.UserTask && AssigneeIds(db, model, state.id, user.Id).Contains(user.Id);
            else
                info.assigned = running && db.wrk_WorkflowAssignees.Any(m => m.InstanceId == instance.Id && m.State == state.id && m.UserId == user.Id);
            info.showNext = info.assigned && state.type == TaskElement.TaskType.UserTask;
            if (instance != null)
            {
                info.showReject = info.assigned && model?.Flag(state.id, "reject", true) != false;
                info.showBack = info.assigned && model?.Flag(state.id, "back", false) == true
                    && db.wrk_WorkflowInstancesHistory.Any(m => m.InstanceId == instance.Id && m.ToState == state.id);
                info.showReasign = info.assigned;
                info.showWithdraw = running && instance.Owner == user.Id;
                info.showReset = instance.Owner == user.Id
                    && (instance.StateType == (int)TaskElement.TaskType.Rejected || instance.StateType == (int)TaskElement.TaskType.Withdrawn);
            }
            return info;
        }

        /// <summary>
        /// The steps an instance has taken, the first first; none for no instance.
        /// </summary>
        public static List<HistoryItem> getHistory(DashboardAppDataEntities db, wrk_WorkflowInstances instance)
        {
            if (instance == null)
                return new List<HistoryItem>();
            var rows = db.wrk_WorkflowInstancesHistory.Where(m => m.InstanceId == instance.Id).OrderBy(m => m.Id).ToList();
            var userIds = rows.Select(m => m.UserId).Distinct().ToList();
            var users = db.security_Users.Where(u => userIds.Contains(u.Id)).ToDictionary(u => u.Id, u => u.Username);
            return rows.Select(m => new HistoryItem
            {
                from = m.StateName,
                to = m.ToStateName,
                user = m.UserId != null && users.TryGetValue(m.UserId.Value, out var name) ? name : null,
                date = m.Date == null ? null : CommonUtils.PersianDateTimeString(m.Date.Value),
                hamesh = m.Hamesh,
                version = m.VersionId
            }).ToList();
        }

        /// <summary>
        /// Keeps who may start the workflow: the initiators of its settings and of its start
        /// events.
        /// </summary>
        public static void SetInitiators(DashboardAppDataEntities db, wrk_Workflows w, ProcessModel model, ModelElements d)
        {
            if (w.Id > 0)
                db.wrk_WorkflowInitiators.RemoveRange(db.wrk_WorkflowInitiators.Where(m => m.ProcessId == w.Id));
            var all = new List<ProcessModel.People> { model?.initiators ?? new ProcessModel.People() };
            all.AddRange(d.startEvent.Select(s => model?.Settings(s.id)["initiators"]?.ToObject<ProcessModel.People>()).Where(p => p != null));
            foreach (var role in all.SelectMany(p => p.roles).Distinct())
                db.wrk_WorkflowInitiators.Add(new wrk_WorkflowInitiators { wrk_Workflows = w, RoleId = role });
            foreach (var user in all.SelectMany(p => p.users).Distinct())
                db.wrk_WorkflowInitiators.Add(new wrk_WorkflowInitiators { wrk_Workflows = w, UserId = user });
        }

        /// <summary>
        /// Gives the running instances of the workflow the names their steps now have.
        /// </summary>
        public static void addStateNames(DashboardAppDataEntities db, wrk_Workflows w, ModelElements d)
        {
            foreach (var i in db.wrk_WorkflowInstances.Where(m => m.WorkflowId == w.Id).ToList())
            {
                var t = d.Find(i.State);
                if (t != null && (i.StateType == (int)t.type))
                    i.StateName = t.name ?? t.id;
            }
        }

        /// <summary>
        /// Makes (or makes again) a data source over the instances: with universal, the view of
        /// all instances and their assignees (shared by all workflows); else the view of the
        /// workflow's instances with the columns of its form's rows. The user's roles get every
        /// right on a new one. Returns its id.
        /// </summary>
        public static int CreateDatasourceFromForm(DashboardAppDataEntities db, string name, int userId, int? packageId, wrk_Workflows w, bool universal)
        {
            string table, script;
            tbl_DataSources ds;
            if (universal)
            {
                table = UniversalCartableTable;
                script = "SELECT i.[Id] AS [InstanceId], i.[WorkflowId] AS [WorkflowId], w.[Name] AS [WorkflowName], i.[FormId] AS [FormId], i.[FormRowId] AS [FormRowId], "
                    + "i.[State] AS [State], i.[StateName] AS [StateName], i.[StateType] AS [StateType], o.[Username] AS [Initiator], u.[Username] AS [Assignee], "
                    + "a.[Seen] AS [Seen], i.[CreateDate] AS [StartDate] FROM [wrk_WorkflowInstances] i JOIN [wrk_Workflows] w ON w.[Id] = i.[WorkflowId] "
                    + "LEFT JOIN [wrk_WorkflowAssignees] a ON a.[InstanceId] = i.[Id] AND a.[State] = i.[State] LEFT JOIN [security_Users] u ON u.[Id] = a.[UserId] "
                    + "LEFT JOIN [security_Users] o ON o.[Id] = i.[Owner]";
                ds = db.tbl_DataSources.FirstOrDefault(m => m.TableName == table);
            }
            else
            {
                var form = db.tbl_Forms.Find(w.Form ?? 0) ?? throw new UserErrorException("فرمی که گردش کار روی آن اجرا می‌شود را انتخاب کنید");
                table = "wrk_cartable_" + w.Id;
                script = "SELECT i.[Id] AS [InstanceId], i.[State] AS [State], i.[StateName] AS [StateName], i.[StateType] AS [StateType], o.[Username] AS [Initiator], "
                    + "i.[CreateDate] AS [StartDate], f.* FROM [wrk_WorkflowInstances] i JOIN " + Tables.Q(form.TableName) + " f ON f.[_id] = i.[FormRowId] "
                    + "LEFT JOIN [security_Users] o ON o.[Id] = i.[Owner] WHERE i.[WorkflowId] = " + w.Id;
                ds = w.Datasource == null ? null : db.tbl_DataSources.Find((long)w.Datasource.Value);
            }
            var isNew = ds == null;
            if (isNew)
            {
                ds = new tbl_DataSources
                {
                    Type = (int)DataSourceType.Join,
                    SystemType = CartableSystemType,
                    Owner = userId,
                    PackageId = packageId,
                    UniqueId = Guid.NewGuid().ToString(),
                    CreateDate = DateTime.Now
                };
                db.tbl_DataSources.Add(ds);
            }
            ds.TableName = table;
            ds.Name = name;
            ds.Detail = JsonConvert.SerializeObject(new JoinDatasourseModel { name = name, script = script });

            var conn = (SqlConnection)db.Database.Connection;
            if (conn.State != ConnectionState.Open)
                conn.Open();
            var tran = (SqlTransaction)db.Database.CurrentTransaction?.UnderlyingTransaction;
            if (db.Database.SqlQuery<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p0", table).First() > 0)
                db.Database.ExecuteSqlCommand("DROP VIEW " + Tables.Q(table));
            db.Database.ExecuteSqlCommand("CREATE VIEW " + Tables.Q(table) + " AS " + script);
            ds.Schema = TableStore.SchemaXml(conn, tran, table);
            ds.LastRefresh = ds.UpdateDate = DateTime.Now;
            db.SaveChanges();
            ds.Sign = Integrity.Instance.CalcSign(ds);
            if (isNew)
                Permissions.GrantCreator(db, db.security_Users.Where(u => u.Id == userId).SelectMany(u => u.security_Roles).Select(r => r.Id).ToList(),
                    (int)ds.Id, (int)ObjectType.DataSource, new[] { 1, 2, 4, 8 });
            db.SaveChanges();
            QueryCache.ClearCache(ds.Id);
            DatasourceColumns.Instance.Reset(ds.Id);
            return (int)ds.Id;
        }

        /// <summary>
        /// Removes what a workflow being deleted leaves: who may start it, its instances with
        /// their steps and assignees, and the view of all instances when no other workflow
        /// remains.
        /// </summary>
        public static void DeleteAssigneesDatasource(DashboardAppDataEntities db, wrk_Workflows w)
        {
            var instances = db.wrk_WorkflowInstances.Where(m => m.WorkflowId == w.Id).Select(m => m.Id).ToList();
            db.wrk_WorkflowAssignees.RemoveRange(db.wrk_WorkflowAssignees.Where(m => instances.Contains(m.InstanceId)));
            db.wrk_WorkflowInstancesHistory.RemoveRange(db.wrk_WorkflowInstancesHistory.Where(m => instances.Contains(m.InstanceId)));
            db.wrk_WorkflowInstances.RemoveRange(db.wrk_WorkflowInstances.Where(m => m.WorkflowId == w.Id));
            db.wrk_WorkflowInitiators.RemoveRange(db.wrk_WorkflowInitiators.Where(m => m.ProcessId == w.Id));
            db.SaveChanges();
            if (w.DatasourceUniversal != null && !db.wrk_Workflows.Any(m => m.Id != w.Id && m.DatasourceUniversal == w.DatasourceUniversal))
                DataSources.DeleteDataSource(w.DatasourceUniversal.Value, null, false, null);
        }

        /// <summary>
        /// Called after users or roles change: the current steps of running instances are
        /// assigned again from their tasks' roles and users (wrk_WorkflowAssignees).
        /// </summary>
        public static void ResetAllAssignes(DashboardAppDataEntities db)
        {
            var running = db.wrk_WorkflowInstances.Where(m => m.StateType == (int)TaskElement.TaskType.UserTask).ToList();
            var models = new Dictionary<long, ProcessModel>();
            foreach (var i in running)
            {
                var wid = i.WorkflowId ?? 0L;
                if (!models.ContainsKey(wid))
                    models[wid] = ProcessModel.Parse(db.wrk_Workflows.Where(m => m.Id == wid).Select(m => m.Model).FirstOrDefault());
                SetAssignees(db, i, models[wid]);
            }
            db.SaveChanges();
        }
    }
}
