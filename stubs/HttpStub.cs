// Shared base of the HTTP stand-ins (asus, ha, telegram): an HttpListener on 127.0.0.1:port
// that re-reads its JSON state file for every request.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace MrezhovaKarta.Stubs;

/// <summary>
/// Serves loopback HTTP: each request's body goes to Handle, whose status and JSON are written
/// back, and an exception is printed and turned into status 500.
/// </summary>
public abstract class HttpStub : IDisposable
{
    readonly HttpListener _http = new();
    readonly string _statePath;

    protected HttpStub(int port, string statePath)
    {
        _statePath = statePath;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        _ = Task.Run(LoopAsync);
    }

    protected JsonNode State => JsonNode.Parse(File.ReadAllText(_statePath))!;

    async Task LoopAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch (Exception) { return; }
            try
            {
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var (status, json) = Handle(ctx.Request, body, ctx.Response);
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    protected abstract (int Status, string Json) Handle(HttpListenerRequest req, string body, HttpListenerResponse res);

    public void Dispose() { _http.Stop(); _http.Close(); }
}
