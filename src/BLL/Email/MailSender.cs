using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using BLL.Log;
using BLL.Process;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Email
{
    /// <summary>
    /// Sends mail through the mail server saved in the settings (tbl_Settings.Mail, see MailModel).
    /// </summary>
    public static class MailSender
    {
        /// <summary>
        /// Mails the text to the addresses, with a file attached when one is given (named after
        /// attachmentName, a path or a name). The sender is the server's username when it is an
        /// address, else "dashboard@" the server. Throws when no mail server is saved or the
        /// server refuses.
        /// </summary>
        public static void Send(List<string> to, string subject, string body, string attachmentName, byte[] attachment, LogManager.RouteInfo routeInfo)
        {
            MailModel server;
            using (var db = new DashboardAppDataEntities())
                server = JsonConvert.DeserializeObject<MailModel>(Settings.GetSettings(db).Mail ?? "null");
            if (string.IsNullOrEmpty(server?.host))
                throw new UserErrorException("سرور ایمیل در تنظیمات مشخص نشده است");
            var password = string.IsNullOrEmpty(server.password) ? null : Obfuscator.DeObfuscate(server.password, routeInfo);
            var from = server.username != null && server.username.Contains("@") ? server.username : "dashboard@" + server.host;

            using (var message = new MailMessage { From = new MailAddress(from), Subject = subject ?? "", Body = body ?? "", SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 })
            using (var client = new SmtpClient(server.host, server.port) { EnableSsl = server.ssl, Timeout = server.timeout > 0 ? server.timeout : 10000 })
            {
                to.ForEach(message.To.Add);
                if (attachment != null)
                    message.Attachments.Add(new Attachment(new MemoryStream(attachment), Path.GetFileName(attachmentName ?? "data.xlsx"),
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
                if (!string.IsNullOrEmpty(server.username))
                    client.Credentials = new NetworkCredential(server.username, password);
                client.Send(message);
            }
            LogManager.Instance.Log(routeInfo, "Email", "Send", "Ok", string.Join(", ", to), subject);
        }
    }
}
