/*
 * Groups Mundo channels by group id and name, removing channels with an empty media code. Groups
 * are ordered with Peru first and the rest by a Spanish-culture comparer. Repeated channel names
 * within a group are reduced to one, and adult groups are removed unless adultEnabled is set.
 */
using System.Globalization;

namespace LorvoLin.Core.Catalog;

/// <summary>
/// Builds the channel groups of the Mundo provider. Every Mundo channel
/// carries a `PlayCode` of the form "mundo~…". Peru comes first, then the
/// other groups in Spanish name order.
/// </summary>
public static class MundoGroups
{
    /// <summary>
    /// `playCode` prefix of the Mundo provider's channels (`"mundo~<id>"`).
    /// </summary>
    public const string PlayCodePrefix = "mundo~";

    /// <summary>
    /// The prefix match is ordinal, so it is case-sensitive, and a null channel gives false.
    /// </summary>
    public static bool IsMundoChannel(Channel c) =>
        c != null && c.PlayCode.StartsWith(PlayCodePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Builds `ChannelGroup`s from raw Mundo-provider channels. Channels
    /// without a media code are excluded, duplicate names within a group are
    /// dropped, and adult groups are left out unless adult content is enabled.
    /// </summary>
    public static IReadOnlyList<ChannelGroup> Build(IEnumerable<Channel> channels, bool adultEnabled)
    {
        var comparer = StringComparer.Create(new CultureInfo("es"), ignoreCase: false);
        // Groups are keyed by id and name together. Within a group, names that differ only in case
        // or surrounding spaces count as one, and the first in input order is kept. No group is
        // ever empty, because empty media codes are removed before grouping.
        return channels
            .Where(c => c.MediaCode.Length > 0)
            .GroupBy(c => (c.GroupId, c.Group))
            .OrderBy(g => IsPeru(g.Key.Group) ? 0 : 1) // Peru first
            .ThenBy(g => g.Key.Group, comparer)
            .Select(g => new ChannelGroup(
                g.Key.GroupId,
                g.Key.Group,
                g.GroupBy(c => c.Name.Trim().ToLowerInvariant())
                 .Select(d => d.First())
                 .OrderBy(c => c.Name, comparer)
                 .ToList()))
            .Where(g => g.Channels.Count > 0 && (adultEnabled || !ChannelGroups.IsAdultGroup(g.Name)))
            .ToList();
    }

    /// <summary>
    /// Only the accented "Perú" matches, ignoring case and surrounding spaces. "Peru" without the
    /// accent does not.
    /// </summary>
    private static bool IsPeru(string group) =>
        group.Trim().Equals("Perú", StringComparison.OrdinalIgnoreCase);
}
