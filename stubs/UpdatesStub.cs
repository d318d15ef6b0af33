// Sustituto del servidor de descargas (downloads.example) que lee Updater: el manifiesto
// desktop/latest.json y los paquetes. Versión, notas, obligatoriedad y el paquete de cada plataforma
// salen de stubs/data/updates/latest.json; la URL, el tamaño y el SHA-256 se calculan del archivo que
// se sirve. POST desktop/version?v=x.y.z cambia la versión anunciada (sin v vuelve a la del archivo).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class UpdatesStub
{
    private const string Host = "downloads.example/desktop";
    private static string? _version;

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/latest.json", (HttpRequest request) =>
        {
            var data = JsonNode.Parse(File.ReadAllText(StubServer.Data("updates/latest.json")))!.AsObject();
            var platforms = new JsonObject();
            foreach (var (platform, file) in data["platforms"]!.AsObject())
            {
                var bytes = File.ReadAllBytes(Package((string)file!));
                platforms[platform] = new JsonObject
                {
                    ["url"] = StubServer.Self(request, $"{Host}/{file}"),
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    ["size"] = bytes.Length,
                };
            }
            data["platforms"] = platforms;
            if (_version is not null) data["version"] = _version;
            return Results.Json(data);
        });

        app.MapGet($"/{Host}/{{file}}", (string file) =>
            File.Exists(Package(file)) ? Results.File(Package(file), "application/octet-stream") : Results.NotFound());

        app.MapPost($"/{Host}/version", (string? v) => { _version = v; return Results.Ok(); });
    }

    private static string Package(string file) => StubServer.Data("updates/" + Path.GetFileName(file));
}
