using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace Web.api
{
    public partial class ChartsController : ApiController
    {
        /// <summary>
        /// A new file name under ~/tmp for an upload of a user (kind tells what it is).
        /// </summary>
        public static string getFileName(string username, string kind)
        {
            var folder = System.Web.Hosting.HostingEnvironment.MapPath("~/tmp");
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, Path.GetFileName($"{username}-{kind}-{Guid.NewGuid()}"));
        }

        /// <summary>
        /// Points an imported chart at the sources it was routed to: each [id{old}] of its
        /// formulas and settings becomes [id{new}], and so does "datasourceId".
        /// </summary>
        private void replace(ChartExportModel chart)
        {
            foreach (var ds in chart.Datasources ?? new System.Collections.Generic.List<DatasourceInfo>())
            {
                if (ds.oldId == ds.id)
                    continue;
                string swap(string text) => text == null ? null : Regex.Replace(Regex.Replace(text,
                    @"\[id" + ds.oldId + @"\]", "[id" + ds.id + "]"),
                    "\"datasourceId\":\"?" + ds.oldId + "\"?", "\"datasourceId\":" + ds.id);
                chart.Hierarchies = swap(chart.Hierarchies);
                chart.SeriesLevel = swap(chart.SeriesLevel);
                chart.Provisions = swap(chart.Provisions);
                chart.Detail = swap(chart.Detail);
            }
        }
    }
}
