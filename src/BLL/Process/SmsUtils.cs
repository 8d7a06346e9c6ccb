using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using BLL.Log;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// Sends SMS through the HTTP gateway named by appSettings "SmsUrl".
    /// </summary>
    public static class SmsUtils
    {
        /// <summary>
        /// Posts the numbers (comma separated, "to") and the text ("text") to the gateway as a
        /// form; true when it answers with success.
        /// </summary>
        public static bool SendSms(List<string> numbers, string text, LogManager.RouteInfo routeInfo, bool log = true)
        {
            var url = ConfigurationManager.AppSettings["SmsUrl"];
            bool ok = false;
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    using (var client = new WebClient())
                        client.UploadValues(url, new NameValueCollection { { "to", string.Join(",", numbers) }, { "text", text } });
                    ok = true;
                }
                catch (WebException ex)
                {
                    Debugger.LogException(ex);
                }
            }
            if (log)
                LogManager.Instance.Log(routeInfo, "SMS", "Send", ok ? "Ok" : "Failed", null, JsonConvert.SerializeObject(new { numbers }));
            return ok;
        }
    }
}
