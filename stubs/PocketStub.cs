// Sustituto de Pocket (pocketv2.pocketplaypro.com): POST /api/serie con x-api-key (temporadas y
// episodios) y las páginas movie-embed/episode-embed que listan los servidores /embed/ del título.
// Datos en data/pocket/catalog.json.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PocketStub
{
    public const string Host = "pocketv2.pocketplaypro.com";

    public static readonly Lazy<JsonObject> Catalog = new(() =>
        JsonNode.Parse(File.ReadAllText(StubServer.Data("pocket/catalog.json")))!.AsObject());

    public static void Map(WebApplication app)
    {
        app.MapPost($"/{Host}/api/serie", async (HttpRequest request) =>
        {
            var keys = request.Headers["x-api-key"];
            if (keys.Count == 0 || keys.Any(k => k != (string?)Catalog.Value["apiKey"])) return Results.Unauthorized();
            var form = await request.ReadFormAsync();
            var seasons = new JsonArray();
            foreach (var s in Title(form["serie"].ToString())?["seasons"] as JsonArray ?? [])
                seasons.Add(new JsonObject
                {
                    ["season_number"] = s!["season_number"]!.DeepClone(),
                    ["episodes"] = new JsonArray((s["episodes"] as JsonArray ?? []).Select(e => (JsonNode?)new JsonObject
                    {
                        ["episode_number"] = e!["episode_number"]!.DeepClone(),
                        ["title"] = e["title"]?.DeepClone(),
                        ["tmdb_path_still"] = e["tmdb_path_still"]?.DeepClone(),
                    }).ToArray()),
                });
            return Results.Json(new JsonObject { ["data"] = new JsonObject { ["seasons"] = seasons } });
        });

        app.MapGet($"/{Host}/movie-embed/{{keyId}}", (string keyId, HttpRequest request) =>
            EmbedPage(Title(keyId)?["servers"] as JsonArray, request));
        app.MapGet($"/{Host}/episode-embed/{{keyId}}/{{season:int}}/{{episode:int}}", (string keyId, int season, int episode, HttpRequest request) =>
            EmbedPage(((Title(keyId)?["seasons"] as JsonArray)?.FirstOrDefault(s => (int?)s?["season_number"] == season)?["episodes"] as JsonArray)
                ?.FirstOrDefault(e => (int?)e?["episode_number"] == episode)?["servers"] as JsonArray, request));
    }

    private static JsonObject? Title(string keyId) =>
        (Catalog.Value["titles"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(t => (string?)t["keyId"] == keyId);

    private static IResult EmbedPage(JsonArray? servers, HttpRequest request)
    {
        if (servers is null) return Results.NotFound();
        var items = servers.Select((s, i) =>
            $"<li class=\"server\" data-src=\"{StubServer.Self(request, $"{MorenciusStub.Host}/embed/{s}")}\">Servidor {i + 1}</li>");
        return Results.Content($"<html><body><ul>{string.Concat(items)}</ul></body></html>", "text/html");
    }
}
