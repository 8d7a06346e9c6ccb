using System.Collections.Generic;
using BLL.Log;
using BLL.Security;
using Newtonsoft.Json;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// How a web-service source is called and read, as kept in tbl_DataSources.Detail (its
    /// password obfuscated).
    /// </summary>
    public class WebResourceDetail
    {
        public string Url { get; set; }
        /// <summary>
        /// The answer's format: JSON (the default), XML, CSV or WFS (GeoJSON features).
        /// </summary>
        public string Type { get; set; }
        public string method { get; set; }
        /// <summary>
        /// Dot-separated path to the rows in the answer (e.g. "data.items"); empty for the whole answer.
        /// </summary>
        public string path { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string body { get; set; }
        public string contentType { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public IntervalFetchModel intervalFetch { get; set; }
        public FetchLoopModel fetchLoop { get; set; }

        public WebResourceDetail()
        {
        }

        public WebResourceDetail(WebResourceModel model)
        {
            Url = model.url;
            Type = model.type;
            method = model.method;
            path = model.path;
            username = model.username;
            password = model.password;
            body = model.body;
            contentType = model.contentType;
            headers = model.headers;
            ColumnStoreIndex = model.ColumnStoreIndex;
            intervalFetch = model.intervalFetch;
            fetchLoop = model.fetchLoop;
        }

        public string GetEncoded(LogManager.RouteInfo routeInfo)
        {
            var copy = (WebResourceDetail)MemberwiseClone();
            copy.password = Obfuscator.Obfuscate(password, routeInfo);
            return JsonConvert.SerializeObject(copy);
        }

        /// <summary>
        /// The detail of a stored text, its password in clear; an empty one for an empty text.
        /// </summary>
        public static WebResourceDetail Decode(string text, LogManager.RouteInfo routeInfo)
        {
            if (string.IsNullOrEmpty(text))
                return new WebResourceDetail();
            var detail = JsonConvert.DeserializeObject<WebResourceDetail>(text);
            detail.password = Obfuscator.DeObfuscate(detail.password, routeInfo);
            return detail;
        }
    }
}
