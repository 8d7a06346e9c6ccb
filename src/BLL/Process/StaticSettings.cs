using System;
using System.Web.Hosting;

namespace BLL.Process
{
    /// <summary>
    /// Where the program runs.
    /// </summary>
    public static class StaticSettings
    {
        /// <summary>
        /// The web site's root folder.
        /// </summary>
        public static string ServerRootPath => HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
    }
}
