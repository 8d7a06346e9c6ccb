using System.Collections.Generic;

namespace BLL.Security
{
    public static class Users
    {
        /// <summary>
        /// API paths (controller, action; lower case) that are posted without an anti-forgery
        /// token: the anonymous sign-in, demo and export calls.
        /// </summary>
        public static readonly List<string[]> whitePaths = new List<string[]>
        {
            new[] { "account", "login" },
            new[] { "account", "loginbyauthin" },
            new[] { "chartdata", "export" },
            new[] { "demo", "createdemouser" }
        };
    }
}
