/*
 * Answers which streaming platforms carry a catalogue item by matching normalized titles against a
 * downloaded index of 64-bit title hashes. EnsureAsync, under Lock, loads the disk copy once and
 * then at most daily asks the server for a newer one. Parse or ReadFile builds the data, and Apply
 * swaps it in, clears Cache and raises Changed. Lookups go from MaskOf (cached) to Compute, which
 * hashes every title variant with Fnv. It binary-searches the sorted _hashes and ORs the platform
 * bits of every entry whose series flag and year fit the item.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorvoLin.Core.Vod;

/// <summary>Una plataforma del panel de filtros.</summary>
public sealed record StreamPlatform(string Key, string Name);

/// <summary>Índice título→plataforma descargado y guardado en disco.
///
/// Las claves van como FNV-1a de 64 bits y no con <c>string.GetHashCode()</c>,
/// porque el hash de un string en .NET es randomizado entre procesos y el
/// índice guardado dejaría de casar.</summary>
public static class PlatformIndex
{
    private static readonly string Endpoint = Hosts.Url("https://platforms-api.example/platforms");
    /// <summary>
    /// The file name includes this number, so a different value reads and writes a separate file
    /// and never a file in another layout.
    /// </summary>
    private const int Format = 1;
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);
    /// <summary>
    /// Minimum gap between download attempts, counted from the start of the last attempt whether it
    /// succeeded or failed.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(25);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(110) };
    /// <summary>
    /// Serializes EnsureAsync, so the disk load, the download and the call to Apply never overlap
    /// each other.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);

    /// <summary>Lista por defecto hasta que se carga un índice.</summary>
    public static IReadOnlyList<StreamPlatform> Platforms { get; private set; } = new[]
    {
        new StreamPlatform("netflix", "Netflix"),
        new StreamPlatform("prime", "Prime Video"),
        new StreamPlatform("hbo", "HBO Max"),
        new StreamPlatform("disney", "Disney+"),
        new StreamPlatform("apple", "Apple TV+"),
        new StreamPlatform("paramount", "Paramount+"),
        new StreamPlatform("crunchyroll", "Crunchyroll"),
    };

    /// <summary>
    /// Sorted ascending and parallel to _packed: entry i of each describes the same title variant,
    /// and one hash may repeat for several entries.
    /// </summary>
    private static long[] _hashes = Array.Empty<long>();
    /// <summary>bits 0-15 máscara de plataformas, bit 16 serie, desde el bit 17 el año.</summary>
    private static int[] _packed = Array.Empty<int>();
    /// <summary>
    /// Date string reported by the server, sent back as have= so the server can answer that nothing
    /// changed.
    /// </summary>
    private static string _generatedAt = "";
    private static DateTime _lastTry = DateTime.MinValue;

    /// <summary>Caché de máscaras por elemento; se vacía al aplicar un índice nuevo.</summary>
    private static readonly ConcurrentDictionary<string, int> Cache = new();

    public static event Action? Changed;
    public static event Action<string>? Log;

    public static bool IsLoaded => _hashes.Length > 0;

    private static readonly Regex Parens = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);
    private static readonly Regex NonWord = new(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);
    private static readonly Regex Season = new(@"\s+(t|s|temp|temporada|season)\s?\d{1,2}$",
        RegexOptions.Compiled);
    private static readonly Regex Article = new(@"^(the|el|la|los|las) ", RegexOptions.Compiled);

    /// <summary>Normaliza un título: sin acentos, paréntesis ni signos, en minúsculas y
    /// sin artículo inicial. Con <paramref name="series"/> quita además la marca de
    /// temporada final.</summary>
    public static string Norm(string? title, bool series = false)
    {
        // For "El Señor (2001) T2" with series: FormKD splits ñ into n plus a combining tilde,
        // which is dropped, giving "el senor (2001) t2". The parens go, which gives "el senor t2".
        // The season suffix goes, which gives "el senor". Then the article goes, which gives
        // "senor".
        string t = (title ?? "").Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(t.Length);
        foreach (char c in t)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        t = sb.ToString().ToLowerInvariant();
        t = Parens.Replace(t, " ");
        t = NonWord.Replace(t, " ").Trim();
        if (series) t = Season.Replace(t, "");
        return Article.Replace(t, "");
    }

    public static int MaskOf(VodItem item)
    {
        // Returns 0 before any index is loaded and caches nothing, so items are computed again
        // once data arrives.
        if (_hashes.Length == 0) return 0;
        string key = $"{item.ContentId}|{item.Alias}|{item.Year}|{item.ProgramType}";
        if (Cache.TryGetValue(key, out int cached)) return cached;
        // A mask computed on an index that Apply has replaced meanwhile is returned but not cached.
        long[] before = _hashes;
        int mask = Compute(item);
        lock (Cache) if (before == _hashes) Cache[key] = mask;
        return mask;
    }

    public static IReadOnlyList<StreamPlatform> PlatformsOf(VodItem item)
    {
        int mask = MaskOf(item);
        if (mask == 0) return Array.Empty<StreamPlatform>();
        // Bit i selects Platforms[i]. For example, mask 5 (binary 101) yields the first and third
        // platforms.
        return Platforms.Where((_, i) => (mask >> i & 1) == 1).ToList();
    }

    /// <summary>Máscara de bits de las claves marcadas, según el orden de <see cref="Platforms"/>.</summary>
    public static int MaskOfKeys(IEnumerable<string> keys)
    {
        // Unknown keys are ignored, duplicates count once, and an empty input gives 0.
        HashSet<string> wanted = keys.ToHashSet();
        int mask = 0;
        for (int i = 0; i < Platforms.Count; i++)
            if (wanted.Contains(Platforms[i].Key)) mask |= 1 << i;
        return mask;
    }

    private static int Compute(VodItem item)
    {
        // ProgramType wins when not empty, and ContentType is used otherwise.
        string pt = (item.ProgramType.Length > 0 ? item.ProgramType : item.ContentType).ToLowerInvariant();
        bool series = pt is "teleplay" or "series";
        bool movie = pt == "movie";
        // Reads the first four characters of Year as the year, and anything that does not parse
        // becomes 0, which turns the year check off.
        int year = int.TryParse(new string(item.Year.Take(4).ToArray()), out int y) ? y : 0;

        var keys = new HashSet<string>();
        foreach (string title in new[] { item.Name, item.Alias })
            if (!string.IsNullOrWhiteSpace(title))
            {
                // Non-movies also try the title without its season suffix, and non-series also try
                // the plain title, so an item of unknown type tries both variants.
                if (!movie) keys.Add(Norm(title, series: true));
                if (!series) keys.Add(Norm(title, series: false));
            }

        long[] h; int[] packed;
        // Read together under the lock Apply writes them with, so both come from the same index.
        lock (Cache) { h = _hashes; packed = _packed; }
        int mask = 0;
        foreach (string k in keys)
        {
            if (k.Length == 0) continue;
            long hash = Fnv(k);
            // LowerBound finds the first entry with this hash, and the loop then walks every
            // duplicate after it.
            for (int i = LowerBound(h, hash); i < h.Length && h[i] == hash; i++)
            {
                int p = packed[i];
                bool fSeries = (p >> 16 & 1) == 1;
                int fYear = p >>> 17;
                int fPlat = p & 0xFFFF;
                // A series item accepts only series entries, a movie accepts only non-series
                // entries, and any other type accepts both.
                bool typeOk = (!series || fSeries) && (!movie || !fSeries);
                // Movies allow ±1 year, so item 2020 matches entries 2019–2021. Series accept any
                // item year from one before the entry year onward, so entry 2019 matches items
                // from 2018.
                bool yearOk = year == 0 || fYear == 0
                    || (fSeries ? year >= fYear - 1 : Math.Abs(year - fYear) <= 1);
                if (typeOk && yearOk) mask |= fPlat;
            }
        }
        return mask;
    }

    private static int LowerBound(long[] a, long v)
    {
        int lo = 0, hi = a.Length;
        // Returns the first index whose value is at least v, or a.Length. For [3,5,5,9], v=5 gives
        // 1 and v=6 gives 3. The unsigned shift keeps lo+hi from turning negative.
        while (lo < hi) { int mid = (lo + hi) >>> 1; if (a[mid] < v) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>FNV-1a de 64 bits sobre UTF-8 — reproducible, a diferencia de GetHashCode.</summary>
    private static long Fnv(string s)
    {
        // These are the FNV-1a 64-bit offset basis and prime, so the same string gives the same
        // hash in every process.
        ulong h = 14695981039346656037UL;
        foreach (byte b in Encoding.UTF8.GetBytes(s)) { h ^= b; h *= 1099511628211UL; }
        return (long)h;
    }

    public static async Task EnsureAsync(string dir, CancellationToken ct = default)
    {
        string file = Path.Combine(dir, $"platforms_v{Format}.bin");
        await Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The disk copy is read only while nothing is in memory. A truncated file raises
            // EndOfStreamException, an IOException, which is logged here.
            if (_hashes.Length == 0 && File.Exists(file))
            {
                try { ReadFile(file); }
                catch (Exception e) when (e is IOException or InvalidDataException) { Emit("plataformas: copia ilegible (" + e.Message + ")"); }
            }
            // A loaded index whose file was written less than a day ago needs no download.
            if (_hashes.Length > 0 && File.Exists(file)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < MaxAge) return;
            if (DateTime.UtcNow - _lastTry < RetryEvery) return;
            // Set before the request, so a failed download also waits RetryEvery before the next
            // try.
            _lastTry = DateTime.UtcNow;

            try
            {
                // have= goes only while the file exists, because "unchanged" just renews its date.
                string url = _generatedAt.Length == 0 || !File.Exists(file)
                    ? Endpoint
                    : Endpoint + "?have=" + Uri.EscapeDataString(_generatedAt);
                using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(body, cancellationToken: ct).ConfigureAwait(false);
                var root = doc.RootElement;
                // Touching the file's write time restarts the one-day freshness window without
                // rewriting the file.
                if (root.TryGetProperty("unchanged", out var u) && u.ValueKind == JsonValueKind.True)
                {
                    File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
                    Emit("plataformas: sin cambios (" + _generatedAt + ")");
                    return;
                }
                var parsed = Parse(root);
                // The temporary file is moved over the real one only after a complete write, so a
                // crash never leaves a half-written index under the real name.
                string tmp = file + ".tmp";
                WriteFile(tmp, parsed);
                File.Move(tmp, file, overwrite: true);
                Apply(parsed);
                Emit($"plataformas: índice nuevo ({_generatedAt}, {_hashes.Length} claves)");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or JsonException or IOException or InvalidDataException or KeyNotFoundException)
            { Emit("plataformas: descarga falló (" + e.Message + ")"); }
        }
        finally { Lock.Release(); }
    }

    private static Parsed Parse(JsonElement root)
    {
        string generatedAt = root.TryGetProperty("generatedAt", out var g) ? g.GetString() ?? "" : "";
        var platforms = root.GetProperty("platforms").EnumerateArray()
            .Select(p => new StreamPlatform(
                p.GetProperty("key").GetString() ?? "",
                p.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : ""))
            .ToList();

        var pairs = new List<(long H, int P)>(150_000);
        foreach (var e in root.GetProperty("items").EnumerateArray())
        {
            // Each item is an array: a type code ("t" marks series), then the year, then the
            // platform mask, then any number of title strings, each stored as its own entry.
            int i = 0; bool s = false; int yr = 0, mask = 0;
            foreach (var v in e.EnumerateArray())
                switch (i++)
                {
                    case 0: s = v.GetString() == "t"; break;
                    // Clamped to 12 bits so it fits above bit 17. For example, 2019 as a series
                    // with mask 5 packs as 2019<<17 | 1<<16 | 5.
                    case 1: yr = Math.Clamp(v.GetInt32(), 0, 4095); break;
                    case 2: mask = v.GetInt32() & 0xFFFF; break;
                    default:
                        if (v.ValueKind == JsonValueKind.String)
                            pairs.Add((Fnv(v.GetString() ?? ""), yr << 17 | (s ? 1 : 0) << 16 | mask));
                        break;
                }
        }

        // Throwing here leaves the existing index and file untouched.
        if (pairs.Count == 0 || platforms.Count == 0) throw new InvalidDataException("índice vacío");
        // Orden por hash para la búsqueda binaria de LowerBound.
        pairs.Sort((a, b) => a.H.CompareTo(b.H));
        return new Parsed(generatedAt, platforms, pairs.Select(x => x.H).ToArray(), pairs.Select(x => x.P).ToArray());
    }

    private static void Apply(Parsed p)
    {
        lock (Cache)
        {
            Platforms = p.Platforms;
            _hashes = p.Hashes;
            _packed = p.Packed;
            _generatedAt = p.GeneratedAt;
            // Cached masks come from the old index and its platform order, so they must go.
            Cache.Clear();
        }
        Changed?.Invoke();
    }

    // Formato del archivo:
    //   generatedAt
    //   n(platforms) [key, name]*
    //   n(hashes) [hash:8][packed:4]*
    private static void WriteFile(string path, Parsed p)
    {
        // ReadFile reads the fields back in exactly this order. Strings are written
        // length-prefixed by BinaryWriter.
        using var w = new BinaryWriter(File.Create(path));
        w.Write(p.GeneratedAt);
        w.Write(p.Platforms.Count);
        foreach (var x in p.Platforms) { w.Write(x.Key); w.Write(x.Name); }
        w.Write(p.Hashes.Length);
        for (int i = 0; i < p.Hashes.Length; i++) { w.Write(p.Hashes[i]); w.Write(p.Packed[i]); }
    }

    private static void ReadFile(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        string generatedAt = r.ReadString();
        int pn = r.ReadInt32();
        var platforms = Enumerable.Range(0, pn).Select(_ => new StreamPlatform(r.ReadString(), r.ReadString())).ToList();
        int n = r.ReadInt32();
        var hashes = new long[n]; var packed = new int[n];
        for (int i = 0; i < n; i++) { hashes[i] = r.ReadInt64(); packed[i] = r.ReadInt32(); }
        Apply(new Parsed(generatedAt, platforms, hashes, packed));
    }

    private static void Emit(string msg) => Log?.Invoke(msg);

    private sealed record Parsed(string GeneratedAt, IReadOnlyList<StreamPlatform> Platforms, long[] Hashes, int[] Packed);
}
