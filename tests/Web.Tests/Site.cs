/*
 * Shared helpers the tests use to reach the running site and its database: clients that keep
 * cookies and never follow redirects, a form sign-in, JSON post and get wrappers, and a
 * single-value SQL query. Every helper blocks on .Result, so tests run synchronously, and a failed
 * request surfaces as an AggregateException.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Web.Tests
{
    /// <summary>
    /// The program as host/start.sh runs it: nginx on 127.0.0.1:8080 and its database on the
    /// SQL Server replacement.
    /// </summary>
    public static class Site
    {
        public const string BaseUrl = "http://127.0.0.1:8080/";

        /// <summary>
        /// The repository root: the working folder of the running program (host/start.sh).
        /// </summary>
        public static readonly string Root = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(new System.Uri(typeof(Site).Assembly.CodeBase).LocalPath), "..", "..", ".."));

        public static HttpClient Client(CookieContainer cookies = null)
        {
            // Redirects stay unfollowed so callers see each 302 and its Location; with no
            // container given, a fresh one still lets this client keep its own sign-in cookie.
            var handler = new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), AllowAutoRedirect = false };
            return new HttpClient(handler) { BaseAddress = new System.Uri(BaseUrl) };
        }

        /// <summary>
        /// A client signed in through the login page.
        /// </summary>
        public static HttpClient SignIn(string username, string password)
        {
            var client = Client();
            var login = client.PostAsync("Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "username", username }, { "password", password }, { "ReturnUrl", "/Profile/Index" }
            })).Result;
            // Only a redirect counts as success, since a refused login answers 200 with the form.
            if (login.StatusCode != HttpStatusCode.Found)
                throw new System.Exception("sign-in failed for " + username);
            return client;
        }

        /// <summary>
        /// Posts body as JSON; the answer's status and its JSON (null when empty).
        /// </summary>
        public static JToken Post(HttpClient client, string url, object body, out HttpStatusCode status)
        {
            var response = client.PostAsync(url, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
            status = response.StatusCode;
            var text = response.Content.ReadAsStringAsync().Result;
            // An empty reply, such as a 204, comes back as null instead of failing to parse.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        public static JToken Get(HttpClient client, string url, out HttpStatusCode status)
        {
            var response = client.GetAsync(url).Result;
            status = response.StatusCode;
            var text = response.Content.ReadAsStringAsync().Result;
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        public static object Scalar(string sql, params SqlParameter[] parameters)
        {
            // Opens a new connection for each call; ExecuteScalar returns the first column of the
            // first row, or null when there is no result, as with an insert.
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["DashboardAppDataEntities"].ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
