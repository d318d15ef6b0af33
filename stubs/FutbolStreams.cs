// No es un host: datos comunes de los sustitutos de los resolvers de fútbol (La18Stub, GoldenStub,
// Tvf90Stub). stubs/data/futbol_streams.json dice en qué fuentes responde cada stream id.
using System.Text.Json;

namespace LorvoLin.Stubs;

public static class FutbolStreams
{
    private static readonly Lazy<Dictionary<string, string[]>> Sources = new(() =>
        JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(StubServer.Data("futbol_streams.json")))!);

    /// <summary>True si el stream id tiene emisión en esa fuente.</summary>
    public static bool Answers(string source, string? streamId) =>
        streamId is not null && Sources.Value.TryGetValue(streamId, out var s) && s.Contains(source);

    /// <summary>Los resolvers solo atienden a un navegador con el Referer (y Origin) de su página.</summary>
    public static bool FromPage(HttpRequest request, string referer, string? origin = null) =>
        request.Headers.UserAgent.ToString().StartsWith("Mozilla/5.0 ", StringComparison.Ordinal)
        && request.Headers.Referer == referer
        && (origin is null || request.Headers.Origin == origin);

    /// <summary>Página del reproductor que publica la playlist en <c>playbackURL</c> (con "/" escapadas, como en JS).</summary>
    public static IResult PlayerPage(HttpRequest request, bool onAir) => Results.Content(onAir
        ? $"<html><body><div id=\"player\"></div><script>var playbackURL = \"{MediaStub.ClipUrl(request).Replace("/", "\\/")}\";</script></body></html>"
        : "<html><body><p>Canal fuera de línea</p></body></html>", "text/html");
}
