using LorvoLin.Core.Playback;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Un título listo para reproducir: <paramref name="Url"/> es su dirección en el CDN de la sesión
/// (ruta relativa a <c>Session.CdnHost</c> o URL absoluta; vacía si se reproduce por otra vía),
/// más su formato (<paramref name="Media"/>, p. ej. "HLS"), calidad, audios ("spa,eng") y subtítulos.
/// </summary>
public sealed record VodSource(
    string Url,
    string ContentId,
    string Quality,
    Session Session,
    string Media,
    string AudioInfo,
    IReadOnlyList<(string Lang, string Url)> Subtitles);
