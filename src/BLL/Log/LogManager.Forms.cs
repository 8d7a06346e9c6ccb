using System.Threading.Tasks;
using System.Web.Http;

namespace BLL.Log
{
    public partial class LogManager
    {
        /// <summary>
        /// Logs an operation (function) on a kind of record (table) with its result (type), the
        /// record's id and the record itself (object2: text, or an object written as JSON).
        /// </summary>
        public Task Log(ApiController api, string table, string function, string type, string entityId, object object2)
        {
            return LogAsync(GetRouteInfo(api), table, function, type, entityId,
                object2 as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(object2));
        }
    }
}
