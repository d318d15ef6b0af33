/*
 * Immutable records describe catalogue titles, shelves of titles, banner entries and filter choice
 * lists; only VodItem computes anything, deriving whether a title is a series.
 */
namespace LorvoLin.Core.Vod;

public sealed record VodItem(
    string ContentId,
    string Name,
    string Score,
    string Description,
    string PosterUrl,
    string Tags,
    string Year,
    string ContentType,
    string UpdateTime = "",
    string CountryRaw = "",
    int SubscribeNum = 0,
    int LoveCount = 0,
    string Alias = "",
    string ProgramType = "",
    string Duration = "")
{
    /// <summary>
    /// Matches "teleplay" in any letter case, or exactly "0"; so "Teleplay" counts, but " 0" does
    /// not.
    /// </summary>
    public bool IsSeries => ContentType.Equals("teleplay", StringComparison.OrdinalIgnoreCase) || ContentType == "0";
}

public sealed record VodSection(string Title, IReadOnlyList<VodItem> Items);

public sealed record BannerItem(
    string ContentId,
    string Name,
    string Year,
    string Score,
    string Tags,
    string Description,
    string BackdropUrl,
    string ContentType);

public sealed record FilterOptions(
    IReadOnlyList<string> Genres,
    IReadOnlyList<string> Countries,
    IReadOnlyList<string> Years);
