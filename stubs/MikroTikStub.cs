// Stand-in for a MikroTik router's RouterOS API (TCP): login with =name= and =password= from the state file,
// then "<path>/print" answered with the rows of state.tables[path]. State file:
// {"user","password","tables":{"/system/identity":[{"name":"..."}], "/interface/wireless/registration-table":[...], ...}}.
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MrezhovaKarta.Core.Routers;

namespace MrezhovaKarta.Stubs;

/// <summary>
/// Keeps a login flag per connection and sends each reply as one write; unlike RouterOS, a print
/// ignores extra words such as =.proplist= and returns every column of every row.
/// </summary>
public sealed class MikroTikStub(int port, string statePath) : TcpStub(port, statePath)
{
    protected override async Task SessionAsync(NetworkStream s)
    {
        bool loggedIn = false;
        while (true)
        {
            var words = await RouterOsApi.ReadSentenceAsync(s, CancellationToken.None);
            var state = State;
            var ms = new MemoryStream();
            void Sentence(params string[] ws) { foreach (var w in ws) RouterOsApi.WriteWord(ms, w); ms.WriteByte(0); }
            var cmd = words.FirstOrDefault() ?? "";
            var attrs = RouterOsApi.Attrs(["", .. words.Skip(1)]);
            if (cmd == "/login")
            {
                loggedIn = attrs.GetValueOrDefault("name") == state["user"]?.ToString() && attrs.GetValueOrDefault("password") == state["password"]?.ToString();
                if (!loggedIn) Sentence("!trap", "=message=invalid user name or password (6)");
                Sentence("!done");
            }
            else if (!loggedIn) { Sentence("!trap", "=message=not logged in"); Sentence("!done"); }
            else if (cmd.EndsWith("/print") && state["tables"]?[cmd[..^6]] is JsonArray rows)
            {
                foreach (var row in rows.OfType<JsonObject>())
                    Sentence(["!re", .. row.Select(kv => $"={kv.Key}={kv.Value}")]);
                Sentence("!done");
            }
            else { Sentence("!trap", "=message=no such command"); Sentence("!done"); }
            await s.WriteAsync(ms.ToArray());
        }
    }

}
