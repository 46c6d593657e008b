// Stand-in for the Telegram Bot API's sendMessage: POST /bot<token>/sendMessage with {chat_id, text}.
// The token must be the state file's "token"; each message taken is printed and kept in Received.
using System.Net;
using System.Text.Json.Nodes;

namespace MrezhovaKarta.Stubs;

public sealed class TelegramStub(int port, string statePath) : HttpStub(port, statePath)
{
    public List<(string ChatId, string Text)> Received { get; } = [];

    protected override (int, string) Handle(HttpListenerRequest req, string body, HttpListenerResponse res)
    {
        if (req.Url!.AbsolutePath != $"/bot{State["token"]}/sendMessage")
            return (401, """{"ok":false,"error_code":401,"description":"Unauthorized"}""");
        var msg = JsonNode.Parse(body)!;
        var chat = msg["chat_id"]?.ToString() ?? "";
        if (chat.Length == 0) return (400, """{"ok":false,"error_code":400,"description":"Bad Request: chat not found"}""");
        lock (Received) Received.Add((chat, msg["text"]?.ToString() ?? ""));
        Console.WriteLine($"telegram → {chat}: {msg["text"]}");
        return (200, """{"ok":true,"result":{"message_id":1}}""");
    }
}
