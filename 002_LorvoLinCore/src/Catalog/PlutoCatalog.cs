/*
 * Reads a JSON array of categories, each holding named items, into one flat list of channels
 * sorted by channel number. Items whose media code does not start with "http" are skipped, and
 * missing fields get defaults.
 */
using System.Text.Json;

namespace LorvoLin.Core.Catalog;

/// <summary>
/// One Pluto TV channel: a direct live stream with its channel number,
/// category and optional logo.
/// </summary>
public sealed record PlutoChannel(
    string Name,
    long Number,
    string Category,
    string StreamUrl,
    string PlayCode,
    string? LogoUrl);

public static class PlutoCatalog
{
    public static IReadOnlyList<PlutoChannel> Load(string path)
    {
        // Trailing commas and comments are accepted. The document is disposed when Load returns,
        // after every value has been read out of it.
        using var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });
        var result = new List<PlutoChannel>();
        // The root must be a JSON array. A category without "items" is skipped, and one without
        // "name" gets an empty category.
        foreach (var cat in doc.RootElement.EnumerateArray())
        {
            var category = cat.TryGetProperty("name", out var cn) ? cn.GetString() ?? "" : "";
            if (!cat.TryGetProperty("items", out var items)) continue;
            foreach (var it in items.EnumerateArray())
            {
                var media = it.TryGetProperty("media_code", out var m) ? m.GetString() : null;
                if (string.IsNullOrEmpty(media) || !media.StartsWith("http")) continue;
                var playCode = it.TryGetProperty("playCode", out var p) ? p.GetString() : null;
                // A missing "canal" becomes "Pluto" and a missing "numero" becomes long.MaxValue.
                // OrderBy is stable, so channels with equal numbers keep their file order.
                result.Add(new PlutoChannel(
                    it.TryGetProperty("canal", out var c) ? c.GetString() ?? "Pluto" : "Pluto",
                    it.TryGetProperty("numero", out var n) ? n.GetInt64() : long.MaxValue,
                    category,
                    media,
                    playCode ?? "",
                    it.TryGetProperty("logo", out var l) ? l.GetString() : null));
            }
        }
        // Sorted by channel number; channels without one go last.
        return result.OrderBy(c => c.Number).ToList();
    }
}
