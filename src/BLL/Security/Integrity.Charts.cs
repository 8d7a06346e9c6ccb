using System;
using BLL.Log;
using BLL.Process;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Security
{
    public partial class Integrity
    {
        /// <summary>
        /// What is done with a chart whose Sign doesn't match (GeneralSetting.integrityFailActions).
        /// </summary>
        public static class INTEGRITY_FAIL_ACTION
        {
            /// <summary>
            /// The chart is not drawn.
            /// </summary>
            public const GeneralSetting.IntegrityFailActions NO_DRAW = GeneralSetting.IntegrityFailActions.NoDraw;
        }

        /// <summary>
        /// Base64 SHA-256 of a chart's Name|Type|IsCustom|Detail|Hierarchies|SeriesLevel|Provisions|CubeName|PackageId|OwnerUser|ExportApi.
        /// </summary>
        public string CalcSign(tbl_Charts chart)
        {
            return Hash(chart.Name, chart.Type, chart.IsCustom, chart.Detail, chart.Hierarchies, chart.SeriesLevel,
                chart.Provisions, chart.CubeName, chart.PackageId, chart.OwnerUser, chart.ExportApi);
        }

        /// <summary>
        /// The sign of a row of a kind that has one (a user, data source or chart); otherwise of
        /// the row's JSON.
        /// </summary>
        public string CalcSign<T>(T row)
        {
            switch (row)
            {
                case tbl_Charts chart: return CalcSign(chart);
                case tbl_DataSources ds: return CalcSign(ds);
                case security_Users user: return CalcSign(user);
            }
            return Hash(JsonConvert.SerializeObject(row));
        }

        /// <summary>
        /// True when the chart's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(tbl_Charts chart, LogManager.RouteInfo routeInfo)
        {
            var valid = chart.Sign == CalcSign(chart);
            if (!valid)
                LogManager.Instance.Log(routeInfo, "Integrity", "CheckSign", "Failed", "tbl_Charts", chart.Name);
            return valid;
        }
    }
}
