using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LorvoLin.Core.External;

/// <summary>Agenda de eventos de un proveedor: canales del evento + hora (24h).
/// La hora se interpreta en la zona del proveedor (<paramref name="TimeZone"/>).</summary>
public sealed record MatchEvent(string League, string Title, string TimeRaw,
    IReadOnlyList<MatchChannel> Channels,
    string TimeZone = "GMT+1", string Country = "", string Date = "",
    string Sport = "", bool Featured = false, string ImageUrl = "");

/// <summary>Canal de un evento: nombre, calidad y stream id que entienden los resolvers.</summary>
public sealed record MatchChannel(string Name, string Quality, string StreamId);

/// <summary>
/// Proveedor de streams de <c>futbollibretv.sx</c>: agenda JSON de eventos y resolvers
/// <c>…?stream=…</c> que entregan el HLS con referer forzado.
/// </summary>
public sealed class FutbolSource : System.IDisposable
{
    public const string PlayCodePrefix = "futbol~";

    private static readonly Regex Event = new(
        @"clase:\s*""([^""]*)""\s*,\s*titulo:\s*""([^""]*)""\s*,\s*hora:\s*""([^""]*)""\s*,\s*canales:\s*\[(.*?)\]",
        RegexOptions.Singleline);
    private static readonly Regex Canal = new(
        @"nombre:\s*""([^""]*)""\s*,\s*calidad:\s*""([^""]*)""\s*,\s*url:\s*""([^""]*)""");
    private static readonly Regex RParam = new(@"\?r=([A-Za-z0-9+/=]+)");
    private static readonly Regex StreamId = new(@"stream=([a-z0-9_]+)");

    private static readonly string Base = Hosts.Url("https://futbollibretv.sx");
    private static readonly string Resolver = Hosts.Url("https://streamtp-golden1.click/global1.php?stream=");
    private const string ResolverOrigin = "https://streamtp-golden1.click/";
    /// <summary>Agenda del portal (diaries.json).</summary>
    private static readonly string PlayAgenda = Hosts.Url("https://api.wqxag.com/diaries.json");
    /// <summary>Agenda de la comunidad (agenda.json) y su CDN de imágenes.</summary>
    private static readonly string Agenda18 = Hosts.Url("https://agenda18.com/agenda.json");
    private static readonly string Agenda18Images = Hosts.Url("https://img.agenda18.com");

    // ── LA18HD: primera fuente; canal.php publica la playlist en `playbackURL` ──
    private static readonly string La18Resolver = Hosts.Url("https://la18hd.su/vivo/canal.php?stream=");
    private const string La18Origin = "https://la18hd.su/";

    private const string Ua = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/130.0.0.0 Safari/537.36 Edg/130.0.2849.80";

