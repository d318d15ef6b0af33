// Sustituto de la API de canales de Pluto TV (channels.pluto-api.example): GET /v2/guide/timelines con el
// token Bearer de una sesión de PlutoBootStub da, de los channelIds pedidos que están en data/pluto_guide.json,
// los programas de start a start+duration (minutos) con título y episodio, como lo lee PlutoEpg.
// POST /channels.pluto-api.example/_refuse?on=true|false rechaza todo token o deja de hacerlo (solo para los tests).
using System.Globalization;
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PlutoChannelsStub
{
    public const string Host = "channels.pluto-api.example";
    private static volatile bool _refuse;

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/v2/guide/timelines", (HttpRequest request, string start, int duration, string channelIds) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (_refuse || !auth.StartsWith("Bearer ") || !PlutoBootStub.Valid(auth[7..])) return Results.Unauthorized();
            long from = DateTimeOffset.Parse(start, CultureInfo.InvariantCulture).ToUnixTimeSeconds();
            var ids = channelIds.Split(',');
            var data = new JsonArray();
            foreach (var ch in Channels().Where(c => ids.Contains(c!["id"]!.GetValue<string>())))
                data.Add(new JsonObject { ["channelId"] = ch!["id"]!.GetValue<string>(), ["timelines"] = Timelines(ch, from, from + duration * 60L) });
            return Results.Json(new JsonObject { ["data"] = data });
        });
        app.MapPost($"/{Host}/_refuse", (bool on) => { _refuse = on; return Results.Ok(); });
    }

    /// <summary>Los canales de data/pluto_guide.json.</summary>
    public static JsonArray Channels() => JsonNode.Parse(File.ReadAllText(StubServer.Data("pluto_guide.json")))!.AsArray();

    /// <summary>Franjas del canal que tocan [from, to): los programas se turnan y cada uno avanza de episodio.</summary>
    private static JsonArray Timelines(JsonNode ch, long from, long to)
    {
        long slot = ch["minutes"]!.GetValue<int>() * 60L;
        var shows = ch["shows"]!.AsArray();
        var timelines = new JsonArray();
        for (long k = from / slot; k * slot < to; k++)
        {
            var show = shows[(int)(k % shows.Count)]!;
            var t = new JsonObject { ["start"] = Iso(k * slot), ["stop"] = Iso((k + 1) * slot), ["title"] = show["title"]!.GetValue<string>() };
            if (show["season"] is { } season)
                t["episode"] = new JsonObject { ["season"] = season.GetValue<int>(), ["number"] = (int)(k / shows.Count % 20) + 1 };
            timelines.Add(t);
        }
        return timelines;
    }

    private static string Iso(long sec) =>
        DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
