using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BLL.Log;
using BLL.Security;

namespace BLL.Process
{
    /// <summary>
    /// Reads the people of a directory server (Active Directory, over LDAP) for import as users.
    /// </summary>
    public static class ActiveDirectoryHelper
    {
        /// <summary>
        /// A directory query (server, search root, and the account it signs in with as user and
        /// pass), or one person to import (user the account name, pass the display name).
        /// </summary>
        public class Model
        {
            public string server { get; set; }
            public string container { get; set; }
            public bool ssl { get; set; }
            public string approveHash { get; set; }
            public string user { get; set; }
            public string pass { get; set; }
            public bool @readonly { get; set; }
        }

        /// <summary>
        /// Each person under the search root as { display name, account name }.
        /// </summary>
        public static List<string[]> UserList(Model model, LogManager.RouteInfo routeInfo)
        {
            return Search(model, "LDAP://" + model.server + (string.IsNullOrEmpty(model.container) ? "" : "/" + model.container), AuthenticationTypes.Secure, routeInfo);
        }

        /// <summary>
        /// As UserList over LDAPS (port 636). The server's certificate is handed back in cert; a
        /// certificate that fails CertificateTools.Validate (with the model's approved hash)
        /// stops the query.
        /// </summary>
        public static List<string[]> UserListSsl(Model model, out X509Certificate2 cert, LogManager.RouteInfo routeInfo)
        {
            X509Certificate2 presented = null;
            var valid = false;
            using (var tcp = new TcpClient(model.server, 636))
            using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, chain, errors) =>
            {
                valid = CertificateTools.Validate(c, ref presented, model.server, model.approveHash, routeInfo, "ActiveDirectory", null);
                return true;
            }))
                ssl.AuthenticateAsClient(model.server);
            cert = presented;
            if (!valid)
                throw new SolmerioException("گواهی نامعتبر", "گواهی سرور اکتیو دایرکتوری تایید نشده است");
            return Search(model, "LDAP://" + model.server + ":636/" + model.container, AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer, routeInfo);
        }

        private static List<string[]> Search(Model model, string path, AuthenticationTypes type, LogManager.RouteInfo routeInfo)
        {
            var users = new List<string[]>();
            using (var root = new DirectoryEntry(path, model.user, model.pass, type))
            using (var searcher = new DirectorySearcher(root, "(&(objectClass=user)(objectCategory=person))", new[] { "displayName", "sAMAccountName" }))
            using (var results = searcher.FindAll())
                foreach (SearchResult r in results)
                    if (r.Properties["sAMAccountName"].Count > 0)
                        users.Add(new[] { r.Properties["displayName"].Count > 0 ? (string)r.Properties["displayName"][0] : "", (string)r.Properties["sAMAccountName"][0] });
            LogManager.Instance.Log(routeInfo, "ActiveDirectory", "UserList", "Ok", model.server, users.Count.ToString());
            return users;
        }
    }
}
