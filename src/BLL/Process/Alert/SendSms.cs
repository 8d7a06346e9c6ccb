/*
 * Builds an alert's SMS result model and, unless it is a preview, sends the alert text to the
 * recipients' mobile numbers.
 */
using System.Collections.Generic;
using System.Linq;
using BLL.Log;
using EDMs;

namespace BLL.Process.Alert
{
    /// <summary>
    /// Sends an alert's message by SMS to the users' mobile numbers.
    /// </summary>
    public class SendSms : AlertAction
    {
        public override AlertResultModel Act(AlertInfo alert, List<AlertResultRow> rows, tbl_Charts chart, string format, List<string> filterList,
            List<string> lastRefresh, bool isPreview, List<security_Users> users, LogManager.RouteInfo routeInfo)
        {
            // Null users means no recipients. Blank numbers are dropped and duplicates removed, so
            // a number shared by two users gets one message.
            var numbers = (users ?? new List<security_Users>()).Select(u => u.Mobile).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToList();
            var model = Model("sms", alert, Text(alert, rows, chart, format, filterList, lastRefresh), numbers);
            // A preview, or an empty number list, returns the model with its text but sends
            // nothing.
            if (!isPreview && numbers.Count > 0)
                model.sent = SmsUtils.SendSms(numbers, model.text, routeInfo);
            return model;
        }
    }
}
