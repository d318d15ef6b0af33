/*
 * Turns SubRip text into a list of cues sorted by start time, and finds the caption text on screen
 * at a given millisecond. Parse reads each timing line plus the non-blank lines after it as one
 * cue and converts both timestamps through Ms. At runs a binary search over that sorted list, so
 * it needs Parse's output or another list sorted by StartMs.
 */
using System.Text.RegularExpressions;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Minimal SubRip parser + time-based lookup. Accepts ',' or '.' decimals, strips inline tags and
/// numeric-only cue ids, and tolerates a UTF-8 BOM / CRLF. Cues are returned sorted by start and
/// looked up with a binary search.
/// </summary>
public static class Srt
{
    /// <summary>
    /// Groups 1–4 hold the start hours, minutes, seconds and fraction, and groups 5–8 hold the end;
    /// Ms reads four groups from a given offset.
    /// </summary>
    private static readonly Regex Timing = new(
        @"(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})\s*-->\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})",
        RegexOptions.Compiled);

    private static readonly Regex Tags = new(@"<[^>]+>|\{\\[^}]*\}", RegexOptions.Compiled);

    public static IReadOnlyList<SubCue> Parse(string text)
    {
        var cues = new List<SubCue>();
        // All line endings become '\n' before the split, so the blank-line test sees empty
        // strings; the BOM is trimmed only at the very start of the text.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            Match m = Timing.Match(lines[i]);
            if (!m.Success)
            {
                continue;
            }

            var body = new List<string>();
            // A cue body runs until the next blank line or the end of the text; cue numbers before
            // a timing line never match and are skipped.
            while (i + 1 < lines.Length && lines[i + 1].Trim().Length > 0)
            {
                body.Add((lines[++i]).Trim());
            }

            string t = Tags.Replace(string.Join("\n", body), "").Trim();
            // A cue whose text is empty once tags are stripped is dropped.
            if (t.Length > 0)
            {
                cues.Add(new SubCue(Ms(m, 1), Ms(m, 5), t));
            }
        }

        cues.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        return cues;
    }

    /// Text for the cue at/just before <paramref name="ms"/> (empty when nothing is showing).
    public static string At(IReadOnlyList<SubCue> cues, long ms)
    {
        // Finds the last cue that starts at or before ms; found stays -1 when ms comes before
        // every cue, which gives an empty result.
        int lo = 0;
        int hi = cues.Count - 1;
        int found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (cues[mid].StartMs <= ms)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        var show = new List<string>();
        // Checks that cue and up to three earlier ones and keeps those still running; inserting at
        // the front keeps them in start order. For ms 5000 with cues 1000–3000 and 4000–7000, only
        // the second shows.
        for (int k = found; k >= 0 && k > found - 4; k--)
        {
            if (cues[k].EndMs > ms)
            {
                show.Insert(0, cues[k].Text);
            }
        }

        return string.Join("\n", show);
    }

    /// <summary>
    /// For 01:02:03,5 this gives ((1*60+2)*60+3)*1000 + 500 = 3723500, because the fraction is
    /// padded on the right to three digits.
    /// </summary>
    private static long Ms(Match m, int g) =>
        ((long.Parse(m.Groups[g].Value) * 60 + long.Parse(m.Groups[g + 1].Value)) * 60 + long.Parse(m.Groups[g + 2].Value)) * 1000
        + long.Parse(m.Groups[g + 3].Value.PadRight(3, '0'));
}
