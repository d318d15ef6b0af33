// Sustituto de la API de canales de la app rusa (pl.iptv2021.com/api/v4/channel?id=…) y de su host de
// streams. Solo atiende a quien se presenta como la app (User-Agent okhttp y X-LHD-Agent con su JSON);
// cada canal de stubs/data/rusia_api.json responde su URL viva en "url" o en "stream.common".
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class RusiaStub
{
    public const string Host = "pl.iptv2021.com";

    private static readonly Lazy<JsonObject> Channels = new(() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(StubServer.Data("rusia_api.json")))!);

    public static void Map(WebApplication app)
    {
        app.MapPost($"/{Host}/api/v4/channel", (HttpRequest request, string? id) =>
        {
            if (!FromApp(request)) return Results.StatusCode(403);
            if (id is null || Channels.Value[id] is not { } answer) return Results.NotFound();
            var url = StubServer.Self(request, $"{Host}/stream/{Uri.EscapeDataString(id)}/index.m3u8");
            return Results.Json((string?)answer == "common"
                ? new JsonObject { ["id"] = id, ["url"] = "", ["stream"] = new JsonObject { ["common"] = url } }
                : new JsonObject { ["id"] = id, ["url"] = url });
        });
        app.MapGet($"/{Host}/stream/{{id}}/{{file}}", (HttpRequest request, string id, string file) =>
            !FromApp(request) ? Results.StatusCode(403)
            : Channels.Value.ContainsKey(id) ? MediaStub.Clip(file) : Results.NotFound());
    }

    /// <summary>Las cabeceras de la app: User-Agent okhttp y X-LHD-Agent con plataforma y paquete.</summary>
    private static bool FromApp(HttpRequest request)
    {
        if (!request.Headers.UserAgent.ToString().StartsWith("okhttp/", StringComparison.Ordinal)) return false;
        try
        {
            var agent = JsonNode.Parse(request.Headers["X-LHD-Agent"].ToString());
            return (string?)agent?["platform"] == "android" && (string?)agent?["app"] == "com.andevapps.ontv"
                && ((string?)agent?["device_id"])?.Length > 0;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
