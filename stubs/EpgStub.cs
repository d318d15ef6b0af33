// Sustituto del extremo de la guía de programación (epg-api.example): GET /epg da {keys, channels} como lo
// lee EpgRepository.Load, hecho alrededor de la hora actual con los canales de data/epg_channels.json.
// POST /epg-api.example/_down?on=true|false deja el extremo caído o lo levanta (solo para los tests).
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class EpgStub
{
    public const string Host = "epg-api.example";
    private static volatile bool _down;

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/epg", () =>
            _down ? Results.StatusCode(503) : Results.Json(Guide(DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
        app.MapPost($"/{Host}/_down", (bool on) => { _down = on; return Results.Ok(); });
    }

    /// <summary>Programas de cada canal de 6 h antes a 24 h después de ahora, en franjas de sus minutos.</summary>
    private static JsonObject Guide(long now)
    {
        var keys = new JsonObject();
        var channels = new JsonArray();
        foreach (var ch in JsonNode.Parse(File.ReadAllText(StubServer.Data("epg_channels.json")))!.AsArray())
        {
            keys[ch!["name"]!.GetValue<string>().Trim().ToLowerInvariant()] = channels.Count;
            long slot = ch["minutes"]!.GetValue<int>() * 60L;
            var titles = ch["titles"]!.AsArray();
            var programs = new JsonArray();
            for (long s = (now - 6 * 3600) / slot * slot; s < now + 24 * 3600; s += slot)
                programs.Add(new JsonArray(s, s + slot, titles[(int)(s / slot % titles.Count)]!.GetValue<string>()));
            channels.Add(programs);
        }
        return new JsonObject { ["keys"] = keys, ["channels"] = channels };
    }
}
