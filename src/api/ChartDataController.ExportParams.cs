/*
 * Serves a chart export over the API after checking the license, the chart's export flag and its
 * key, then maps the caller's named filters onto the chart's configured export parameters and
 * passes them to exportImpl.
 */
using BLL.ApplicationLicense;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Web.api
{
    public partial class ChartDataController : ApiController
    {
        [ActionName("ExportParams")]
        public async Task<HttpResponseMessage> Export(ExportModel model)
        {
            if (!ClientLicenseManager.GetInstance(false).License.Api)
            {
                throw new UserErrorException("نسخه\u200Cای از داشبورد صدف که شما استفاده می\u200Cکنید شامل این امکان نمی\u200Cباشد. لطفا نسخه\u200Cهای کامل\u200Cتر برنامه را تهیه کنید.");
            }
            LogManager.RouteInfo routeInfo = LogManager.GetRouteInfo(this);
            ChartInfo chartInfo = ChartInfo.GetChartInfo(model.id);
            if (!chartInfo.ExportApi)
            {
                throw new UserErrorException("امکان ارائه خروجی از این نمودار نیست.");
            }
            // The supplied key must match the chart's stored API key exactly, using an ordinal,
            // case-sensitive comparison.
            if (!chartInfo.apiKey.Equals(model.key))
            {
                throw new UserErrorException("آدرس وارد شده معتبر نمی\u200Cباشد.");
            }
            ChartDetail chartDetail = JsonConvert.DeserializeObject<ChartDetail>(chartInfo.Detail);
            // Null filter entries are dropped so name lookups below skip them; a null list stays
            // null.
            model.filters = model.filters?.Where(m => m != null).ToList();
            // Each export parameter takes the first filter with its name, and is dropped if that
            // filter has no values. Each of its columns then yields one property: column formula,
            // filter values, parameter type. A parameter with two columns gives two properties.
            List<UsersProperty> userInfo = chartDetail?.chartProp?.info?.exportApiParams?.Select(m => new { param = m, filter = model.filters?.FirstOrDefault(f => f?.name == m.name) }).Where(m => m.filter?.values?.Count > 0).Select(m => m.param.columns.Select(c => new { formula = c.formula, values = m.filter.values, type = m.param.type })).SelectMany(m => m).Select(m => new UsersProperty()
            {
                Key = m.formula,
                Value = m.values,
                ValuesType = m.type
            }).Where(m => !string.IsNullOrEmpty(m.Key)).ToList();
            return await exportImpl(chartInfo, routeInfo, userInfo, model.type);
        }
    }
}
