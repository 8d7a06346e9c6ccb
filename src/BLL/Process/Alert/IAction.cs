using System.Collections.Generic;
using System.Linq;
using System.Text;
using BLL.Log;
using EDMs;

namespace BLL.Process.Alert
{
    /// <summary>
    /// How an alert's message goes out (SendSms, SendEmail).
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Writes the message of the rows and, unless it is a preview, sends it to the users.
        /// </summary>
        AlertResultModel Act(AlertInfo alert, List<AlertResultRow> rows, tbl_Charts chart, string format, List<string> filterList,
            List<string> lastRefresh, bool isPreview, List<security_Users> users, LogManager.RouteInfo routeInfo);
    }

    /// <summary>
    /// The text both kinds of message carry.
    /// </summary>
    public abstract class AlertAction : IAction
    {
        public abstract AlertResultModel Act(AlertInfo alert, List<AlertResultRow> rows, tbl_Charts chart, string format, List<string> filterList,
            List<string> lastRefresh, bool isPreview, List<security_Users> users, LogManager.RouteInfo routeInfo);

        /// <summary>
        /// The alert's title (the chart's name when it has none), a line per row in the format,
        /// the filters the data was read with and when its sources were last refreshed.
        /// </summary>
        protected static string Text(AlertInfo alert, List<AlertResultRow> rows, tbl_Charts chart, string format, List<string> filterList, List<string> lastRefresh)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.IsNullOrEmpty(alert.title) ? chart?.Name : alert.title);
            foreach (var row in rows ?? new List<AlertResultRow>())
                sb.AppendLine(row.ToString(format));
            var filters = (filterList ?? new List<string>()).Where(f => !string.IsNullOrEmpty(f)).ToList();
            if (filters.Count > 0)
                sb.AppendLine("فیلترها: " + string.Join("، ", filters));
            foreach (var refresh in lastRefresh ?? new List<string>())
                sb.AppendLine("به‌روزرسانی: " + refresh);
            return sb.ToString().TrimEnd();
        }

        protected static AlertResultModel Model(string type, AlertInfo alert, string text, List<string> recipients)
        {
            return new AlertResultModel { type = type, title = alert.title, text = text, recipients = recipients };
        }
    }
}
