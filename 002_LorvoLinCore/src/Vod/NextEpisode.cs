/*
 * Records hold the identifiers, season and episode numbers used for continuous playback, and Label
 * builds a one- or two-line caption from them.
 */
using System.Text.RegularExpressions;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Siguiente episodio para la reproducción continua de series.
/// </summary>
public sealed record NextEpisode(
    string ContentId,
    string Name,
    string SeasonId,
    int Season,
    int Number
)
{
    /// <summary>"Temporada 1 · Episodio 2" + título si no es un simple "_2".</summary>
    public string Label
    {
        get
        {
            var head = "Temporada " + Season + " · Episodio " + Number;
            var clean = Name.Trim();
            // Example: with Number 2, the names "Show_02" and "Ep 2" match, so only the heading is
            // shown. "Show_12" and "Pilot" do not match, so the untrimmed name is added on a
            // second line.
            var headingOnly = clean.Length == 0 || Regex.IsMatch(clean, @"[_\s-]0*" + Number + "$");
            return headingOnly ? head : head + "\n" + Name;
        }
    }
}

public sealed record SeasonRef(string ContentId, int Number);
