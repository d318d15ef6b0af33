// Sustituto de tvf90.com: los resolvers {N}.php?stream=… (5 y 6) devuelven una página con el enlace
// .m3u8 del clip de prueba si el stream emite en "tvf90-{N}" según stubs/data/futbol_streams.json.
namespace LorvoLin.Stubs;

public static class Tvf90Stub
{
    public static void Map(WebApplication app) =>
        app.MapGet("/tvf90.com/{page:int}.php", (HttpRequest request, int page, string? stream) =>
        {
            if (!FutbolStreams.FromPage(request, $"https://tvf90.com/online.php?stream={stream}", "https://tvf90.com"))
                return Results.StatusCode(403);
            return Results.Content(FutbolStreams.Answers($"tvf90-{page}", stream)
                ? $"<html><body><video controls><source src=\"{MediaStub.ClipUrl(request)}\" type=\"application/x-mpegURL\"></video></body></html>"
                : "<html><body><p>Sin señal</p></body></html>", "text/html");
        });
}
