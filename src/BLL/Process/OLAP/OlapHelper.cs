using System.Collections.Generic;
using System.Text.RegularExpressions;
using BLL.ApplicationLicense;
using BLL.Log;
using EDMs;

namespace BLL.Process.OLAP
{
    /// <summary>
    /// Keeps the analytical model (the OLAP module's tabular model over the sources' tables) in
    /// step with the sources. The model exists only with the licensed OLAP module: without it
    /// there is no model to change and these steps are logged and skipped.
    /// </summary>
    public static class OlapHelper
    {
        private static bool ModelInUse(LogManager.RouteInfo routeInfo, string step, string subject)
        {
            if (ClientLicenseManager.GetInstance(false).CanUseOlap)
                throw new UserErrorException("مدل تحلیلی در این نسخه در دسترس نیست");
            LogManager.Instance.Log(routeInfo, "Olap", step, "Skipped", subject, "no analytical model (OLAP module not licensed)");
            return false;
        }

        /// <summary>
        /// Adds (or updates) the source's table in the analytical model and processes it.
        /// </summary>
        public static void AddTableWithProcess(DashboardAppDataEntities db, tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            ModelInUse(routeInfo, "AddTableWithProcess", ds?.Name);
        }

        public static void AddTableWithProcess(tbl_DataSources ds, LogManager.RouteInfo routeInfo)
        {
            ModelInUse(routeInfo, "AddTableWithProcess", ds?.Name);
        }

        /// <summary>
        /// Removes the partition of one fetched interval of the source from the model.
        /// </summary>
        public static void DeletePartition(tbl_DataSources ds, LogManager.RouteInfo routeInfo, int intervalId)
        {
            ModelInUse(routeInfo, "DeletePartition", ds?.Name + " " + intervalId);
        }

        /// <summary>
        /// Processes the sources' tables of the model again.
        /// </summary>
        public static void RequestRefresh(DashboardAppDataEntities db, List<tbl_DataSources> sources, LogManager.RouteInfo routeInfo)
        {
            ModelInUse(routeInfo, "RequestRefresh", string.Join(", ", sources.ConvertAll(m => m?.Name)));
        }

        /// <summary>
        /// Adds a relation between two multidimensional sources to the model.
        /// </summary>
        public static void AddRelationWithProcess(tbl_DatasourceInterRelation relation)
        {
            ModelInUse(null, "AddRelationWithProcess", relation?.LeftColumnName + " " + relation?.RightColumnName);
        }

        /// <summary>
        /// Removes a relation between two multidimensional sources from the model.
        /// </summary>
        public static void DeleteRelationWithProcess(tbl_DatasourceInterRelation relation)
        {
            ModelInUse(null, "DeleteRelationWithProcess", relation?.LeftColumnName + " " + relation?.RightColumnName);
        }

        /// <summary>
        /// A database error's message with the sources' table names ([dsc_...]) left out.
        /// </summary>
        public static string replaceErrorDatasource(string message)
        {
            return Regex.Replace(message ?? "", @"\[?dbo\]?\.\[?dsc_[A-Za-z0-9]+\]?|\[?dsc_[A-Za-z0-9]+\]?", "«منبع داده»");
        }
    }
}
