// Stand-in for an SMTP server: one connection and one message at a time, AUTH LOGIN checked against
// the state file's {"user","password"}; each message taken is printed and kept in Received.
using System.Net.Sockets;
using System.Text;

namespace MrezhovaKarta.Stubs;

public sealed class SmtpStub(int port, string statePath) : TcpStub(port, statePath)
{
    public List<string> Received { get; } = [];

    protected override async Task SessionAsync(NetworkStream s)
    {
        var state = State;
        var r = new StreamReader(s, Encoding.ASCII);
        var w = new StreamWriter(s, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        string B64(string x) => Encoding.UTF8.GetString(Convert.FromBase64String(x));
        await w.WriteLineAsync("220 stub ESMTP");
        bool authed = state["user"] is null;
        while (await r.ReadLineAsync() is { } line)
        {
            var cmd = line.Split(' ')[0].ToUpperInvariant();
            switch (cmd)
            {
                case "EHLO": case "HELO": await w.WriteLineAsync("250-stub\r\n250 AUTH LOGIN"); break;
                case "AUTH":
                    var parts = line.Split(' ');
                    if (parts.Length < 3) await w.WriteLineAsync("334 VXNlcm5hbWU6");
                    var user = B64(parts.Length >= 3 ? parts[2] : await r.ReadLineAsync() ?? "");
                    await w.WriteLineAsync("334 UGFzc3dvcmQ6");
                    var pass = B64(await r.ReadLineAsync() ?? "");
                    authed = user == state["user"]?.ToString() && pass == state["password"]?.ToString();
                    await w.WriteLineAsync(authed ? "235 ok" : "535 authentication failed");
                    break;
                case "MAIL": case "RCPT": await w.WriteLineAsync(authed ? "250 ok" : "530 authentication required"); break;
                // This stub keeps a leading dot that the sender doubled, while an RFC 5321 server
                // removes that extra dot before storing the line.
                case "DATA":
                    await w.WriteLineAsync("354 end with .");
                    var msg = new StringBuilder();
                    while (await r.ReadLineAsync() is { } l && l != ".") msg.AppendLine(l);
                    lock (Received) Received.Add(msg.ToString());
                    Console.WriteLine("smtp ← " + msg);
                    await w.WriteLineAsync("250 queued");
                    break;
                case "QUIT": await w.WriteLineAsync("221 bye"); return;
                // Unknown commands get 250 here, where an RFC 5321 server answers 500.
                default: await w.WriteLineAsync("250 ok"); break;
            }
        }
    }

}
