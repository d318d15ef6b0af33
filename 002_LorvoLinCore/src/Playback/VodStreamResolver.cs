using System.Text.Json.Nodes;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;

namespace LorvoLin.Core.Playback;

/// <summary>
/// Resuelve una película o un episodio del portal (<c>v3/getPlayInfo</c>) a su stream en el CDN,
/// con la sesión de reproducción vigente.
/// </summary>
public sealed class VodStreamResolver
{
    private readonly PortalClient _portal;
    private readonly SessionManager _sessions;

    public VodStreamResolver(PortalClient portal, SessionManager sessions)
    {
        _portal = portal;
        _sessions = sessions;
    }

    /// <summary>Una película va por su id (episodio "_" o ""); un episodio, por el suyo. null si no hay stream.</summary>
    public async Task<VodSource?> ResolveAsync(string seasonId, string episodeId, int? episodeNumber)
    {
        var contentId = episodeId is "" or "_" ? seasonId : episodeId;
        await _sessions.EnsureFreshAsync().ConfigureAwait(false);
        var d = await _portal.CallAsync("v3/getPlayInfo", new JsonObject { ["contentId"] = contentId }).ConfigureAwait(false);
        if ((string?)d["playUrl"] is not { Length: > 0 } url)
        {
            Console.WriteLine($"[vod] {seasonId} E{episodeNumber}: el portal no trae stream para {contentId}");
            return null;
        }
        var subs = (d["subtitleList"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(s => ((string?)s["language"] ?? "", (string?)s["url"] ?? ""))
            .Where(s => s.Item2.Length > 0)
            .ToList();
        return new VodSource(url, contentId, (string?)d["quality"] ?? "", _sessions.Current,
            (string?)d["mediaType"] ?? "HLS", (string?)d["audioInfo"] ?? "", subs);
    }
}
