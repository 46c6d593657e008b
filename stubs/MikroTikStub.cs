// Stand-in for a MikroTik router's RouterOS API (TCP): login with =name= and =password= from the state file,
// then "<path>/print" answered with the rows of state.tables[path]. State file:
// {"user","password","tables":{"/system/identity":[{"name":"..."}], "/interface/wireless/registration-table":[...], ...}}.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MrezhovaKarta.Core.Routers;

namespace MrezhovaKarta.Stubs;

public sealed class MikroTikStub : IDisposable
{
    readonly TcpListener _tcp;
    readonly string _statePath;

    public MikroTikStub(int port, string statePath)
    {
        _statePath = statePath;
        _tcp = new TcpListener(IPAddress.Loopback, port);
        _tcp.Start();
        _ = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _tcp.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(async () => { using (c) try { await SessionAsync(c.GetStream()); } catch (IOException) { } });
        }
    }

    async Task SessionAsync(NetworkStream s)
    {
        bool loggedIn = false;
        while (true)
        {
            var words = await RouterOsApi.ReadSentenceAsync(s, CancellationToken.None);
            var state = JsonNode.Parse(File.ReadAllText(_statePath))!;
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

    public void Dispose() => _tcp.Stop();
}
