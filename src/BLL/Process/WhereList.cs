using System.Collections.Generic;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// A filter on a level of other sources than those of a chart, and those sources.
    /// </summary>
    public class WhereList
    {
        public UsersProperty WhereExpression { get; set; }
        public List<int> innerDatasources { get; set; }
    }
}
