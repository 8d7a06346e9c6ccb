using System.Collections.Generic;
using BLL.Security;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// A user's variables as JSON, for the pages that filter by them.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The user's (by id or username) variables of a kind as a JSON list of UsersProperty:
        /// global variables (VariableTypes.GlobalFilter) or user variables.
        /// </summary>
        public static string getUserProps(string uid, int type)
        {
            var user = int.TryParse(uid, out var id) ? Users.getUserByUserId(id) : null;
            user = user ?? Users.getUserByUsername(uid);
            if (user == null)
                throw new UserErrorException("کاربر یافت نشد");
            var list = type == (int)VariableTypes.GlobalFilter
                ? Users.UsersDetail.GetUserGlobalVariables(user)
                : Users.GetUserProperties(user, true);
            return JsonConvert.SerializeObject(list ?? new List<UsersProperty>());
        }
    }
}