    public static bool IsFutbolPlayCode(string playCode) => playCode.StartsWith(PlayCodePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Resuelve el stream id a una playlist reproducible junto con las cabeceras
    /// (User-Agent y Referer) que pide su fuente; null si ninguna fuente responde.
    /// </summary>
    public async Task<ExternalStream?> ResolveStreamAsync(string streamId, CancellationToken ct = default)
    {
        var playable = await ResolvePlayableAsync(streamId, _http, ct).ConfigureAwait(false);
        return playable is null ? null : new ExternalStream(playable.Value.Url, Headers(playable.Value.Referer));
    }

    /// <summary>Comprobación rápida: alguna fuente entrega una playlist válida para el id.</summary>
    public async Task<bool> IsOnAirAsync(string streamId, CancellationToken ct = default) =>
        await ResolvePlayableAsync(streamId, _check, ct).ConfigureAwait(false) is not null;

    private static IReadOnlyDictionary<string, string> Headers(string referer) => new Dictionary<string, string>
    {
        ["User-Agent"] = Ua, ["Referer"] = referer,
    };

    /// <summary>
    /// Primera fuente (LA18, golden fijo, tvf90) cuya playlist ADEMÁS responda a un GET
    /// con el perfil del playback.
    /// </summary>
    private async Task<(Uri Url, string Referer)?> ResolvePlayableAsync(string streamId, HttpClient http, CancellationToken ct)
    {
        if (await GetAsync(http, La18Resolver + streamId, La18Origin, null, ct).ConfigureAwait(false) is { } la18Html
            && PlaybackUrl.Match(la18Html) is { Success: true } pb
            && Uri.TryCreate(pb.Groups[1].Value.Replace("\\/", "/"), UriKind.Absolute, out var la18Url)
            && await PlaylistOkAsync(la18Url, La18Origin, http, ct).ConfigureAwait(false))
        {
            return (la18Url, La18Origin);
        }

        // Golden: hasta dos intentos de resolver
        Uri? golden = null;
        for (var i = 0; i < 2 && golden is null; i++)
        {
            golden = await ResolveGoldenAsync(streamId, http, ct).ConfigureAwait(false);
        }
        if (golden is not null
            && await PlaylistOkAsync(golden, ResolverOrigin, http, ct).ConfigureAwait(false))
        {
            return (golden, ResolverOrigin);
        }

        if (await ResolveTvf90Async(streamId, http, ct).ConfigureAwait(false) is { } tvf
            && await PlaylistOkAsync(tvf, "https://tvf90.com/", http, ct).ConfigureAwait(false))
        {
            return (tvf, "https://tvf90.com/");
        }
        return null;
    }

    /// <summary>GET de la playlist con UA+Referer del perfil de playback: ok si trae #EXTM3U.</summary>
    private static async Task<bool> PlaylistOkAsync(Uri url, string referer, HttpClient http, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", Ua);
            req.Headers.TryAddWithoutValidation("Referer", referer);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode
                && (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).StartsWith("#EXTM3U");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>Ruta golden: la página del resolver publica la playlist en `playbackURL`.</summary>
    private static async Task<Uri?> ResolveGoldenAsync(string streamId, HttpClient http, CancellationToken ct)
    {
        var html = await GetAsync(http, Resolver + streamId, "https://futbollibretv.sx/", null, ct).ConfigureAwait(false);
        var m = html is null ? null : PlaybackUrl.Match(html);
        return m is { Success: true } && Uri.TryCreate(m.Groups[1].Value.Replace("\\/", "/"), UriKind.Absolute, out var u) ? u : null;
    }

    /// <summary>Resolvers tvf90 `{N}.php?stream=`, probados en orden.</summary>
    private static readonly string[] Tvf90Resolvers = { Hosts.Url("https://tvf90.com/5.php?stream="), Hosts.Url("https://tvf90.com/6.php?stream=") };

    /// <summary>Resolver tvf90: la primera URL `.m3u8` que aparezca en la página de alguno de los resolvers.</summary>
    private static async Task<Uri?> ResolveTvf90Async(string streamId, HttpClient http, CancellationToken ct)
    {
        foreach (var resolver in Tvf90Resolvers)
        {
            var html = await GetAsync(http, resolver + streamId, $"https://tvf90.com/online.php?stream={streamId}",
                "https://tvf90.com", ct).ConfigureAwait(false);
            var m = html is null ? null : Tvf90M3u8.Match(html);
            if (m is { Success: true } && Uri.TryCreate(m.Value.Replace("\\/", "/"), UriKind.Absolute, out var u))
            {
                return u;
            }
        }
        return null;
    }

    private static readonly Regex PlaybackUrl = new(@"playbackURL\s*=\s*""([^""]+)""");
    private static readonly Regex Tvf90M3u8 = new(@"https?://[^""' <)]+\.m3u8[^""' <)]*");

    private static async Task<string?> GetAsync(HttpClient http, string url, string? referer, string? origin, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", Ua);
            if (referer is not null)
            {
                req.Headers.TryAddWithoutValidation("Referer", referer);
            }
            if (origin is not null)
            {
                req.Headers.TryAddWithoutValidation("Origin", origin);
            }
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false) : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<MatchEvent>> LoadAllMatchesAsync(CancellationToken ct = default)
    {
        var a18 = await GetAsync(_http, Agenda18, "https://futbollibresgol.pe/", null, ct).ConfigureAwait(false)
            ?? throw new HttpRequestException("agenda18 no respondió");
        return ParsePlayAgenda(a18, Agenda18Images)
            .Where(e => e.Sport.Length == 0 || FutbolAgenda.KnownSport(e.Sport))
            .ToList();
    }

    /// <summary>Conjunto de palabras de equipo de un <c>Title</c>: se toma el texto tras el último ':'
    /// (o el título entero), en minúsculas, sin palabras cortas ni vacías.</summary>
    private static HashSet<string> TeamsKey(string title)
    {
        var colon = title.LastIndexOf(':');
        var tail = colon >= 0 && colon < title.Length - 1 ? title[(colon + 1)..] : title;
        if (tail.Trim().Length == 0) tail = title;
        return Regex.Split(tail.ToLowerInvariant(), @"[^a-z0-9áéíóúüñ]+")
            .Where(w => w.Length > 2 && !Stopwords.Contains(w))
            .ToHashSet();
    }

    /// <summary>
    /// Fusiona agendas de proveedores independientes: los eventos de <paramref name="extra"/> que
    /// el <paramref name="primary"/> no tenga (mismos equipos) se añaden a él; los ya presentes
    /// aportan sus canales nuevos.
    /// </summary>
    public static IReadOnlyList<MatchEvent> MergeAgendas(IReadOnlyList<MatchEvent> primary, IReadOnlyList<MatchEvent> extra)
    {
        var merged = primary.ToList();
        var keys = primary.Select(e => TeamsKey(e.Title)).ToList();
        foreach (var e in extra)
        {
            var key = TeamsKey(e.Title);
            var i = keys.FindIndex(x => x.Count > 0 && key.Count > 0 && (key.IsSupersetOf(x) || x.IsSupersetOf(key)));
            if (i >= 0)
            {
                var seen = merged[i].Channels.Select(c => c.StreamId).ToHashSet();
                merged[i] = merged[i] with { Channels = [.. merged[i].Channels, .. e.Channels.Where(c => seen.Add(c.StreamId))] };
            }
            else
            {
                merged.Add(e);
                keys.Add(key);
            }
        }
        return merged;
    }

    /// <summary>Partidos del listado: cada bloque <c>clase … canales:[ … ]</c>, con sus canales.</summary>
    public static IReadOnlyList<MatchEvent> ParseMatches(string body) =>
        Event.Matches(body).Select(ev => new MatchEvent(
            ev.Groups[1].Value, ev.Groups[2].Value, ev.Groups[3].Value,
            Canal.Matches(ev.Groups[4].Value)
                .Select(c => (Name: c.Groups[1].Value, Quality: c.Groups[2].Value, StreamId: StreamIdOf(c.Groups[3].Value)))
                .Where(c => c.StreamId is not null)
                .Select(c => new MatchChannel(c.Name, c.Quality, c.StreamId!))
                .ToList())).ToList();

    /// <summary>
    /// Eventos de una agenda JSON (<c>data[].attributes</c>): descripción, hora, país, deporte,
    /// destacado y los canales de sus embeds (stream id sacado del <c>?r=</c> del iframe).
    /// </summary>
    public static IReadOnlyList<MatchEvent> ParsePlayAgenda(string body, string? imageBase = null)
    {
        var list = new List<MatchEvent>();
        JsonArray? data;
        try { data = JsonNode.Parse(body)?["data"] as JsonArray; }
        // Un cuerpo ilegible (página de error, recortado) es un fallo, no un día sin eventos.
        catch (Exception e) { throw new InvalidDataException("agenda ilegible: " + e.Message, e); }
        foreach (var service in data ?? new JsonArray())
        {
            if (service?["attributes"] is not { } attr)
            {
                continue;
            }
            var description = string.Join(' ', (attr["diary_description"]?.ToString() ?? "")
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (description.Length == 0)
            {
                continue;
            }
            // Canales (embeds)
            var channels = new List<MatchChannel>();
            var seen = new HashSet<string>();
            foreach (var e in attr["embeds"]?["data"] as JsonArray ?? new JsonArray())
            {
                var ea = e?["attributes"];
                var sid = StreamIdOf(ea?["embed_iframe"]?.ToString() ?? "");
                if (sid is null || !seen.Add(sid))
                {
                    continue;
                }
                var raw = (ea?["embed_name"]?.ToString() ?? "").Trim();
                var pipe = raw.IndexOf('|');
                var shortName = pipe > 0 ? raw[..pipe].Trim() : raw;
                channels.Add(new MatchChannel(
                    channels.Any(c => c.Name == shortName) ? raw : shortName, "", sid));
            }

            var hour = attr["diary_hour"]?.ToString() ?? "";
            var country = attr["country"]?["data"]?["attributes"];
            var image = country?["image"]?["data"]?["attributes"]?["url"]?.ToString() ?? "";
            if (image.StartsWith('/') && imageBase is not null)
            {
                image = imageBase + image;
            }
            list.Add(new MatchEvent(
                "",
                description,
                hour.Length > 5 ? hour[..5] : hour,
                channels,
                "America/Lima",
                country?["name"]?.ToString() ?? "",
                attr["date_diary"]?.ToString() ?? "",
                (attr["deportes"]?.ToString() ?? "").Trim().ToLowerInvariant(),
                attr["destacado"]?.GetValueKind() == JsonValueKind.True,
                image.StartsWith("http", StringComparison.Ordinal) ? image : ""));
        }
        return list;
    }

    /// <summary>
    /// De una url "…?r=BASE64" extrae el stream id: los ?r= que decodifican a contenido
    /// "tarjetarojita" o "/drm/" se descartan.
    /// </summary>
    private static string? StreamIdOf(string url)
    {
        var r = RParam.Match(url);
        if (!r.Success)
        {
            return null;
        }
        string payload;
        try
        {
            var b64 = r.Groups[1].Value.TrimEnd('=');
            payload = Encoding.UTF8.GetString(Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4)));
        }
        catch (FormatException)
        {
            return null;
        }
        if (payload.Contains("tarjetarojita", StringComparison.OrdinalIgnoreCase)
            || payload.Contains("/drm/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var sid = StreamId.Match(payload);
        return sid.Success ? sid.Groups[1].Value : null;
    }

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _check = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static readonly HashSet<string> Stopwords =
        new() { "vs", "fc", "cf", "sc", "cd", "ac", "ud", "the", "de", "del", "la", "los", "las" };

    public void Dispose()
    {
        _http.Dispose();
        _check.Dispose();
    }
}
