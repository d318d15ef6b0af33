/*
 * Builds a per-channel programme guide for the catalogue's Pluto channels and hands it to the EPG
 * repository. RefreshAsync serialises callers on a semaphore and skips work while the last
 * successful load is under thirty minutes old. LoadAsync maps each guide channelId to the
 * catalogue channel name and fetches timelines in batches with the session token. It then parses
 * each entry into a titled EpgProgram with epoch-millisecond bounds and passes the whole
 * dictionary to SetPlutoGuide in one call.
 */
using System.Text.Json;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;

namespace LorvoLin.Core.Epg;

/// <summary>
/// Guía (EPG) para los canales Pluto TV del catálogo principal, con los programas de su
/// propio timeline de Pluto. Va aparte del XMLTV: sus ids internos (<c>PlutoTV-xxxxx</c>) no
/// casan con los del XMLTV de Pluto ni con la clave del catálogo.
/// </summary>
public sealed class PlutoEpg
{
    /// <summary>
    /// The window starts two hours back so programmes already airing still appear. With the
    /// 720-minute duration it covers now−2 h to now+10 h.
    /// </summary>
    private static readonly TimeSpan Past = TimeSpan.FromHours(2);
    private const int DurationMin = 720;   // el timeline solo admite hasta 12 h por consulta
    /// <summary>
    /// For example, 120 channel ids become three requests of 50, 50 and 20 ids.
    /// </summary>
    private const int Batch = 50;          // canales por consulta del timeline
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    private readonly PlutoSource _pluto;
    private readonly EpgRepository _epg;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// MinValue makes the first RefreshAsync call always load.
    /// </summary>
    private DateTime _lastLoadUtc = DateTime.MinValue;

    public PlutoEpg(PlutoSource pluto, EpgRepository epg)
    {
        _pluto = pluto;
        _epg = epg;
    }

    public event Action<string>? Log;

    /// <summary>
    /// Recarga la guía si ha caducado (API v2 <c>guide/timelines</c> autenticado).
    /// </summary>
    public async Task RefreshAsync(IReadOnlyList<Channel> plutoChannels, CancellationToken ct = default)
    {
        // A second concurrent caller waits here, then sees the fresh timestamp and returns without
        // loading again.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (DateTime.UtcNow - _lastLoadUtc < MaxAge) return;
            await LoadAsync(plutoChannels, ct).ConfigureAwait(false);
            // The timestamp is set only after LoadAsync returns normally, so a failed load is
            // retried on the next call.
            _lastLoadUtc = DateTime.UtcNow;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            Emit($"PlutoEPG: no se pudo actualizar ({ex.Message})");
        }
        finally { _lock.Release(); }
    }

    private async Task LoadAsync(IReadOnlyList<Channel> plutoChannels, CancellationToken ct)
    {
        // channelId del guide → nombre del canal del catálogo (la EPG se indexa por esa clave).
        var byChannelId = new Dictionary<string, string>();
        foreach (var c in plutoChannels)
        {
            if (!PlutoSource.IsPlutoPlayCode(c.PlayCode)) continue;
            var cid = PlutoSource.ChannelId(c);
            // If several channels share an id, the first one wins.
            if (cid.Length > 0 && c.Name.Length > 0 && !byChannelId.ContainsKey(cid))
                byChannelId[cid] = c.Name;
        }
        // An empty mapping returns normally, so RefreshAsync still records it as a completed load.
        if (byChannelId.Count == 0) return;

        var session = await _pluto.EnsureSessionAsync(ct).ConfigureAwait(false);

        var start = DateTime.UtcNow - Past;
        string startIso = start.ToString("yyyy-MM-dd'T'HH:mm:ss.000'Z'");

        // El timeline rellena toda la ventana (duration máx. 720 min), sin la paginación de clips.
        var programsByName = new Dictionary<string, List<EpgProgram>>();
        foreach (var chunk in byChannelId.Keys.Chunk(Batch))
        {
            string url = $"{session.Channels}/v2/guide/timelines" +
                         $"?duration={DurationMin}&start={Uri.EscapeDataString(startIso)}&channelIds={string.Join(",", chunk)}";
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.Token);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // A response without "data" skips only that batch.
            if (!doc.RootElement.TryGetProperty("data", out var list)) continue;

            foreach (var item in list.EnumerateArray())
            {
                string cid = item.TryGetProperty("channelId", out var idEl) ? idEl.GetString() ?? "" : "";
                if (!byChannelId.TryGetValue(cid, out string? name)) continue;
                if (!item.TryGetProperty("timelines", out var timelines)) continue;
                // Programmes are grouped by catalogue name, so two ids mapped to the same name
                // share one list.
                if (!programsByName.TryGetValue(name, out var progs))
                    programsByName[name] = progs = [];

                foreach (var t in timelines.EnumerateArray())
                {
                    long s = ParseIsoMs(t.TryGetProperty("start", out var se) ? se.GetString() ?? "" : "");
                    long e = ParseIsoMs(t.TryGetProperty("stop", out var stEl) ? stEl.GetString() ?? "" : "");
                    // Missing or unparseable times parse to 0 and are dropped, as are zero-length
                    // or reversed slots.
                    if (s <= 0 || e <= s) continue;
                    progs.Add(new EpgProgram(DisplayTitle(t), s, e));
                }
            }
        }

        // This is reached only if every batch succeeded. An exception in any batch leaves the
        // repository untouched.
        _epg.SetPlutoGuide(programsByName);
        Emit($"PlutoEPG: guía de {programsByName.Count} canales Pluto");
    }

    private static string DisplayTitle(JsonElement t)
    {
        string series = t.TryGetProperty("title", out var ti) ? ti.GetString() ?? "" : "";
        if (series.Length == 0) series = "Programa";
        if (!t.TryGetProperty("episode", out var el))
            return series;

        // For example, season 2 and number 5 give "Title · T2 E5", while season 0 and number 3
        // give "Title · E3".
        int season = el.TryGetProperty("season", out var se) ? se.GetInt32() : -1;
        int number = el.TryGetProperty("number", out var numEl) ? numEl.GetInt32() : -1;
        if (season > 0 && number > 0) return $"{series} · T{season} E{number}";
        if (number > 0) return $"{series} · E{number}";
        return series;
    }

    private static long ParseIsoMs(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // For example, "T10:00:00Z" becomes "T10:00:00.000Z". A string without a dot or a 'Z' is
        // left unchanged.
        if (!s.Contains('.')) s = s.Replace("Z", ".000Z");
        return DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUnixTimeMilliseconds()
            : 0;
    }

    private void Emit(string msg) => Log?.Invoke(msg);
}
