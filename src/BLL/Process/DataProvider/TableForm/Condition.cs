using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// A filter as SQL: its conditions (list) joined by op ("and"/"or"), and the values its
    /// parameters take (Parameters: name, value, and "float" for numbers).
    /// </summary>
    public class Condition
    {
        public string op { get; set; } = "and";
        public List<string> list { get; set; } = new List<string>();
        public List<string[]> Parameters { get; set; } = new List<string[]>();

        /// <summary>
        /// The conditions as one SQL condition (empty when there are none).
        /// </summary>
        public string where => list.Count == 0 ? "" : "(" + string.Join(" " + op + " ", list) + ")";

        /// <summary>
        /// A condition is also awaited where callers treat working it out as asynchronous; it is
        /// already complete.
        /// </summary>
        public TaskAwaiter<Condition> GetAwaiter()
        {
            return Task.FromResult(this).GetAwaiter();
        }
    }
}
