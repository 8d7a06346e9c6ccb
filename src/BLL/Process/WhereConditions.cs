using System.Collections.Generic;
using System.Threading.Tasks;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Filters (a formula and its values) as SQL conditions.
    /// </summary>
    public static class WhereConditions
    {
        /// <summary>
        /// The filter as one SQL condition on its formula; its parameters are added to expParam.
        /// </summary>
        public static async Task<string> GetMdxWhereConditionsAsync(this UsersProperty property, List<string[]> expParam)
        {
            return (await GetTableResult.GetUserPropertyCondition(property, expParam, key: property.Key)).where;
        }
    }
}
