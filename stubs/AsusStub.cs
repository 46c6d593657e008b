// Stand-in for an Asus router's web interface: POST /login.cgi (login_authorization = base64 of user:password,
// answered with an asus_token) and POST /appGet.cgi (hook = get_clientlist() and nvram_get(name) calls, which
// need the asus_token cookie). State file: {"user","password","clientlist":{MAC:{...}},"nvram":{name:value}}.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MrezhovaKarta.Stubs;

/// <summary>
/// Decodes the form body, gives each base64 user:password login that matches the state file a fresh
/// token kept for the process's lifetime, and fills appGet.cgi replies from the state's client list
/// and nvram values.
/// </summary>
public sealed class AsusStub(int port, string statePath) : HttpStub(port, statePath)
{
    readonly HashSet<string> _tokens = [];

    protected override (int, string) Handle(HttpListenerRequest req, string body, HttpListenerResponse res)
    {
        var state = State;
        var form = body.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                       .ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
        switch (req.Url!.AbsolutePath)
        {
            case "/login.cgi":
                var given = Encoding.UTF8.GetString(Convert.FromBase64String(form.GetValueOrDefault("login_authorization", "")));
                if (given != $"{state["user"]}:{state["password"]}") return (200, """{"error_status":"3"}""");
                var token = Guid.NewGuid().ToString("N");
                lock (_tokens) _tokens.Add(token);
                res.AppendHeader("Set-Cookie", $"asus_token={token}; HttpOnly;");
                return (200, new JsonObject { ["asus_token"] = token }.ToJsonString());
            case "/appGet.cgi":
                bool ok;
                lock (_tokens) ok = req.Cookies["asus_token"]?.Value is { } t && _tokens.Contains(t);
                if (!ok) return (401, """{"error_status":"2"}""");
                var outp = new JsonObject();
                foreach (Match m in Regex.Matches(form.GetValueOrDefault("hook", ""), @"(\w+)\(([^)]*)\)"))
                    if (m.Groups[1].Value == "get_clientlist") outp["get_clientlist"] = state["clientlist"]?.DeepClone() ?? new JsonObject();
                    else if (m.Groups[1].Value == "nvram_get") outp[m.Groups[2].Value] = state["nvram"]?[m.Groups[2].Value]?.DeepClone() ?? "";
                return (200, outp.ToJsonString());
            default: return (404, "{}");
        }
    }
}
