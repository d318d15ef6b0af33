using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorvoLin.Core.Vod;

namespace LorvoLin.Core.External;

/// <summary>
/// Fuente ModoCine: se prueba la primera en cada reproducción VOD. Busca el título en su API por
/// nombre y año (mismas reglas que LaMovie: <see cref="LaMovieSource.TitlePart"/> y
/// <see cref="LaMovieSource.YearsMatch"/>) y pide el stream de la película o del episodio.
/// Sin título, sin stream o con la API caída devuelve null y la reproducción sigue por las demás fuentes.
/// </summary>
public static class ModoCineSource
{
    private static readonly string Api = Hosts.Url("https://api.modocine.example");

    // Corto: se consulta antes que cualquier otra fuente y no debe retrasar la reproducción.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<string?> ResolveAsync(VodItem item, int season, int episode)
    {
        try
        {
            var title = LaMovieSource.TitlePart(item.Name);
            var search = await Http.GetStringAsync(
                $"{Api}/search?query={Uri.EscapeDataString(title)}").ConfigureAwait(false);
            var id = (JsonNode.Parse(search)?["results"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .FirstOrDefault(r => (r["type"]?.ToString() == "series") == item.IsSeries
                                     && LaMovieSource.TitlePart(r["title"]?.ToString() ?? "") == title
                                     && LaMovieSource.YearsMatch(r["year"]?.ToString() ?? "", item.Year))?["id"]?.ToString();
            if (string.IsNullOrEmpty(id)) return null;

            var url = $"{Api}/stream/{Uri.EscapeDataString(id)}";
            // Sin número de temporada o episodio se pide el primero.
            if (item.IsSeries) url += $"?season={Math.Max(1, season)}&episode={Math.Max(1, episode)}";
            var stream = await Http.GetStringAsync(url).ConfigureAwait(false);
            return JsonNode.Parse(stream)?["url"]?.ToString() is { Length: > 0 } u ? u : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            Console.WriteLine($"[modocine] sin stream para '{item.Name}': {ex.Message}");
            return null;
        }
    }
}
