using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Workflow
{
    /// <summary>
    /// A workflow's model as kept in wrk_Workflows.Model (JSON): its BPMN diagram (xml) and the
    /// settings of the workflow and of each of its elements (settings, by element id):
    /// "main_process" holds the form the workflow runs on (form) and who may start it
    /// (initiators: roles, users); a task holds whom it is assigned to (assignees: roles, users,
    /// initiator: the one who started the instance), whether it may be rejected (reject, on by
    /// default) and sent back (back); a sequence flow may hold a condition on a control of the
    /// form (condition: field, op one of = != &gt; &lt; &gt;= &lt;= contains, value).
    /// </summary>
    public class ProcessModel
    {
        public string xml { get; set; }
        public JObject settings { get; set; }

        /// <summary>
        /// Who: role ids, user ids and, for a task, the instance's initiator.
        /// </summary>
        public class People
        {
            public List<int> roles { get; set; } = new List<int>();
            public List<int> users { get; set; } = new List<int>();
            public bool initiator { get; set; }
        }

        public class Condition
        {
            public string field { get; set; }
            public string op { get; set; } = "=";
            public string value { get; set; }
        }

        /// <summary>
        /// The model of a JSON text; null for none.
        /// </summary>
        public static ProcessModel Parse(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<ProcessModel>(model);
            }
            catch (JsonException e)
            {
                throw new BLL.Process.UserErrorException("مدل گردش کار نامعتبر است: " + e.Message);
            }
        }

        /// <summary>
        /// The settings of an element (or of "main_process"); an empty object when it has none.
        /// </summary>
        public JObject Settings(string id)
        {
            return settings?[id ?? ""] as JObject ?? new JObject();
        }

        public int form => Settings("main_process")["form"]?.ToObject<int?>() ?? 0;

        public People initiators => Settings("main_process")["initiators"]?.ToObject<People>() ?? new People();

        /// <summary>
        /// Whom a task is assigned to; the initiator when the task names no one.
        /// </summary>
        public People Assignees(string taskId)
        {
            var p = Settings(taskId)["assignees"]?.ToObject<People>();
            if (p == null || (!p.initiator && !p.roles.Any() && !p.users.Any()))
                return new People { initiator = true };
            return p;
        }

        public bool Flag(string id, string name, bool byDefault)
        {
            return Settings(id)[name]?.ToObject<bool?>() ?? byDefault;
        }

        public Condition ConditionOf(string flowId)
        {
            return Settings(flowId)["condition"]?.ToObject<Condition>();
        }
    }
}
