// Sustituto del índice de plataformas (platforms-api.example/platforms): devuelve data/platforms.json
// (generatedAt, platforms, items con títulos ya normalizados) o {"unchanged":true} si ?have= es su generatedAt.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class PlatformsStub
{
    public const string Host = "platforms-api.example";

    public static void Map(WebApplication app) =>
        app.MapGet($"/{Host}/platforms", (string? have) =>
        {
            var index = JsonNode.Parse(File.ReadAllText(StubServer.Data("platforms.json")))!;
            return have is not null && have == (string?)index["generatedAt"]
                ? Results.Json(new JsonObject { ["unchanged"] = true })
                : Results.Text(index.ToJsonString(), "application/json");
        });
}
