using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BLL.Log;
using BLL.Process.DataProvider;
using BLL.Security;
using EDMs;

namespace BLL.Process.Alert
{
    /// <summary>
    /// Contacts of alerts that are taken from the data.
    /// </summary>
    public static class AlertUtils
    {
        /// <summary>
        /// A set of members of the chart's dimensions (captions, as dimInfo: Key the dimension,
        /// Value the member) and the users it reaches.
        /// </summary>
        public class Contact
        {
            public List<UsersProperty> dimInfo { get; set; }
            public List<security_Users> users { get; set; }
            public List<string> captions { get; set; }
        }

        /// <summary>
        /// For each distinct set of members of the dimensions chartCaptionsColumn among the
        /// chart's rows, the users whose user variables of those names hold the members.
        /// </summary>
        public static Task<List<Contact>> GetContacts(AlertInfo alert, string username, List<DimensionInfo> matrix, LogManager.RouteInfo routeInfo, List<string> dimNames)
        {
            var columns = alert.chartCaptionsColumn ?? new List<string>();
            var indexes = columns.Select(c => dimNames.IndexOf(c)).ToList();
            using (var db = new DashboardAppDataEntities())
            {
                var users = db.security_Users.ToList().Select(u => new
                {
                    user = u,
                    props = Users.GetUserProperties(u, false)
                }).ToList();
                var contacts = (matrix ?? new List<DimensionInfo>())
                    .Select(row => indexes.Select(i => i >= 0 && i < row.captions.Count ? row.captions[i] : null).ToList())
                    .GroupBy(captions => string.Join("\u0001", captions)).Select(g => g.First())
                    .Select(captions => new Contact
                    {
                        captions = captions,
                        dimInfo = columns.Select((c, i) => new UsersProperty { Key = c, Caption = c, Value = new List<string> { captions[i] } }).ToList(),
                        users = users.Where(u => columns.Select((c, i) => u.props.Any(p => p.Key == c && (p.Value?.Contains(captions[i]) ?? false))).All(b => b))
                            .Select(u => u.user).ToList()
                    }).Where(c => c.users.Count > 0).ToList();
                return Task.FromResult(contacts);
            }
        }
    }
}
