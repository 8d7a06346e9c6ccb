using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BLL.Log;
using BLL.Security;
using EDMs;
using Newtonsoft.Json;

namespace BLL.Process
{
    /// <summary>
    /// The program's one settings row (tbl_Settings).
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The settings row, tracked by db; a new database gets a row with no settings set on first use.
        /// </summary>
        public static tbl_Settings GetSettings(DashboardAppDataEntities db)
        {
            var settings = db.tbl_Settings.FirstOrDefault();
            if (settings == null)
            {
                settings = db.tbl_Settings.Add(new tbl_Settings { JsonProps = "{}" });
                db.SaveChanges();
            }
            return settings;
        }

        /// <summary>
        /// Checks the mail server without sending mail: connects, greets it (EHLO), switches to
        /// TLS (STARTTLS) when ssl is set and signs in (AUTH LOGIN) when a username is given; the
        /// password "********" stands for the stored one. A TLS certificate that fails validation
        /// is left in cert and throws SolmerioException of type 2; any other failure throws with
        /// the server's answer.
        /// </summary>
        public static void TestEmail(MailModel model, LogManager.RouteInfo routeInfo, out X509Certificate2 cert)
        {
            cert = null;
            var password = model.password;
            if (password == "********")
            {
                using (var db = new DashboardAppDataEntities())
                {
                    var stored = JsonConvert.DeserializeObject<MailModel>(GetSettings(db).Mail ?? "{}");
                    password = stored?.password == null ? null : Obfuscator.DeObfuscate(stored.password, routeInfo);
                }
            }
            var timeout = model.timeout > 0 ? model.timeout : 10000;
            using (var client = new TcpClient())
            {
                var connect = client.BeginConnect(model.host, model.port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(timeout))
                    throw new Exception("سرور ایمیل در زمان مقرر پاسخ نداد");
                client.EndConnect(connect);
                client.ReceiveTimeout = client.SendTimeout = timeout;
                Stream stream = client.GetStream();
                try
                {
                    Expect(stream, null, 220);
                    Expect(stream, "EHLO " + Environment.MachineName, 250);
                    if (model.ssl)
                    {
                        Expect(stream, "STARTTLS", 220);
                        X509Certificate2 presented = null;
                        var policyErrors = SslPolicyErrors.None;
                        var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) =>
                        {
                            presented = certificate == null ? null : new X509Certificate2(certificate);
                            policyErrors = errors;
                            return true;
                        });
                        ssl.AuthenticateAsClient(model.host);
                        stream = ssl;
                        if (policyErrors != SslPolicyErrors.None)
                        {
                            cert = presented;
                            throw new SolmerioException("گواهی سرور ایمیل معتبر نیست", policyErrors.ToString()) { type = 2 };
                        }
                        Expect(stream, "EHLO " + Environment.MachineName, 250);
                    }
                    if (!string.IsNullOrEmpty(model.username))
                    {
                        Expect(stream, "AUTH LOGIN", 334);
                        Expect(stream, Convert.ToBase64String(Encoding.UTF8.GetBytes(model.username)), 334);
                        Expect(stream, Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? "")), 235);
                    }
                    Expect(stream, "QUIT", 221);
                }
                finally
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends the command (none: only reads the greeting) and throws unless the server's reply
        /// (its last line, for a multi-line one) has the expected code.
        /// </summary>
        private static void Expect(Stream stream, string command, int code)
        {
            if (command != null)
            {
                var bytes = Encoding.UTF8.GetBytes(command + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
            }
            string line;
            do
            {
                line = ReadLine(stream);
            } while (line.Length > 3 && line[3] == '-');
            if (!line.StartsWith(code.ToString()))
                throw new Exception("سرور ایمیل نپذیرفت: " + line);
        }

        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r')
                    sb.Append((char)b);
            if (b < 0 && sb.Length == 0)
                throw new Exception("سرور ایمیل اتصال را بست");
            return sb.ToString();
        }
    }
}
