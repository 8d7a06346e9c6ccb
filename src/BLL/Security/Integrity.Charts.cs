using System;
using BLL.Log;
using BLL.Process;
using EDMs;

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
        /// The sign of a chart, for callers that name its type.
        /// </summary>
        public string CalcSign<T>(T row) where T : tbl_Charts
        {
            return CalcSign((tbl_Charts)row);
        }

        /// <summary>
        /// True when the chart's Sign matches; a mismatch is logged.
        /// </summary>
        public bool CheckSign(tbl_Charts chart, LogManager.RouteInfo routeInfo)
        {
            return CheckSign(chart.Sign, CalcSign(chart), "tbl_Charts", chart.Name, routeInfo);
        }
    }
}
