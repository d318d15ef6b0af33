// Sustituto de la API de ModoCine (api.modocine.example): /search?query= busca por título y
// /stream/{id}[?season=&episode=] da el stream de la película o del episodio. Datos en data/modocine.json.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LorvoLin.Stubs;

public static class ModoCineStub
{
    public const string Host = "api.modocine.example";

    private static readonly Lazy<JsonArray> Titles = new(() =>
        JsonNode.Parse(File.ReadAllText(StubServer.Data("modocine.json")))!["titles"]!.AsArray());

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/search", (string query) =>
        {
            var q = Fold(query);
            var results = Titles.Value.OfType<JsonObject>().Where(t => q.Length > 0 && Fold((string?)t["title"] ?? "").Contains(q))
                .Select(t => (JsonNode?)new JsonObject { ["id"] = t["id"]!.DeepClone(), ["title"] = t["title"]!.DeepClone(), ["year"] = t["year"]!.DeepClone(), ["type"] = t["type"]!.DeepClone() });
            return Results.Json(new JsonObject { ["results"] = new JsonArray(results.ToArray()) });
        });

        app.MapGet($"/{Host}/stream/{{id}}", (string id, int? season, int? episode, HttpRequest request) =>
        {
            var title = Titles.Value.OfType<JsonObject>().FirstOrDefault(t => (string?)t["id"] == id);
            if (title is null) return Results.NotFound();
            // Una serie solo tiene las temporadas y episodios que lista.
            if (title["seasons"] is JsonObject seasons
                && (seasons[$"{season}"] is not { } count || episode is not > 0 || episode > (int)count))
                return Results.NotFound();
            return Results.Json(new JsonObject { ["url"] = MediaStub.ClipUrl(request) });
        });
    }

    /// <summary>Minúsculas, sin acentos y con los signos como un espacio: "Ruta 66: la serie" → "ruta 66 la serie".</summary>
    private static string Fold(string s) => Regex.Replace(new string(s.ToLowerInvariant().Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()), @"[^\p{L}\p{N}]+", " ").Trim();
}
