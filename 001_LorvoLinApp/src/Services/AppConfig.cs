using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Services;

/// <summary>
/// Configuración local: canal/vista al reabrir, favoritos
/// y grupo recordado.
/// </summary>
public sealed class AppConfig
{
    public string? LastGroup { get; set; }
    public string? LastPlayCode { get; set; }

    /// <summary>Último grupo y canal vistos en la vista Mundo (vista propia).</summary>
    public string? LastMundoGroup { get; set; }
    public string? LastMundoPlayCode { get; set; }

    /// <summary>Último canal visto por proveedor de televisión (uno por API).</summary>
    public string? LastPlutoPlayCode { get; set; }
    public string? LastUltraPlayCode { get; set; }

    /// <summary>Último contenido reproducido en la vista Adult.</summary>
    public string? LastAdultPlayCode { get; set; }

    /// <summary>Sección de contenido adulto activada (PIN).</summary>
    public bool AdultEnabled { get; private set; }

    public bool RemoteLogs { get; set; }

    /// <summary>PIN de protección parental.</summary>
    private string? ParentalCode { get; set; }

    /// <summary>Tamaño de los subtítulos (0 pequeño, 1 normal, 2 grande).</summary>
    public int SubtitleSize { get; set; } = 1;
    public bool ParentalCodeSet => !string.IsNullOrEmpty(ParentalCode);

    private readonly List<string> _favorites = [];

    /// <summary>
    /// Snapshot de los favoritos VOD: se guarda al marcar para que sigan
    /// listándose aunque el catálogo deje de cargar.
    /// </summary>
    private readonly Dictionary<string, VodItem> _favoriteVod = [];

    private readonly List<RecentEntry> _recents = [];
    private readonly Dictionary<string, long> _positions = [];
    private readonly Dictionary<string, double> _watched = [];
    private readonly Dictionary<string, LastEpisode> _lastEpisode = [];

    private readonly string _path;

    /// <summary>Máximo de entradas en "Vistos recientemente".</summary>
    public const int MaxRecents = 12;

    /// <summary>
    /// Última temporada/episodio reproducido de cada serie (por id de
    /// proveedor): al volver a entrar a la serie, el panel de temporadas y
    /// episodios arranca ahí en vez de en el primero.
    /// </summary>
    public LastEpisode? LastEpisodeOf(string seriesId) =>
        _lastEpisode.GetValueOrDefault(seriesId);

    public void SetLastEpisode(string seriesId, LastEpisode episode)
    {
        _lastEpisode[seriesId] = episode;
        Save();
    }

    /// <summary>Entradas recientes, del más nuevo al más viejo.</summary>
    public IReadOnlyList<RecentEntry> Recents => _recents;

    /// <summary>
    /// Registra un canal en vivo en "Vistos recientemente" (por PlayCode,
    /// el mismo id que usa la API M3U).
    /// </summary>
    public void AddRecentLive(Channel channel) =>
        AddRecent(new RecentEntry(channel.PlayCode, RecentKind.Live,
            channel.Name, (int)channel.Number, channel.LogoUrl));

    /// <summary>Quita una entrada de "Vistos recientemente" (botón contextual).</summary>
    public void RemoveRecent(RecentEntry entry) =>
        _recents.RemoveAll(r => r.Id == entry.Id && r.IsLive == entry.IsLive);

    /// <summary>Mete arriba (o sube) una entrada, dedup por (id, tipo).</summary>
    public void AddRecent(RecentEntry entry)
    {
        _recents.RemoveAll(r => r.Id == entry.Id && r.IsLive == entry.IsLive);
        _recents.Insert(0, entry);
        if (_recents.Count > MaxRecents)
            _recents.RemoveRange(MaxRecents, _recents.Count - MaxRecents);
    }

    /// <summary>Posición guardada de un video (0 si no hay).</summary>
    public long PositionOf(string key) =>
        _positions.TryGetValue(key, out var p) ? p : 0L;

    /// <summary>Fracción visto (0..1) de un video, o null si nunca se abrió.</summary>
    public double? WatchedFractionOf(string key) =>
        _watched.TryGetValue(key, out var f) ? f : null;

    /// <summary>
    /// Guarda la posición de reanudación de un video. Al terminar (quedan
    /// menos de 45 s) borra la posición y lo marca como visto.
    /// </summary>
    public void SavePosition(string key, long posMs, long durationMs)
    {
        if (key.Length == 0) return;
        var finished = durationMs > 0 && posMs >= durationMs - 45_000;
        if (finished)
            _positions.Remove(key);
        else if (posMs > 0)
            _positions[key] = posMs;
        if (durationMs > 0)
            _watched[key] = finished ? 1.0 : Math.Clamp(posMs / (double)durationMs, 0, 1);
        Save();
    }

