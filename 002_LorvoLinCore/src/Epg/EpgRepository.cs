/*
 * Keeps a programme guide in memory, downloaded as JSON and saved to a cache file, plus a second
 * guide set separately. RefreshAsync runs one call at a time. It reads the cache only while
 * nothing is loaded and skips the network while the file is under three hours old. Otherwise it
 * fetches, loads and rewrites the cache. Lookups merge both guides by a trimmed, lowercased name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LorvoLin.Core.Epg;

/// <summary>
/// Guía de programación: de cada canal, lo que se emite y lo que viene, con su hora
/// de comienzo y de fin. La guía se baja entera del extremo y se guarda una copia,
/// que sirve si el extremo no responde en el momento de arrancar.
/// </summary>
public sealed class EpgRepository
{
    /// <summary>Edad de la copia a partir de la cual se vuelve a pedir la guía</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(3);

    private static readonly string Endpoint = Hosts.Url("https://epg-api.example/epg");

    private readonly string _file;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(110) };
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Names from the feed are stored as given, not passed through Key, so they match lookups only
    /// if they are already trimmed and lowercase.
    /// </summary>
    private Dictionary<string, int> _keys = new();
    private List<List<EpgProgram>> _channels = new();

    public EpgRepository(string cacheFile) => _file = cacheFile;

    /// <summary>Se avisa cuando cambia la guía</summary>
    public event Action? Changed;

    /// <summary>Lo que va pasando</summary>
    public event Action<string>? Log;

    /// <summary>
    /// This is true even if every programme of the channel has ended.
    /// </summary>
    public bool HasGuide(string channelName) =>
        _keys.ContainsKey(Key(channelName)) || _pluto.ContainsKey(Key(channelName));

    /// <param name="nowMs">el instante mirado, en milisegundos Unix (ahora por defecto)</param>
    public IReadOnlyList<EpgProgram> ProgramsFor(string channelName, long? nowMs = null)
    {
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var programs = new List<EpgProgram>();
        if (_keys.TryGetValue(Key(channelName), out var i) && i < _channels.Count)
            programs.AddRange(_channels[i]);
        if (_pluto.TryGetValue(Key(channelName), out var pm))
            programs.AddRange(pm);
        // Both guides are joined without removing overlaps, and a programme ending exactly at now
        // is dropped.
        return programs.Where(p => p.EndMs > now).OrderBy(p => p.StartMs).ToList();
    }

    /// <summary>
    /// Mezcla la guía de Pluto, por nombre de canal, con la del extremo.
    /// </summary>
    public void SetPlutoGuide(Dictionary<string, List<EpgProgram>> entries)
    {
        // Names are normalised with Key. Two names that normalise alike, such as "News" and "
        // news", make ToDictionary throw.
        _pluto = entries.ToDictionary(kv => Key(kv.Key), kv => kv.Value.OrderBy(p => p.StartMs).ToList());
        Emit($"PlutoEPG: mezclada guía de {_pluto.Count} canales");
        Changed?.Invoke();
    }

    private Dictionary<string, List<EpgProgram>> _pluto = new();

    /// <summary>Título de lo que está en marcha ahora, si el extremo lo sabe</summary>
    public string? NowTitle(string channelName)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return ProgramsFor(channelName, now).FirstOrDefault(p => p.IsOnAir(now))?.Title;
    }

    /// <summary>Actualiza desde la red; si no pudo, se queda con lo que ya había</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cache is read only while nothing is loaded, so later calls go straight to the
            // age check.
            if (_keys.Count == 0 && File.Exists(_file))
            {
                try { Load(await File.ReadAllTextAsync(_file, ct).ConfigureAwait(false)); }
                // una copia rota no debe estorbar el arranque
                catch (Exception e) when (e is JsonException or IOException or KeyNotFoundException)
                { Emit($"EPG: copia ilegible ({e.Message})"); }
            }

            // Age comes from the file's write time: a copy written two hours ago skips the
            // network, and one four hours old is fetched again.
            if (File.Exists(_file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(_file) < MaxAge)
                return;

            string json;
            // Only a cancellation requested through ct escapes. Timeouts, parse errors and other
            // failures are logged, and the old guide stays.
            try
            {
                json = await _http.GetStringAsync(Endpoint, ct).ConfigureAwait(false);
                // The reply is parsed before saving, so one that fails to load is never written to
                // the cache.
                Load(json);
                try { await File.WriteAllTextAsync(_file, json, ct).ConfigureAwait(false); }
                catch (IOException) { /* la próxima vez se rehace */ }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            { Emit("EPG: no se pudo actualizar (" + e.Message + ")"); }
        }
        finally { _lock.Release(); }
    }

    private void Load(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var keys = new Dictionary<string, int>();
        foreach (var p in root.GetProperty("keys").EnumerateObject())
            keys[p.Name] = p.Value.GetInt32();

        // Each channel is an array of [start, end, title] entries in Unix seconds, multiplied by
        // 1000, so 60 becomes 60000 ms.
        var channels = new List<List<EpgProgram>>();
        foreach (var ch in root.GetProperty("channels").EnumerateArray())
            channels.Add(ch.EnumerateArray()
                .Select(p => new EpgProgram(
                    Title:   p[2].GetString() ?? "",
                    StartMs: p[0].GetInt64() * 1000,
                    EndMs:   p[1].GetInt64() * 1000))
                .ToList());

        // Both fields are replaced only after the whole parse succeeds, so a failing document
        // leaves the previous guide intact.
        _keys = keys;
        _channels = channels;
        Emit($"EPG: guía de {keys.Count} canales");
        Changed?.Invoke();
    }

    private static string Key(string name) => name.Trim().ToLowerInvariant();

    private void Emit(string msg) => Log?.Invoke(msg);
}

/// <param name="Title">lo que da el programa</param>
/// <param name="StartMs">comienzo, en milisegundos Unix</param>
/// <param name="EndMs">fin, en milisegundos Unix</param>
public sealed record EpgProgram(string Title, long StartMs, long EndMs)
{
    /// <summary>
    /// The end is exclusive: a programme from 1000 to 2000 is on air at 1999 but not at 2000.
    /// </summary>
    public bool IsOnAir(long nowMs) => StartMs <= nowMs && nowMs < EndMs;
}
