// Sustituto de streamtp-golden1.click: global1.php?stream=… publica la playlist en `playbackURL` (el
// clip de prueba) si el stream emite en "golden" según stubs/data/futbol_streams.json.
namespace LorvoLin.Stubs;

public static class GoldenStub
{
    public static void Map(WebApplication app) =>
        app.MapGet("/streamtp-golden1.click/global1.php", (HttpRequest request, string? stream) =>
            FutbolStreams.FromPage(request, "https://futbollibretv.sx/")
                ? FutbolStreams.PlayerPage(request, FutbolStreams.Answers("golden", stream))
                : Results.StatusCode(403));
}
