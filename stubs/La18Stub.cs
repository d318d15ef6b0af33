// Sustituto de la18hd.su: canal.php?stream=… publica la playlist del canal en `playbackURL` (el clip
// de prueba) si el stream emite en "la18" según stubs/data/futbol_streams.json.
namespace LorvoLin.Stubs;

public static class La18Stub
{
    public static void Map(WebApplication app) =>
        app.MapGet("/la18hd.su/vivo/canal.php", (HttpRequest request, string? stream) =>
            FutbolStreams.FromPage(request, "https://la18hd.su/")
                ? FutbolStreams.PlayerPage(request, FutbolStreams.Answers("la18", stream))
                : Results.StatusCode(403));
}
