using System.Collections.Generic;
using System.Threading.Tasks;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Charts of sources kept as a pivot model; their rows are in the source's table as well.
    /// </summary>
    public static class TableFromPivotDax
    {
        /// <summary>
        /// The smallest and largest value of a formula over the rows the filters leave.
        /// </summary>
        public static Task<List<string>> getMinMax(UsersProperty column, List<UsersProperty> filters)
        {
            return DataProvider.TableForm.TableFromPivot.getMinMax(column, filters);
        }
    }
}
