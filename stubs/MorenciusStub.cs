// Sustituto de los servidores /embed/ que listan las páginas de Pocket: /embed/{código} responde sus
// streams como "hlsN": "…", o 503 si el servidor está caído (data/pocket/catalog.json, "servers").
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class MorenciusStub
{
    public const string Host = "morencius.example";

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/embed/{{code}}", (string code, HttpRequest request) =>
            (bool?)PocketStub.Catalog.Value["servers"]?[code] switch
            {
                null => Results.NotFound(),
                false => Results.StatusCode(503),
                true => Results.Json(new JsonObject { ["status"] = "ok", ["hls1"] = MediaStub.ClipUrl(request) }),
            });
    }
}
