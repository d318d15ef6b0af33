// Sustituto del CDN del portal: HLS del clip de prueba para los canales en vivo
// (/live/{mediaCode}/…?sid=…&token=…) y los títulos VOD (/vod/{contentId}/…?sid=…). Sin sesión válida
// responde 401; un canal sin licencia válida (token de otro canal, mal firmado o vencido), 403.
namespace LorvoLin.Stubs;

public static class CdnStub
{
    public const string Host = "cdn.tvservice.example";

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/live/{{mediaCode}}/{{file}}", (string mediaCode, string file, string? sid, string? token) =>
            !PortalPlayback.IsLiveChannel(mediaCode) ? Results.NotFound()
            : !PortalPlayback.SessionValid(sid) ? Results.StatusCode(401)
            : !PortalPlayback.LicenseValid(mediaCode, token) ? Results.StatusCode(403)
            : MediaStub.Clip(file));
        app.MapGet($"/{Host}/vod/{{contentId}}/{{file}}", (string file, string? sid) =>
            PortalPlayback.SessionValid(sid) ? MediaStub.Clip(file) : Results.StatusCode(401));
    }
}
