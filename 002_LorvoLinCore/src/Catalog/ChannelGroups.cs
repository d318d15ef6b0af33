/*
 * Turns the flat channel list into ordered category tabs for display. Build groups channels by
 * feed position, id and name, ranks the tabs with TierOf, and keeps feed order inside each tier.
 * Each channel name then appears only in the first tab that reaches it, tracked in one shared set.
 * The catch-all category is never a tab of its own; its leftover channels become the trailing
 * uncategorized tab. Adult filtering by group name runs last, after every tab has claimed its
 * channels.
 */
using System.Globalization;

namespace LorvoLin.Core.Catalog;

/// <summary>
/// Groups the flat <see cref="Channel"/> list into category tabs, ordered by tier (see
/// <see cref="TierOf"/>) and, within a tier, by feed order. A channel is shown only under
/// the first tab that claims it. Channels of the catch-all category that no other tab
/// claimed are collected into a trailing uncategorized tab; empty categories are dropped.
/// </summary>
public static class ChannelGroups
{
    /// <summary>Id of the synthetic tab holding channels no category claimed.</summary>
    public const long UncategorizedId = 0;

    /// <summary>Spanish, like the channel lists.</summary>
    public const string UncategorizedName = "Sin Categoría";

    /// <summary>The catch-all category: never a tab of its own; its unclaimed channels
    /// go to the uncategorized tab (see <see cref="Build"/>).</summary>
    private const long AllChannelsId = 76182;

    /// <summary>Country categories.</summary>
    private static readonly HashSet<long> CountryIds =
    [
        77690,
        76188,
        76190,
        76207,
        76197,
        76202,
        76201,
        77688,
        77689,
        77988,
        76191,
        77691,
        79127,
        79134,
        79145,
        79147,
        76194,
    ];

    /// <summary>Generic categories, ranked after the other categories.</summary>
    private static readonly HashSet<long> GenericIds =
    [
        77970,
        77977,
        76204,
        76205,
    ];

    /// <summary>Categories ranked last.</summary>
    private static readonly HashSet<long> DemotedIds =
    [
        76194,
    ];

    /// <summary>
    /// Tab rank: Peru first, then ⚽ FUTBOL, then Argentina, then the countries (and
    /// Russia), then all other categories, then the generics, and the demoted ones last.
    /// </summary>
    private static int TierOf(long id) =>
        id is PeruId ? 0
        : id is FutbolId ? 1
        : id is ArgentinaId ? 2
        : DemotedIds.Contains(id) ? 6
        : CountryIds.Contains(id) || id is RussiaId ? 3
        : GenericIds.Contains(id) ? 5
        : 4;

    /// <summary>Peru's category id — the first tab.</summary>
    public const long PeruId = 76187;

    /// <summary>⚽ FUTBOL's id — ranked right after Peru.</summary>
    public const long FutbolId = 990001;

    /// <summary>Russia's category id — ranked with the countries.</summary>
    public const long RussiaId = 990002;

    /// <summary>Argentina's category id — ranked after ⚽ FUTBOL.</summary>
    public const long ArgentinaId = 990003;

    /// <summary>
    /// Dedupe identity: the channel's name, trimmed and lower-cased with the invariant
    /// culture.
    /// </summary>
    private static string ChannelKey(Channel ch) => ch.Name.Trim().ToLowerInvariant();

    /// <summary>True when a group name carries an adult marker.</summary>
    public static bool IsAdultGroup(string name)
    {
        // Matching is done on substrings of the lower-cased name, so for example "Canales +18" and
        // "ADULTOS" both count as adult.
        var n = name.ToLowerInvariant();
        return n.Contains("adult") || n.Contains("+18") || n.Contains("18+") || n.Contains("xxx") || n.Contains("n-18");
    }

    /// <summary>
    /// One tab per category, channels deduplicated by name within a category and across
    /// tabs (the first tab in tier order wins), sorted by name within a tab. Adult tabs are
    /// left out unless <paramref name="adultEnabled"/> is set.
    /// </summary>
    public static IReadOnlyList<ChannelGroup> Build(IEnumerable<Channel> channels, bool adultEnabled)
    {
        // Spanish collation for channel names.
        var comparer = StringComparer.Create(new CultureInfo("es"), ignoreCase: false);
        // Names already shown in an earlier tab.
        var assigned = new HashSet<string>();
        // Categories in feed order; grouping on (index, id, name) keeps same-id categories apart.
        var categories = channels
            .Where(c => c.MediaCode.Length > 0) // channels without a media code are skipped
            .GroupBy(c => (c.GroupIndex, c.GroupId, Name: c.Group))
            .OrderBy(g => g.Key.GroupIndex)
            .Select(g => (g.Key.GroupId, g.Key.Name,
                Channels: g.GroupBy(ChannelKey).Select(d => d.First()).ToList()))
            .ToList();
        // Tier ordering must happen before the dedupe, because assigned.Add runs as each tab is
        // built. So a name present both in Peru (tier 0) and in a generic category (tier 5) stays
        // only in the Peru tab, and a tab left with no channels is dropped. 76194 is in both
        // CountryIds and DemotedIds; TierOf checks the demoted set first, so it ranks 6.
        var groups = categories
            .Where(c => c.GroupId != AllChannelsId) // catch-all is handled below, never a tab of its own
            .Select((c, index) => (c, index))
            .OrderBy(x => TierOf(x.c.GroupId)) // see TierOf
            .ThenBy(x => x.index) // stable within a tier — feed order
            .Select(x => x.c)
            .Select(cat => new ChannelGroup(
                cat.GroupId,
                cat.Name,
                cat.Channels
                    .Where(ch => assigned.Add(ChannelKey(ch)))
                    .OrderBy(ch => ch.Name, comparer) // name order within the category
                    .ToList()))
            .Where(g => g.Channels.Count > 0)
            .ToList();
        // Catch-all channels no tab claimed go to a trailing uncategorized tab.
        var noCat = categories.FirstOrDefault(c => c.GroupId == AllChannelsId).Channels ?? [];
        // With no catch-all category, FirstOrDefault yields a default tuple whose Channels is
        // null, hence the empty fallback. The channels that remain are relabelled with the
        // uncategorized id and name.
        var uncategorized = noCat
            .Where(ch => !assigned.Contains(ChannelKey(ch)))
            .OrderBy(ch => ch.Name, comparer)
            .Select(ch => ch with { Group = UncategorizedName, GroupId = UncategorizedId })
            .ToList();
        // A copy, so that the uncategorized tab can be appended.
        var result = groups.ToList();
        // The uncategorized tab is added only when it holds channels, and always after all the
        // ranked tabs.
        if (uncategorized.Count > 0) result.Add(new ChannelGroup(UncategorizedId, UncategorizedName, uncategorized));
        // Hidden adult tabs have already claimed their names. So when adult content is off, those
        // channels are not moved to another tab or to the uncategorized tab.
        return result.Where(g => adultEnabled || !IsAdultGroup(g.Name)).ToList();
    }
}
