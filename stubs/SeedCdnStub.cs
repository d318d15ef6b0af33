// Sustituto del CDN de la semilla de LaMovie (seed-cdn.example/catalogo/lamovie_seed.json): sirve el
// archivo de data/seeds con su ETag y responde 304 Not Modified cuando If-None-Match coincide.
using System.Security.Cryptography;
using Microsoft.Net.Http.Headers;

namespace LorvoLin.Stubs;

public static class SeedCdnStub
{
    public const string Host = "seed-cdn.example";

    public static void Map(WebApplication app) =>
        app.MapGet($"/{Host}/catalogo/lamovie_seed.json", () => Seed("lamovie_seed.json"));

    /// <summary>Semilla con ETag fuerte (SHA-1 del contenido); Results.File atiende If-None-Match → 304.</summary>
    public static IResult Seed(string file)
    {
        var path = StubServer.Data("seeds/" + file);
        var tag = $"\"{Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path)))[..16].ToLowerInvariant()}\"";
        return Results.File(path, "application/json", entityTag: new EntityTagHeaderValue(tag));
    }
}
