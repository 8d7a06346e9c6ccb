using System.Collections.Generic;
using System.Linq;
using BLL.Email;
using BLL.Log;
using EDMs;

namespace BLL.Process.Alert
{
    /// <summary>
    /// Mails an alert's message to the users' addresses through the mail server of the
    /// settings, with the rows as an Excel file when one is set.
    /// </summary>
    public class SendEmail : AlertAction
    {
        private byte[] file;

        /// <summary>
        /// The Excel file (xlsx) of the rows sent with the mail.
        /// </summary>
        public void setData(byte[] file)
        {
            this.file = file;
        }

        public override AlertResultModel Act(AlertInfo alert, List<AlertResultRow> rows, tbl_Charts chart, string format, List<string> filterList,
            List<string> lastRefresh, bool isPreview, List<security_Users> users, LogManager.RouteInfo routeInfo)
        {
            var addresses = (users ?? new List<security_Users>()).Select(u => u.Email).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToList();
            var model = Model("email", alert, Text(alert, rows, chart, format, filterList, lastRefresh), addresses);
            if (!isPreview && addresses.Count > 0)
            {
                MailSender.Send(addresses, string.IsNullOrEmpty(alert.title) ? chart?.Name : alert.title, model.text,
                    file == null ? null : ExcelHelper.getName(chart?.Name ?? "alert"), file, routeInfo);
                model.sent = true;
            }
            return model;
        }
    }
}
