// Stand-in for Home Assistant's REST API: GET /api/states with "Authorization: Bearer <token>".
// State file: {"token": "...", "states": [ {entity_id, state, attributes}, ... ]}.
using System.Net;

namespace MrezhovaKarta.Stubs;

public sealed class HaStub(int port, string statePath) : HttpStub(port, statePath)
{
    protected override (int, string) Handle(HttpListenerRequest req, string body, HttpListenerResponse res)
    {
        var state = State;
        if (req.Headers["Authorization"] != $"Bearer {state["token"]}") return (401, """{"message":"Invalid authentication"}""");
        return req.HttpMethod == "GET" && req.Url!.AbsolutePath == "/api/states" ? (200, state["states"]!.ToJsonString()) : (404, "{}");
    }
}
