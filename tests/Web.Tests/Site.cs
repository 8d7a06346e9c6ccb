using System.Configuration;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;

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
            var handler = new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer(), AllowAutoRedirect = false };
            return new HttpClient(handler) { BaseAddress = new System.Uri(BaseUrl) };
        }

        public static object Scalar(string sql, params SqlParameter[] parameters)
        {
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
