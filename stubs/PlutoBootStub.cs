// Sustituto del arranque de sesión de Pluto TV (boot.pluto-api.example): GET /v1/session abre una sesión y
// da la URL base de la API de canales, el token Bearer y su duración en segundos, como lo lee PlutoSource.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace LorvoLin.Stubs;

public static class PlutoBootStub
{
    public const string Host = "boot.pluto-api.example";
    private const int Seconds = 4 * 3600;
    private static readonly ConcurrentDictionary<string, DateTime> Tokens = new();

    public static void Map(WebApplication app) =>
        app.MapGet($"/{Host}/v1/session", (HttpRequest request) =>
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            Tokens[token] = DateTime.UtcNow.AddSeconds(Seconds);
            return Results.Json(new { channels = StubServer.Self(request, PlutoChannelsStub.Host), token, expiresIn = Seconds });
        });

    /// <summary>Si el token es de una sesión abierta aquí que no ha caducado.</summary>
    public static bool Valid(string token) => Tokens.TryGetValue(token, out var until) && DateTime.UtcNow < until;
}
