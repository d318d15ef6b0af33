// Sustituto de la API del portal del proveedor: POST /portal.tvservice.example/api/{método} con un cuerpo
// JSON; responde {"code":0,"data":{…}} o {"code":N,"message":"…"} como lee PortalClient. El catálogo
// (PortalCatalog) y la reproducción (PortalPlayback) atienden cada uno sus métodos.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PortalStub
{
    public const string Host = "portal.tvservice.example";

    public static void Map(WebApplication app)
    {
        app.MapPost($"/{Host}/api/{{**method}}", async (string method, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            var data = PortalCatalog.Handle(method, body, request) ?? PortalPlayback.Handle(method, body, request);
            return data is null
                ? Results.Json(new JsonObject { ["code"] = 404, ["message"] = "método desconocido: " + method })
                : Results.Json(new JsonObject { ["code"] = 0, ["data"] = data });
        });
    }
}
