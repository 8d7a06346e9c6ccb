// Stand-in for the SMS gateway (test/dev, not the product), on 127.0.0.1 only. POST /send with a
// form of "to" (numbers, comma separated) and "text" records one message per number and answers
// "OK"; a form without numbers or text gets 400. GET /messages answers the recorded messages as
// JSON [{ "to", "text", "time" }], oldest first. Messages are also appended to --log as JSON lines.
// Port: --port (8095).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace SmsStub;

public static class Program
{
    record Message(string to, string text, DateTime time);

    static readonly List<Message> Messages = new();

    public static void Main(string[] args)
    {
        int port = 8095;
        string? log = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--log") log = args[++i];
        }

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"SMS gateway stand-in on http://127.0.0.1:{port}/send");
        while (true)
        {
            var ctx = listener.GetContext();
            try { Handle(ctx, log); }
            catch (Exception ex) { Console.Error.WriteLine(ex); ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    static void Handle(HttpListenerContext ctx, string? log)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        string answer;
        if (ctx.Request.HttpMethod == "POST" && path == "/send")
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            var numbers = (form["to"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var text = form["text"];
            if (numbers.Length == 0 || string.IsNullOrEmpty(text))
            {
                ctx.Response.StatusCode = 400;
                answer = "to and text are required";
            }
            else
            {
                lock (Messages)
                    foreach (var n in numbers)
                    {
                        var m = new Message(n, text, DateTime.Now);
                        Messages.Add(m);
                        if (log != null) File.AppendAllText(log, JsonSerializer.Serialize(m) + "\n");
                    }
                answer = "OK";
            }
        }
        else if (ctx.Request.HttpMethod == "GET" && path == "/messages")
        {
            lock (Messages) answer = JsonSerializer.Serialize(Messages);
            ctx.Response.ContentType = "application/json";
        }
        else
        {
            ctx.Response.StatusCode = 404;
            answer = "not found";
        }
        var bytes = Encoding.UTF8.GetBytes(answer);
        ctx.Response.OutputStream.Write(bytes);
    }
}
