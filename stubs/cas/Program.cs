// Stand-in for the sign-in servers (test/dev, not the product), on 127.0.0.1 only:
// - CAS (protocol 2.0): GET /cas/login?service=URL shows a sign-in form; POST /cas/login checks the
//   user and redirects to URL?ticket=ST-...; GET /cas/serviceValidate?service=URL&ticket=ST-...
//   answers the CAS XML with <cas:user> (each ticket once, for the service it was issued for);
//   GET /cas/logout.
// - Authin: POST /authin/authorize (username, password) answers {"verifier_code", "user_id"}; the
//   user id is the stand-in's username.
// Users come from --user name:password (repeatable; default admin:admin). Port: --port (8090).
using System.Collections.Concurrent;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CasStub;

public static class Program
{
    static readonly Dictionary<string, string> Users = new();
    static readonly ConcurrentDictionary<string, (string user, string service)> Tickets = new();

    public static void Main(string[] args)
    {
        int port = 8090;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--user")
            {
                var p = args[++i].Split(':', 2);
                Users[p[0]] = p.Length > 1 ? p[1] : "";
            }
        }
        if (Users.Count == 0) Users["admin"] = "admin";

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"sign-in stand-in on http://127.0.0.1:{port}/cas and /authin");
        while (true)
        {
            var ctx = listener.GetContext();
            try { Handle(ctx); }
            catch (Exception ex) { Console.Error.WriteLine(ex); ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath.TrimEnd('/').ToLowerInvariant();
        var form = req.HttpMethod == "POST" ? ReadForm(req) : new Dictionary<string, string>();
        string Arg(string k) => form.TryGetValue(k, out var v) ? v : req.QueryString[k] ?? "";

        switch (path)
        {
            case "/cas/login" when req.HttpMethod == "GET":
                Send(ctx, 200, "text/html", LoginForm(Arg("service"), null));
                break;
            case "/cas/login":
                if (!Check(Arg("username"), Arg("password")))
                {
                    Send(ctx, 200, "text/html", LoginForm(Arg("service"), "invalid username or password"));
                    break;
                }
                // A sign-in here sets no ticket-granting cookie, so unlike a CAS server every
                // later login shows the form again instead of issuing a ticket at once.
                var service = Arg("service");
                var ticket = "ST-" + RandomId();
                Tickets[ticket] = (Arg("username"), service);
                ctx.Response.Redirect(service + (service.Contains('?') ? "&" : "?") + "ticket=" + Uri.EscapeDataString(ticket));
                ctx.Response.StatusCode = 302;
                break;
            case "/cas/servicevalidate":
                // Service tickets here never expire by time, and a wrong service is answered with
                // INVALID_TICKET. A CAS server expires them after a short time and uses
                // INVALID_SERVICE for a mismatch.
                var ok = Tickets.TryRemove(Arg("ticket"), out var t) && t.service == Arg("service");
                Send(ctx, 200, "application/xml", ok
                    ? "<cas:serviceResponse xmlns:cas=\"http://www.yale.edu/tp/cas\"><cas:authenticationSuccess><cas:user>"
                      + SecurityElement.Escape(t.user) + "</cas:user></cas:authenticationSuccess></cas:serviceResponse>"
                    : "<cas:serviceResponse xmlns:cas=\"http://www.yale.edu/tp/cas\"><cas:authenticationFailure code=\"INVALID_TICKET\">ticket not recognized</cas:authenticationFailure></cas:serviceResponse>");
                break;
            // Logout ends nothing and ignores any service or url parameter, where a CAS server
            // ends the single sign-on session.
            case "/cas/logout":
                Send(ctx, 200, "text/plain", "logged out");
                break;
            case "/authin/authorize":
                if (!Check(Arg("username"), Arg("password")))
                {
                    Send(ctx, 401, "application/json", "{\"error\":\"invalid_grant\"}");
                    break;
                }
                Send(ctx, 200, "application/json", JsonSerializer.Serialize(new { verifier_code = RandomId(), user_id = Arg("username") }));
                break;
            default:
                Send(ctx, 404, "text/plain", "not found");
                break;
        }
    }

    static bool Check(string user, string pass) => Users.TryGetValue(user, out var p) && p == pass;

    static string RandomId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static string LoginForm(string service, string? error) =>
        "<!DOCTYPE html><html><body><h1>CAS stand-in</h1>"
        + (error == null ? "" : "<p>" + WebUtility.HtmlEncode(error) + "</p>")
        + "<form method=\"post\" action=\"/cas/login\"><input type=\"hidden\" name=\"service\" value=\""
        + WebUtility.HtmlEncode(service) + "\"><input name=\"username\"><input name=\"password\" type=\"password\">"
        + "<button type=\"submit\">Sign in</button></form></body></html>";

    static Dictionary<string, string> ReadForm(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
    }

    static void Send(HttpListenerContext ctx, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }
}
