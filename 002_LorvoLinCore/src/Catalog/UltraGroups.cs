/*
 * Groups Ultra channels by group id and name after removing empty media codes and, unless
 * adultEnabled is set, channels in adult groups. Groups are ranked by a country priority and then
 * by id. Repeated names are reduced to the first, and channels are sorted in Spanish order.
 */
using System.Globalization;

namespace LorvoLin.Core.Catalog;

/// <summary>
/// Builds the channel groups of the Ultra provider, whose group names follow
/// a country scheme ("PERÚ·DEPORTES", "FÚTBOL PERÚ·…"). Channels without a
/// media code are excluded, adult groups are left out unless adult content
/// is enabled, and Peru comes first.
/// </summary>
public static class UltraGroups
{
    public static IReadOnlyList<ChannelGroup> Build(IEnumerable<Channel> channels, bool adultEnabled) =>
        channels
            .Where(c => c.MediaCode.Length > 0 && (adultEnabled || !ChannelGroups.IsAdultGroup(c.Group)))
            .GroupBy(c => (c.GroupId, c.Group))
            .OrderBy(g => Priority(g.Key.Group)) // Peru first, then the other markets
            .ThenBy(g => g.Key.GroupId)          // natural country order
            .Select(g => new ChannelGroup(
                g.Key.GroupId,
                g.Key.Group,
                g.GroupBy(c => c.Name.Trim().ToLowerInvariant())
                 .Select(d => d.First())
                 .OrderBy(c => c.Name, StringComparer.Create(new CultureInfo("es"), ignoreCase: false))
                 .ToList()))
            .Where(g => g.Channels.Count > 0)
            .ToList();

    // "#COUNTRY·TYPE" group names: the country is the part before the '·'.
    // Peru leads, the rest share the same priority.
    private static readonly string[] First = ["PERÚ", "FÚTBOL PERÚ"];

    private static int Priority(string group)
    {
        // Takes the text before the first '·', or the whole name when there is none. For example,
        // "PERÚ·X" ranks 0, "FÚTBOL PERÚ" ranks 1 and any other name ranks 2.
        var dot = group.IndexOf('·');
        var country = (dot < 0 ? group : group[..dot]).Trim().ToUpperInvariant();
        var i = Array.IndexOf(First, country);
        if (i >= 0) return i;
        return First.Length;
    }
}
