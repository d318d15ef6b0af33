/*
 * Immutable filter record whose computed properties read null sets as empty and compare each
 * filter with its default.
 */
using System.Collections.Generic;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Filtros elegidos por el usuario en la ficha de sección.
/// </summary>
public sealed record SectionFilters(
    SectionSort Sort = SectionSort.Recientes,
    bool Reverse = false,
    IReadOnlySet<string>? Genres = null,
    IReadOnlySet<string>? Countries = null,
    string Year = "",
    double ScoreMin = 0,
    IReadOnlySet<string>? Platforms = null)
{
    /// <summary>
    /// Each read of a null set returns a new empty HashSet, so callers never need a null check.
    /// </summary>
    public IReadOnlySet<string> PlatformSet => Platforms ?? new HashSet<string>();
    public IReadOnlySet<string> GenreSet => Genres ?? new HashSet<string>();
    public IReadOnlySet<string> CountrySet => Countries ?? new HashSet<string>();

    /// <summary>True si alguno de estos filtros requiere ir al servidor.</summary>
    public bool HasServerFilters =>
        GenreSet.Count > 0 || CountrySet.Count > 0 || Year.Length > 0;

    /// <summary>
    /// True when any filter differs from its default; score and platforms count here but not as
    /// server filters.
    /// </summary>
    public bool Active =>
        HasServerFilters || ScoreMin > 0 || Sort != SectionSort.Recientes || Reverse
        || PlatformSet.Count > 0;
}
