/*
 * Holds one episode record; RealName screens out placeholder titles with a regex, and AsNext
 * copies the identifying fields without duration or thumbnail.
 */
using System.Text.RegularExpressions;

namespace LorvoLin.Core.Vod;

public sealed record EpisodeItem(
    string ContentId,
    string Name,
    string SeasonId,
    int Season,
    int Number,
    long DurationMs,
    string ThumbUrl)
{
    /// <summary>
    /// With Number 7, "Part 07" gives null, but "Part 17" is kept because a separator must come
    /// before the zeros and the number.
    /// </summary>
    public string? RealName =>
        Name.Trim() is {Length: >0} trimmed && !Regex.IsMatch(trimmed, $@"[_\s-]0*{Number}$")
            ? trimmed
            : null;

    public NextEpisode AsNext() => new(ContentId, Name, SeasonId, Season, Number);
}
