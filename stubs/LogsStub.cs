// Sustituto del servidor de diagnóstico (logs.example) al que LogShipper envía las líneas del log:
// POST /logs acepta el JSON {deviceSn, model, abis, app, sdk, reason, diag, lines[]} y guarda el
// último envío; GET /logs lo devuelve tal cual llegó (404 si aún no llegó ninguno).
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class LogsStub
{
    private static JsonObject? _last;

    public static void Map(WebApplication app)
    {
        app.MapPost("/logs.example/logs", async (HttpRequest request) =>
        {
            JsonObject? upload;
            try { upload = await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch { upload = null; }
            if (upload?["deviceSn"] is not JsonValue || upload["lines"] is not JsonArray lines) return Results.BadRequest();
            _last = upload;
            Console.WriteLine($"[logs] {upload["deviceSn"]} '{upload["reason"]}': {lines.Count} líneas");
            return Results.Ok();
        });

        app.MapGet("/logs.example/logs", () => _last is { } last ? Results.Json(last) : Results.NotFound());
    }
}
