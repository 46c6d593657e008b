// Shared base of the TCP stand-ins (mikrotik, smtp): a listener on 127.0.0.1:port taking one connection at a time,
// with the JSON state file re-read for every use.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace MrezhovaKarta.Stubs;

public abstract class TcpStub : IDisposable
{
    readonly TcpListener _tcp;
    readonly string _statePath;

    protected TcpStub(int port, string statePath)
    {
        _statePath = statePath;
        _tcp = new TcpListener(IPAddress.Loopback, port);
        _tcp.Start();
        _ = Task.Run(LoopAsync);
    }

    protected JsonNode State => JsonNode.Parse(File.ReadAllText(_statePath))!;

    async Task LoopAsync()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _tcp.AcceptTcpClientAsync(); } catch (Exception) { return; }
            try { using (c) await SessionAsync(c.GetStream()); }
            catch (IOException) { }
        }
    }

    protected abstract Task SessionAsync(NetworkStream s);

    public void Dispose() => _tcp.Stop();
}
