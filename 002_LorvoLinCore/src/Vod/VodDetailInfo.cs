using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;

namespace LorvoLin.Core.Vod;

/// <summary>
/// A single episode of a VOD series, identified by its content id,
/// with its name, number and raw duration string.
/// </summary>
public sealed record VodEpisode(string ContentId, string Name, int Number, string Duration);

/// <summary>
/// A single season of a VOD series, identified by its content id and number.
/// </summary>
public sealed record VodSeason(string ContentId, int Number);

/// <summary>
/// Detailed metadata for a single VOD title, together with the list-level
/// entry it belongs to and, for series, its seasons and the episodes of the
/// active season.
/// </summary>
public sealed record VodDetailInfo(
    VodItem Item,
    string OriginalTitle,
    string ReleaseDate,
    string Duration,
    IReadOnlyList<string> Countries,
    string Language,
    string Audio,
    string Subtitles,
    string ImdbId,
    string SubscribeNum,
    string LoveCount,
    string Director,
    string Cast,
    string BackdropUrl,
    IReadOnlyList<VodSeason> Seasons,
    int ActiveSeason,
    IReadOnlyList<VodEpisode> Episodes);
