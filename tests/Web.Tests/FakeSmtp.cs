/*
 * Runs a small SMTP server on the loopback interface for tests. The constructor starts listening
 * on a port the system picks and starts a background thread that serves one connection at a time.
 * Each session steps through greeting, AUTH LOGIN, DATA and QUIT, with the user name line ignored
 * and the password checked. Tried passwords and mail bodies are appended to public lists, each
 * under its own lock, because the server thread writes them while a test reads them. Dispose stops
 * the listener, and that ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Web.Tests
{
    /// <summary>
    /// A mail server on a free port that greets, offers AUTH LOGIN and takes the password "secret",
    /// and keeps the passwords tried and the mails sent.
    /// </summary>
    sealed class FakeSmtp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port. Port reads the port actually bound, which is
        /// known once the constructor has called Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Passwords = new List<string>();
        public readonly List<string> Mails = new List<string>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public FakeSmtp()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Connections are served strictly one after another. Any exception leaves this
                    // loop for the empty catch and ends the thread for good. That includes the one
                    // the accept throws after Dispose.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        using (var reader = new StreamReader(client.GetStream()))
                        using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                        {
                            writer.WriteLine("220 ready");
                            // step carries the AUTH LOGIN exchange across lines. After AUTH LOGIN,
                            // the next line is taken as the user name and not checked, and the
                            // line after that is the password. Commands not matched here, such as
                            // MAIL FROM or RCPT TO, get a plain 250 ok.
                            string line, step = null;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // EHLO gets a two-line reply in which 250- marks a continuation
                                // and "250 " the last line. Both lines are sent by one Write with
                                // explicit CRLFs.
                                if (line.StartsWith("EHLO")) writer.Write("250-hello\r\n250 AUTH LOGIN\r\n");
                                else if (line.StartsWith("HELO")) writer.WriteLine("250 hello");
                                else if (line == "AUTH LOGIN") { step = "user"; writer.WriteLine("334 VXNlcm5hbWU6"); }
                                else if (step == "user") { step = "pass"; writer.WriteLine("334 UGFzc3dvcmQ6"); }
                                else if (step == "pass")
                                {
                                    // The password arrives base64-encoded and is stored decoded. A
                                    // client sending secret gets 235, and anything else gets 535.
                                    var password = Encoding.UTF8.GetString(Convert.FromBase64String(line));
                                    lock (Passwords) Passwords.Add(password);
                                    writer.WriteLine(password == "secret" ? "235 ok" : "535 authentication failed");
                                    step = null;
                                }
                                else if (line == "DATA")
                                {
                                    writer.WriteLine("354 go on");
                                    var mail = new List<string>();
                                    while ((line = reader.ReadLine()) != null && line != ".") mail.Add(line);
                                    // Body lines are stored joined with \n, without the
                                    // terminating dot and without any unescaping of leading dots.
                                    lock (Mails) Mails.Add(string.Join("\n", mail));
                                    writer.WriteLine("250 queued");
                                }
                                else if (line == "QUIT") { writer.WriteLine("221 bye"); break; }
                                else writer.WriteLine("250 ok");
                            }
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends the server thread. A
        /// session already open keeps running until its client closes it.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}
