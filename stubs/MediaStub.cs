// Sustituto de los medios: el clip de prueba (HLS y MPEG-TS, hecho con ffmpeg) y las imágenes de los
// hosts de imágenes (pósters, logos, fondos, banderas), que son una imagen de relleno.
namespace LorvoLin.Stubs;

public static class MediaStub
{
    public const string Host = "media.tvservice.example";

    /// <summary>Hosts de imágenes: cualquier ruta devuelve la imagen de relleno.</summary>
    private static readonly string[] ImageHosts = ["img.tvservice.example", "image.tmdb.org", "img.agenda18.com", "flagcdn.com"];

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/clip/{{file}}", (string file) => Clip(file));
        foreach (var host in ImageHosts)
            app.MapGet($"/{host}/{{**path}}", () => Results.File(StubServer.Data("media/placeholder.png"), "image/png"));
    }

    /// <summary>URL del playlist HLS del clip, en la forma mapeada.</summary>
    public static string ClipUrl(HttpRequest request) => StubServer.Self(request, $"{Host}/clip/index.m3u8");

    /// <summary>Un archivo del clip (index.m3u8, segN.ts o clip.ts).</summary>
    public static IResult Clip(string file)
    {
        var path = StubServer.Data("media/" + Path.GetFileName(file));
        if (!File.Exists(path)) return Results.NotFound();
        return Results.File(path, file.EndsWith(".m3u8") ? "application/vnd.apple.mpegurl" : "video/mp2t");
    }
}
