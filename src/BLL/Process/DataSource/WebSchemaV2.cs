/*
 * Fetches a web service's answer over HTTP and turns it into a DataTable. GetDataTable makes one
 * Call per page, and each Call fills the interval and paging placeholders into the URL and body
 * through Fill. Parse turns the answer text into name-to-token rows according to the model's type.
 * ToTable then types and fills the columns from all pages' rows together. The model, interval
 * request, username and route info are set once at construction and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using BLL.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.Process.DataSource
{
    /// <summary>
    /// Calls a web-service source's URL and reads its answer into rows: JSON (an array of
    /// objects at path, or one object), XML (the elements at path), CSV, or WFS (GeoJSON
    /// features: their properties and geometry). @{from}/@{to} of an interval and
    /// @{offset}/@{limit} of paging are put into the URL and body.
    /// </summary>
    public class WebSchemaV2
    {
        private readonly WebResourceModel model;
        private readonly IntervalFetchParameter request;
        private readonly string username;
        private readonly LogManager.RouteInfo routeInfo;

        public WebSchemaV2(WebResourceModel model, IntervalFetchParameter request, string username, LogManager.RouteInfo routeInfo)
        {
            this.model = model;
            this.request = request;
            this.username = username;
            this.routeInfo = routeInfo;
        }

        /// <summary>
        /// The rows of the answer; with paging, every page (only the first for a test).
        /// </summary>
        public async Task<DataTable> GetDataTable(bool allPages = true, bool test = false)
        {
            // Paging applies only when the loop exists and is enabled; otherwise one call is made.
            var loop = model.fetchLoop?.enable == true ? model.fetchLoop : null;
            var rows = new List<Dictionary<string, JToken>>();
            // A test or a single-page request fetches one page even when paging is on.
            var pages = loop == null ? 1 : (test || !allPages ? 1 : loop.maxPages);
            for (int page = 0; page < pages; page++)
            {
                var text = await Call(page, loop);
                var part = Parse(text);
                rows.AddRange(part);
                // A page shorter than limit is taken as the last. With limit 100 and maxPages 5,
                // pages of 100, 100 and 40 rows stop after the third, giving 240 rows.
                if (loop == null || part.Count < loop.limit)
                    break;
            }
            return ToTable(rows);
        }

        private string Fill(string text, int page, FetchLoopModel loop)
        {
            if (text == null)
                return null;
            // The interval's patterns are replaced before the paging ones, in both the URL and the
            // body.
            if (request != null)
                text = request.replacePatterns(text);
            if (loop != null)
                text = loop.replacePatterns(text, page);
            return text;
        }

        private async Task<string> Call(int page, FetchLoopModel loop)
        {
            // A URL that is empty, or not absolute after filling, raises a user error before any
            // request is sent.
            if (string.IsNullOrEmpty(model.url) || !Uri.TryCreate(Fill(model.url, page, loop), UriKind.Absolute, out var uri))
                throw new UserErrorException("نشانی وب سرویس معتبر نیست");
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                var message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(model.method) ? "GET" : model.method.ToUpperInvariant()), uri);
                // Credentials are sent as Basic authentication of username:password, UTF-8 and
                // Base64 encoded; with no username, none are sent.
                if (!string.IsNullOrEmpty(model.username))
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(model.username + ":" + model.password)));
                foreach (var h in model.headers ?? new Dictionary<string, string>())
                    message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // The body is sent only for methods other than GET, with content type
                // application/json unless one is set.
                if (!string.IsNullOrEmpty(model.body) && message.Method != HttpMethod.Get)
                    message.Content = new StringContent(Fill(model.body, page, loop), Encoding.UTF8, string.IsNullOrEmpty(model.contentType) ? "application/json" : model.contentType);
                var response = await client.SendAsync(message);
                var text = await response.Content.ReadAsStringAsync();
                // A failing status raises a user error carrying the status code and at most the
                // first 200 characters of the answer.
                if (!response.IsSuccessStatusCode)
                    throw new UserErrorException("وب سرویس پاسخ " + (int)response.StatusCode + " داد: " + (text.Length > 200 ? text.Substring(0, 200) : text));
                // Only successful calls are logged, with the path, the user and the answer's
                // length, but not its content.
                await LogManager.Instance.Log(routeInfo, "WebResource", "Call", "Ok", uri.AbsolutePath, JsonConvert.SerializeObject(new { username, length = text.Length }));
                return text;
            }
        }

        private List<Dictionary<string, JToken>> Parse(string text)
        {
            var type = (model.type ?? "JSON").ToUpperInvariant();
            if (type == "CSV")
            {
                var lines = DataSources.GetListOfCsvString(text);
                if (lines.Count == 0)
                    return new List<Dictionary<string, JToken>>();
                var head = lines[0];
                return lines.Skip(1).Select(l => head.Select((h, i) => new { h, v = i < l.Count ? l[i] : null })
                    .GroupBy(m => m.h).ToDictionary(g => g.Key, g => (JToken)new JValue(g.First().v))).ToList();
            }
            if (type == "XML")
            {
                var doc = XDocument.Parse(text);
                IEnumerable<XElement> items = new[] { doc.Root };
                // For XML, each dot-separated step of path moves to the child elements with that
                // local name, starting from the root; with no path, the root's own children are
                // the rows.
                foreach (var step in (model.path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                    items = items.SelectMany(e => e.Elements().Where(x => x.Name.LocalName == step));
                if (string.IsNullOrEmpty(model.path))
                    items = doc.Root.Elements();
                return items.Select(e =>
                {
                    // Attributes become fields first, and child elements then overwrite any field
                    // of the same name; a child that has children of its own is kept as its
                    // unformatted XML text.
                    var row = e.Attributes().ToDictionary(a => a.Name.LocalName, a => (JToken)new JValue(a.Value));
                    foreach (var c in e.Elements())
                        row[c.Name.LocalName] = new JValue(c.HasElements ? c.ToString(SaveOptions.DisableFormatting) : c.Value);
                    return row;
                }).ToList();
            }
            JToken token;
            try { token = JToken.Parse(text); }
            catch (JsonReaderException e) { throw new UserErrorException("پاسخ وب سرویس JSON نیست: " + e.Message); }
            var path = model.path;
            // WFS answers default to the GeoJSON features array when no path is given.
            if (type == "WFS" && string.IsNullOrEmpty(path))
                path = "features";
            foreach (var step in (path ?? "").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                token = token?[step];
            if (token == null)
                throw new UserErrorException("مسیر «" + path + "» در پاسخ وب سرویس نیست");
            // An array gives one row per item; any other token gives a single row.
            var list = token is JArray array ? array.ToList() : new List<JToken> { token };
            return list.Select(item =>
            {
                // Each WFS feature's properties are flattened and its whole geometry is kept as
                // compact JSON text; an item that is not an object becomes a single field named
                // value.
                var row = new Dictionary<string, JToken>();
                if (type == "WFS" && item is JObject f)
                {
                    foreach (var p in (f["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        row[p.Name] = p.Value;
                    row["geometry"] = new JValue(f["geometry"]?.ToString(Formatting.None));
                }
                else if (item is JObject o)
                    foreach (var p in o.Properties())
                        row[p.Name] = p.Value;
                else
                    row["value"] = item;
                return row;
            }).ToList();
        }

        /// <summary>
        /// One column per name met in any row, typed integer, number, boolean or text by its values.
        /// </summary>
        private static DataTable ToTable(List<Dictionary<string, JToken>> rows)
        {
            var table = new DataTable();
            var names = rows.SelectMany(r => r.Keys).Distinct().ToList();
            foreach (var name in names)
            {
                var kinds = rows.Select(r => r.TryGetValue(name, out var v) ? v : null)
                    .Where(v => v != null && v.Type != JTokenType.Null).Select(v => v.Type).Distinct().ToList();
                // All integers give long, integers mixed with floats give double, and all booleans
                // give bool; any other mix, or a column with no non-null value, gives string. For
                // example, 1 and 2.5 give double, while 1 and "x" give string.
                var type = kinds.Count > 0 && kinds.All(k => k == JTokenType.Integer) ? typeof(long)
                    : kinds.Count > 0 && kinds.All(k => k == JTokenType.Integer || k == JTokenType.Float) ? typeof(double)
                    : kinds.Count > 0 && kinds.All(k => k == JTokenType.Boolean) ? typeof(bool)
                    : typeof(string);
                table.Columns.Add(name, type);
            }
            foreach (var r in rows)
            {
                var row = table.NewRow();
                foreach (DataColumn c in table.Columns)
                {
                    // A field missing from a row, or null in it, is stored as DBNull. Text columns
                    // take scalars as invariant-culture strings and objects or arrays as compact
                    // JSON.
                    if (!r.TryGetValue(c.ColumnName, out var v) || v == null || v.Type == JTokenType.Null)
                        row[c] = DBNull.Value;
                    else if (c.DataType == typeof(string))
                        row[c] = v is JValue jv ? Convert.ToString(jv.Value, System.Globalization.CultureInfo.InvariantCulture) : v.ToString(Formatting.None);
                    else
                        row[c] = v.ToObject(c.DataType);
                }
                table.Rows.Add(row);
            }
            return table;
        }
    }
}