    private AppConfig(string path) => _path = path;

    /// <summary>Carga el archivo o devuelve config vacía si no existe/falla.</summary>
    public static AppConfig Load(string configPath)
    {
        var cfg = new AppConfig(configPath);
        try
        {
            if (File.Exists(configPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                var root = doc.RootElement;
                cfg.LastGroup = root.TryGetProperty("lastGroup", out var g) ? g.GetString() : null;
                cfg.LastPlayCode = root.TryGetProperty("lastPlayCode", out var p) ? p.GetString() : null;
                cfg.LastMundoGroup = root.TryGetProperty("lastMundoGroup", out var mg) ? mg.GetString() : null;
                cfg.LastMundoPlayCode = root.TryGetProperty("lastMundoPlayCode", out var mp) ? mp.GetString() : null;
                cfg.LastPlutoPlayCode = root.TryGetProperty("lastPlutoPlayCode", out var pp) ? pp.GetString() : null;
                cfg.LastUltraPlayCode = root.TryGetProperty("lastUltraPlayCode", out var up) ? up.GetString() : null;
                cfg.LastAdultPlayCode = root.TryGetProperty("lastAdultPlayCode", out var ap) ? ap.GetString() : null;
                cfg.AdultEnabled = root.TryGetProperty("adultEnabled", out var ad) && ad.ValueKind == JsonValueKind.True;
                cfg.ParentalCode = root.TryGetProperty("parentalCode", out var pc) ? pc.GetString() : null;
                cfg.RemoteLogs = root.TryGetProperty("remoteLogs", out var rl) && rl.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("subtitleSize", out var sz) && sz.TryGetInt32(out var szv))
                    cfg.SubtitleSize = szv;
                if (root.TryGetProperty("recents", out var rec) && rec.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in rec.EnumerateArray())
                    {
                        if (cfg._recents.Count >= MaxRecents) break;
                        if (el.ValueKind == JsonValueKind.String          // legado: solo código en vivo
                            && el.GetString() is { Length: > 0 } legacy)
                        {
                            cfg._recents.Add(new RecentEntry(legacy, RecentKind.Live,
                                string.Empty, 0, null));
                            continue;
                        }
                        if (el.ValueKind != JsonValueKind.Object) continue;
                        cfg._recents.Add(new RecentEntry(
                            el.TryGetProperty("id", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                            el.TryGetProperty("kind", out var k)
                                && Enum.TryParse<RecentKind>(k.GetString(), out var kind)
                                    ? kind : RecentKind.Live,
                            el.TryGetProperty("name", out var n) ? n.GetString() ?? string.Empty : string.Empty,
                            el.TryGetProperty("number", out var num)
                                && num.TryGetInt32(out var nv) ? nv : 0,
                            el.TryGetProperty("image", out var img) ? img.GetString() : null));
                    }
                }
                if (root.TryGetProperty("lastEpisode", out var le) && le.ValueKind == JsonValueKind.Object)
                {
                    foreach (var item in le.EnumerateObject())
                    {
                        var value = JsonSerializer.Deserialize<LastEpisode>(item.Value);
                        if (value is not null)
                            cfg._lastEpisode[item.Name] = value;
                    }
                }
                if (root.TryGetProperty("positions", out var pos) && pos.ValueKind == JsonValueKind.Object)
                {
                    foreach (var item in pos.EnumerateObject())
                    {
                        var value = item.Value;
                        if (value.TryGetInt64(out var ms))
                            cfg._positions[item.Name] = ms;
                    }
                }
                if (root.TryGetProperty("watched", out var w) && w.ValueKind == JsonValueKind.Object)
                {
                    foreach (var item in w.EnumerateObject())
                    {
                        var value = item.Value;
                        if (value.TryGetDouble(out var f))
                            cfg._watched[item.Name] = f;
                    }
                }
                if (root.TryGetProperty("favorites", out var fav) && fav.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in fav.EnumerateArray())
                    {
                        var id = el.GetString();
                        if (!string.IsNullOrEmpty(id) && !cfg._favorites.Contains(id))
                            cfg._favorites.Add(id);
                    }
                }
                if (root.TryGetProperty("favoriteVod", out var fvod) && fvod.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in fvod.EnumerateArray())
                    {
                        var item = el.Deserialize<VodItem>();
                        if (item?.ContentId is { Length: > 0 })
                            cfg._favoriteVod[item.ContentId] = item;
                    }
                }
            }
        }
        catch
        {
            // config corrupta: se arranca limpio
        }
        return cfg;
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                lastGroup = LastGroup,
                lastPlayCode = LastPlayCode,
                lastMundoGroup = LastMundoGroup,
                lastMundoPlayCode = LastMundoPlayCode,
                lastPlutoPlayCode = LastPlutoPlayCode,
                lastUltraPlayCode = LastUltraPlayCode,
                lastAdultPlayCode = LastAdultPlayCode,
                adultEnabled = AdultEnabled,
                parentalCode = ParentalCode,
                remoteLogs = RemoteLogs,
                subtitleSize = SubtitleSize,
                favorites = _favorites,
                // Snapshot de los favoritos VOD.
                favoriteVod = _favorites.Where(id => id.StartsWith("vod:", StringComparison.Ordinal))
                    .Select(id => _favoriteVod.GetValueOrDefault(id[4..]))
                    .Where(i => i is not null),
                recents = _recents.Select(r => new
                {
                    id = r.Id,
                    kind = r.Kind.ToString(),
                    name = r.Name,
                    number = r.Number,
                    image = r.ImageUrl
                }),
                positions = _positions,
                watched = _watched,
                lastEpisode = _lastEpisode
            });
            File.WriteAllText(_path, json);
        }
        catch
        {
            // no paramos la app por un fallo de disco
        }
    }

    /// <summary>
    /// Activa o desactiva el contenido adulto. Al activar crea/verifica el
    /// PIN: la primera vez establece el código; luego debe coincidir.
    /// Devuelve false si el PIN es inválido o incorrecto.
    /// </summary>
    public bool SetAdultEnabled(bool enabled, string code)
    {
        if (!enabled)
        {
            AdultEnabled = false;
            Save();
            return true;
        }
        if (!ParentalCodeSet)
        {
            if (code.Length < 4) return false;
            ParentalCode = code;
        }
        else if (code != ParentalCode)
            return false;
        AdultEnabled = true;
        Save();
        return true;
    }

    // ------------------------------------------------------ favoritos --

    /// <summary>Clave de favorito de un canal (live:+PlayCode).</summary>
    public static string LiveId(Channel channel) => "live:" + channel.PlayCode;

    /// <summary>Clave de favorito de un título VOD (vod:+ContentId).</summary>
    public static string VodId(string contentId) => "vod:" + contentId;

    public bool IsFavorite(string id) => _favorites.Contains(id);

    public void ToggleFavorite(string id)
    {
        if (!_favorites.Remove(id)) _favorites.Add(id);
        Save();
        FavoritesChanged?.Invoke();
    }

    /// <summary>Marca/desmarca un VOD guardando su snapshot.</summary>
    public void ToggleFavorite(VodItem item)
    {
        _favoriteVod[item.ContentId] = item;
        ToggleFavorite(VodId(item.ContentId));
    }

    /// <summary>Se dispara cuando cambia la lista de favoritos.</summary>
    public event Action? FavoritesChanged;

    /// <summary>Códigos en vivo (PlayCode) marcados como favorito.</summary>
    public IEnumerable<string> FavoriteLiveCodes =>
        _favorites.Where(id => id.StartsWith("live:", StringComparison.Ordinal)
                            || id.StartsWith("mundo:", StringComparison.Ordinal))
                  .Select(id => id[(id.IndexOf(':') + 1)..]);

    /// <summary>
    /// VOD marcados como favoritos. Usa el snapshot guardado al marcar; si
    /// no lo hay, <paramref name="lookup"/> resuelve el item del catálogo.
    /// </summary>
    public IReadOnlyList<VodItem> FavoriteVod(Func<string, VodItem?> lookup) =>
        _favorites.Where(id => id.StartsWith("vod:", StringComparison.Ordinal))
                  .Select(id => _favoriteVod.GetValueOrDefault(id[4..])
                                ?? lookup(id[4..]))
                  .OfType<VodItem>()
                  .ToList();
}

/// <summary>
/// Referencia del último episodio de una serie: temporada (id del proveedor
/// y número para los títulos) + episodio (id y número).
/// </summary>
public sealed record LastEpisode(string SeasonId, int Season, string EpisodeId, int Number);

/// <summary>Tipo de una entrada reciente; se guarda por nombre en el archivo de configuración.</summary>
public enum RecentKind { Live, Movie, Series, Kids, Anime }

/// <summary>Entrada de "Vistos recientemente".</summary>
public sealed record RecentEntry(string Id, RecentKind Kind, string Name,
    int Number, string? ImageUrl)
{
    public bool IsLive => Kind == RecentKind.Live;

    /// <summary>Tipo de la tarjeta en "Vistos recientemente".</summary>
    public string KindLabel => Kind switch
    {
        RecentKind.Live => "En vivo",
        RecentKind.Movie => "Película",
        RecentKind.Series => "Serie",
        RecentKind.Kids => "Kids",
        _ => "Anime"
    };

    /// <summary>Texto del botón: nombre; añade el episodio si lo hay.</summary>
    public string Label =>
        IsLive || Number <= 0 ? Name : $"{Name} · Ep. {Number:00}";
}
