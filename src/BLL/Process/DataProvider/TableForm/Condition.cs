using System.Collections.Generic;

namespace BLL.Process.DataProvider.TableForm
{
    /// <summary>
    /// A filter condition: pairs of column formula and value.
    /// </summary>
    public class Condition
    {
        public List<string[]> Parameters { get; set; } = new List<string[]>();
    }
}
