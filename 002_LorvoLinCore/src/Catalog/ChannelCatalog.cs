/*
 * Reads one or more seed JSON files into a flat list of channels sorted by channel number. LoadAll
 * calls Load once for each file that exists and passes it a running group-index offset. That way
 * category positions keep counting across files instead of restarting at zero, and
 * ChannelGroups.Build later groups and orders the tabs by that position. Load walks the top-level
 * array and skips categories that have no items array. It also skips items that lack a playCode or
 * media_code, and it fills in defaults for optional fields that are absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLin.Core.Catalog;

/// <summary>
/// Builds the runtime channel list from the seed JSON files. Top-level entries are
/// categories; every item with both a <c>playCode</c> and a <c>media_code</c> becomes a
/// channel, tagged with its category's name, id and position.
/// </summary>
public static class ChannelCatalog
{
    public static IReadOnlyList<Channel> LoadAll(params string[] paths)
    {
        var all = new List<Channel>();
        var offset = 0;

        foreach (var path in paths.Where(File.Exists))
        {
            var loaded = Load(path, offset);
            all.AddRange(loaded);
            // The next file starts one past the highest position that produced a channel. For
            // example, channels at positions 0 and 2 make the next file start at 3. A file with no
            // channels leaves the offset unchanged.
            offset = loaded.Count == 0 ? offset : loaded.Max(c => c.GroupIndex) + 1;
        }

        // OrderBy is stable, so channels with equal numbers keep file order. This includes all
        // channels without a numero, which get long.MaxValue and so end up last.
        return all.OrderBy(c => c.Number).ToList();
    }

    public static IReadOnlyList<Channel> Load(string path, int groupIndexOffset = 0)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        var channels = new List<Channel>();
        // Starting one below the offset lets the increment give the first entry exactly the
        // offset. The counter advances for every entry, even for entries skipped because they have
        // no items.
        var groupIndex = groupIndexOffset - 1;
        foreach (var group in doc.RootElement.EnumerateArray())
        {
            groupIndex++;
            var name = group.TryGetProperty("name", out var gn) ? gn.GetString() ?? "" : "";
            var categoryId = group.TryGetProperty("id", out var gi) && gi.TryGetInt64(out var gid) ? gid : 0L;
            if (!group.TryGetProperty("items", out var items)) continue;

            foreach (var item in items.EnumerateArray())
            {
                var playCode = item.TryGetProperty("playCode", out var pc) ? pc.GetString() : null;
                var mediaCode = item.TryGetProperty("media_code", out var mc) ? mc.GetString() : null;
                if (string.IsNullOrEmpty(playCode) || string.IsNullOrEmpty(mediaCode)) continue;

                // canal falls back to playCode, and a missing numero sorts last. A numero or
                // expira that is not a JSON number makes GetInt64 throw, which aborts the whole
                // load.
                channels.Add(new Channel(
                    item.TryGetProperty("canal", out var canal) ? canal.GetString() ?? playCode : playCode,
                    item.TryGetProperty("numero", out var num) ? num.GetInt64() : long.MaxValue,
                    mediaCode,
                    item.TryGetProperty("token", out var tok) ? tok.GetString() ?? "" : "",
                    item.TryGetProperty("expira", out var exp) ? exp.GetInt64() : 0,
                    playCode,
                    item.TryGetProperty("logo", out var logo) ? logo.GetString() : null,
                    name,
                    categoryId,
                    groupIndex));
            }
        }

        return channels.OrderBy(c => c.Number).ToList();
    }

    private sealed record SeedGroup(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("items")] List<SeedItem> Items);

    private sealed record SeedItem(
        [property: JsonPropertyName("canal")] string Canal,
        [property: JsonPropertyName("numero")] long Numero,
        [property: JsonPropertyName("media_code")] string MediaCode,
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("expira")] long Expira,
        [property: JsonPropertyName("playCode")] string PlayCode,
        [property: JsonPropertyName("logo")] string? Logo);
}
