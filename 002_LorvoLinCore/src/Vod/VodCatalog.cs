/*
 * Builds the on-demand video shelves in the background and raises Changed each time the visible
 * state grows. A load first shows the rows from the seed file, then mixes in the two complementary
 * lists from lamovie_seed.json and pocket_seed.json, dropping duplicates. It then replaces
 * matching rows with live first pages from the portal and finally runs three tasks in parallel:
 * the hero banners, the curated rows, and a sweep that puts newer titles at the top of each row.
 * Sections is always replaced by a freshly built list, never edited in place, so each merge
 * rebuilds from the current snapshot. An integer flag guards the load, and a second flag guards
 * the sweep, so repeated calls do not overlap.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LorvoLin.Core.External;
using LorvoLin.Core.Portal;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Arma las filas de VOD en segundo plano; la interfaz se entera por <see cref="Changed"/>.
///   1) Muestra de inmediato lo traído en <c>vod_seed.json</c> y suma los títulos
///      complementarios de LaMovie y Pocket.
///   2) Primera página viva de cada columna de <c>getColumnContents(0)</c>, armada por años,
///      con el <c>totalSize</c> real de <c>filterByContent</c>.
///   3) En paralelo: hero, filas curadas y un barrido de lo más nuevo de cada fila, que se
///      fusiona arriba si falta.
///   4) <see cref="RefreshIfStaleAsync"/> repite la carga cuando el catálogo tiene más de ~3h.
/// </summary>
public sealed class VodCatalog
{
    /// <summary>
    /// Columnas canónicas del portal: 76177 = Películas, 76178 = Series.
    /// </summary>
    private const int MoviesColumn = 76177;

    /// <summary>
    /// Paired with MoviesColumn in SpanishVersionAsync: a series is searched in this column and
    /// anything else in the movies column.
    /// </summary>
    private const int SeriesColumn = 76178;
    private readonly PortalClient _portal;
    /// <summary>
    /// Read on every call rather than captured once, so switching the adult setting affects the
    /// next parse and the next MatchSection without rebuilding the catalogue.
    /// </summary>
    private readonly Func<bool> _adultEnabled;
    private readonly string _seedPath;
    /// <summary>
    /// 0 or 1, swapped with Interlocked. Once a load starts it stays 1, even if the portal part
    /// fails, until RefreshIfStaleAsync resets it.
    /// </summary>
    private int _loaded;
    /// <summary>
    /// UTC time at which the current load began, used for the staleness test.
    /// </summary>
    private DateTime _loadedAt;
    /// <summary>
    /// 0 or 1, so a refresh that arrives while a sweep is still running skips the second sweep
    /// instead of running two.
    /// </summary>
    private int _sweeping;
    /// <summary>
    /// Cached filter headers. It stays null after a failed request, so the next caller tries again.
    /// </summary>
    private FilterOptions? _options;

    /// <summary>Nombre visible → columnId del portal, para pedir recientes de cada fila.</summary>
    private readonly Dictionary<string, int> _columnIds = new()
    {
        ["Destacados"] = 76176,
        ["Películas"] = MoviesColumn,
        ["Series"] = SeriesColumn,
        ["Kids"] = 76783,
        ["Anime"] = 76180,
    };

    /// <summary>
    /// Columna del PADRE del árbol de adultos en el portal.
    /// </summary>
    public const int AdultRootColumn = 76300;

    /// <summary>Total en el que el portal se planta: de aquí para arriba, el total está acotado.</summary>
    private const int PortalTotalCap = 10_000;

    /// <summary>Totales reales (enteros) por fila, medidos o estimados; sin techo 9999.</summary>
    private readonly ConcurrentDictionary<string, int> _totals = new();

    /// <summary>
    /// Nothing is loaded here. The seed path also locates the two complementary seed files, which
    /// sit in the same directory.
    /// </summary>
    public VodCatalog(PortalClient portal, string seedPath, Func<bool> adultEnabled)
    {
        _portal = portal;
        _seedPath = seedPath;
        _adultEnabled = adultEnabled;
    }

    /// <summary>
    /// Always swapped for a new list and never mutated, so a reader that holds one reference sees a
    /// consistent set of rows.
    /// </summary>
    public IReadOnlyList<VodSection> Sections { get; private set; } = [];

    /// <summary>
    /// Comes from the LaMovieSource banners, or from the portal recommendations when there are
    /// none.
    /// </summary>
    public IReadOnlyList<BannerItem> Hero { get; private set; } = [];
    /// <summary>
    /// Set to true once both hero attempts have finished, even when both failed, so the interface
    /// can stop waiting.
    /// </summary>
    public bool HeroReady { get; private set; }
    /// <summary>
    /// Set twice: first with the raw rows, then with the rows after the Spanish-audio check.
    /// </summary>
    public IReadOnlyList<VodSection> Curated { get; private set; } = [];

    /// <summary>Se dispara desde segundo plano cuando el catálogo está listo o crece.</summary>
    public event Action? Changed;

    /// <summary>
    /// Diagnostic messages only. When nobody subscribes, Emit does nothing.
    /// </summary>
    public event Action<string>? Log;

    /// <summary>
    /// Exact, case-sensitive title match against the current snapshot. An unknown title gives an
    /// empty list, not null.
    /// </summary>
    public IReadOnlyList<VodItem> Section(string title) => Sections.FirstOrDefault(s => s.Title == title)?.Items ?? [];

    /// <summary>
    /// Primera carga. Se puede invocar varias veces: solo la primera hace cosas.
    /// La interfaz pinta el seed al instante y se actualiza cuando llega lo vivo.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default) => await LoadCoreAsync(true, ct).ConfigureAwait(false);

    /// <summary>
    /// Rehace la carga cuando el catálogo tiene más de <paramref name="maxAge"/> (3h por
    /// defecto), sin resembrar: lo que ya se muestra sigue debajo mientras llega lo nuevo.
    /// </summary>
    public async Task<bool> RefreshIfStaleAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
    {
        // Returns early only when a load has already happened and is younger than maxAge. With
        // TimeSpan.Zero the difference is never below zero, so RefreshNowAsync always reloads.
        if (Volatile.Read(ref _loaded) == 1
            && DateTime.UtcNow - _loadedAt < (maxAge ?? TimeSpan.FromHours(3)))
            return false;
        // Only the log text depends on whether the caller forced the refresh.
        Emit(maxAge == TimeSpan.Zero ? "catálogo: actualización pedida" : "catálogo viejo → refresco");
        // Clears the flag so the LoadCoreAsync below passes its guard and sets it again.
        Interlocked.Exchange(ref _loaded, 0);
        // No se resiembra: seguir mostrando mientras la portada ya cambia se siente en vivo.
        await LoadCoreAsync(false, ct).ConfigureAwait(false);
        // True means a reload ran. It does not mean the portal answered, because failures are only
        // logged.
        return true;
    }

    /// <summary>Refresco inmediato, aunque el catálogo todavía sea reciente.</summary>
    public Task<bool> RefreshNowAsync(CancellationToken ct = default) => RefreshIfStaleAsync(TimeSpan.Zero, ct);

    /// <summary>
    /// With reseed false, the seed is reloaded only if nothing is shown yet. That keeps the current
    /// rows visible during a refresh. Cancellation is the only exception expected to reach the
    /// caller.
    /// </summary>
    private async Task LoadCoreAsync(bool reseed, CancellationToken ct)
    {
        // The atomic swap lets exactly one of several concurrent callers proceed. The others
        // return at once without waiting for that load.
        if (Interlocked.Exchange(ref _loaded, 1) == 1) return;
        _loadedAt = DateTime.UtcNow;
        // The first Changed fires right after the seed so the interface can paint before any
        // network call.
        if (reseed || Sections.Count == 0)
        {
            LoadSeed();
            Changed?.Invoke();
        }

        // Both calls reuse their cached lists after the first read and only merge again into the
        // current Sections.
        LoadLaMovie();
        LoadPocket();
        // A portal failure leaves the seed and complementary rows in place. The three parallel
        // tasks below still run.
        try
        {
            await LoadPortalHomeAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Emit("catálogo portal falló (sigo con seed): " + ex.Message);
        }

        // Fires even when the portal part failed, so the interface picks up the complementary
        // rows.
        Changed?.Invoke();
        // El hero y las filas curadas son datos aparte, lentos y con reintentos: no van
        // encadenados al barrido de recientes. Corren en paralelo; cada uno avisa al llegar.
        await Task.WhenAll(LoadHeroAsync(ct), LoadCuratedAsync(ct), SweepNewestAsync(ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Para cada fila conocida recorre hasta 12 páginas de 500 de <c>filterByContent</c> sin
    /// filtros y suma arriba lo más nuevo que aún no esté. No cambia lo que ya está.
    /// </summary>
    private async Task SweepNewestAsync(CancellationToken ct)
    {
        // Only one sweep at a time. The finally block releases the flag even on cancellation.
        if (Interlocked.Exchange(ref _sweeping, 1) == 1) return;
        try
        {
            // Iterates over a copy because LoadPortalHomeAsync can add or overwrite column ids in
            // the same dictionary.
            foreach (var (title, colId) in _columnIds.ToList())
            {
                var swept = new List<VodItem>();
                // At most 12 pages of 500, so up to 6000 items per row, with a 250 ms pause after
                // each page.
                for (int page = 1; page <= 12; page++)
                {
                    try
                    {
                        var d = await FilterByContentAsync(colId, page, 500, ct).ConfigureAwait(false);
                        var batch = ParseAssets(d["assetList"] as JsonArray);
                        // An empty page means the column is exhausted, so the remaining pages are
                        // not requested.
                        if (batch.Count == 0) break;
                        swept.AddRange(batch);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Emit($"barrido '{title}' pág {page} falló: {ex.Message}");
                        // One failed page ends that row's sweep. Whatever was collected so far is
                        // still merged, and the next row is tried.
                        break;
                    }
                    // Cancellation during this wait reaches the outer catch and ends the whole
                    // sweep silently.
                    await Task.Delay(250, ct).ConfigureAwait(false);
                }

                // Each row merges and notifies on its own, so earlier rows update before the later
                // ones are swept.
                if (MergeNewest(title, swept))
                    Changed?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        finally { Interlocked.Exchange(ref _sweeping, 0); }
    }

    /// <summary>Fecha del portal con espacio → forma ISO con «T», comparable en orden ordinal.</summary>
    private static string IsoDate(string t) => t.Replace(' ', 'T');

    /// <summary>Lo recién barrido se mezcla arriba <b>solo si</b> no estaba, es más nuevo que lo más
    /// viejo del estante y su año no es anterior al año mínimo del estante.</summary>
    private bool MergeNewest(string title, List<VodItem> swept, int max = 48)
    {
        // A row that does not exist is never created here. Only rows already in Sections receive
        // swept items.
        var sec = Sections.FirstOrDefault(s => s.Title == title);
        if (sec == null || swept.Count == 0) return false;
        var have = sec.Items.Select(i => i.ContentId).ToHashSet();
        // The oldest update time in the row sets the lower bound. Items without a time give an
        // empty string, which is the smallest value, so a row holding such items accepts any swept
        // item that has a time. An empty row also gives an empty bound.
        var oldest = sec.Items.Select(i => IsoDate(i.UpdateTime)).DefaultIfEmpty("").Min() ?? "";
        // Empty years are ignored here. If no item has a year, the year test below lets everything
        // through.
        var minYear = sec.Items.Select(i => i.Year).Where(y => y.Length > 0).DefaultIfEmpty("").Min() ?? "";
        // Example: oldest is "2024-01-05T10:00:00" and minYear is "2019". A swept item with
        // "2024-03-01 08:00:00" and year "2021" that is not already in the row passes both tests.
        // At most 48 of the newest survive.
        var newer = swept
            .Where(i => !have.Contains(i.ContentId) && string.CompareOrdinal(IsoDate(i.UpdateTime), oldest) > 0)
            .Where(i => minYear.Length == 0 || string.CompareOrdinal(i.Year, minYear) >= 0)
            .DistinctBy(i => i.ContentId).OrderByDescending(i => IsoDate(i.UpdateTime), StringComparer.Ordinal).Take(max)
            .ToList();
        if (newer.Count == 0) return false;
        // The new items go before the existing ones. The other rows are carried over unchanged.
        Sections = Sections.Select(s => s.Title == title
            ? s with { Items = [.. newer, .. s.Items] }
            : s).ToList();
        // Re-run because the rebuilt row no longer matches the last merge. Each merge strips its
        // own entries first, so they are not doubled.
        MergeLaMovie();
        MergePocket();
        // Logs at most six names, each with the first ten characters of its update time.
        Emit($"sección '{title}': +{newer.Count} recientes del barrido (" + string.Join(" | ", newer.Take(6).Select(i => $"{i.Name}={i.UpdateTime[..Math.Min(10, i.UpdateTime.Length)]}")) + ")");
        return true;
    }

    /// <summary>
    /// The seed gives only the first eight fields. The update time, alias, the numeric fields and
    /// the rest are left empty or zero. A missing or malformed file leaves Sections as it was.
    /// </summary>
    private void LoadSeed()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_seedPath));
            // GetProperty throws KeyNotFoundException when a row lacks "title" or "items", and the
            // catch below logs it.
            Sections = doc.RootElement.EnumerateArray().Select(s => new VodSection(
                    s.GetProperty("title").GetString() ?? "",
                    s.GetProperty("items").EnumerateArray().Select(i => new VodItem(
                            Js(i, "contentId"), Js(i, "name"), Js(i, "score"), Js(i, "desc"),
                            Js(i, "poster"), Js(i, "tags"), Js(i, "year"), Js(i, "type"),
                            "", "", 0, 0, "", "", "")).ToList()))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException)
        {
            Emit("vod_seed.json ilegible: " + ex.Message);
        }
    }

    /// <summary>
    /// Null means not read yet. An empty list means the read failed and is not retried until
    /// ReloadLaMovie.
    /// </summary>
    private List<VodItem>? _lamovieItems;
    private List<VodItem>? _pocketItems;

    /// <summary>
    /// Reads the file at most once per cache lifetime but merges on every call, because Sections
    /// may have been replaced since.
    /// </summary>
    private void LoadLaMovie()
    {
        if (_lamovieItems == null)
        {
            try
            {
                // The complementary file is looked up beside the seed file, with "." when the
                // directory cannot be resolved.
                var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_seedPath)) ?? ".", "lamovie_seed.json");
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                _lamovieItems = doc.RootElement.EnumerateArray()
                    .SelectMany(s => s.GetProperty("items").EnumerateArray())
                    .Select(i => new VodItem(
                        JsStr(i, "contentId"), JsStr(i, "name"), JsStr(i, "score"), JsStr(i, "desc"),
                        JsStr(i, "poster"), JsStr(i, "tags"), JsStr(i, "year"), JsStr(i, "type"),
                        JsStr(i, "updateTime"), "", 0, 0, JsStr(i, "alias"), "", JsStr(i, "duration")))
                    .ToList();
                Emit($"LaMovie: {_lamovieItems.Count} títulos complementarios");
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException)
            {
                Emit("lamovie_seed.json ilegible: " + ex.Message);
                // An empty list stops further read attempts. The merge still runs and then only
                // strips old entries.
                _lamovieItems = [];
            }
        }
        // Runs even when the items were cached, so the list is applied to the current rows.
        MergeLaMovie();
    }

    /// <summary>
    /// Idempotent. It strips every item with a LaMovie play code, indexes what is left, and appends
    /// the non-duplicate complementary items again, so calling it after each rebuild never stacks
    /// copies.
    /// </summary>
    private void MergeLaMovie()
    {
        if (_lamovieItems == null) return;
        // Quita residuos previos en estantes mezclados ANTES de indexar duplicados (si no, un
        // residuo se «cuenta» como el título que bloquea meter la fuente real después).
        var rails = Sections.Select(s => s with { Items = s.Items.Where(i => !LaMovieSource.IsLaMoviePlayCode(i.ContentId)).ToList() }).ToList();
        // Duplicado = mismo título (normalizado) + mismo año contra lo que YA trae VodCatalog.
        var index = LaMovieSource.Index(rails.SelectMany(s => s.Items));
        // Duplicate detection is done by LaMovieSource against the stripped rows, so an item
        // already shown from the portal keeps its place and the complementary copy is dropped.
        var fresh = _lamovieItems.Where(i => !LaMovieSource.IsDuplicate(i.Name, i.Year, index)).ToList();
        // Enrutado canónico: «Anime» / «Kids» / «Películas» / «Series». NUNCA fila suya.
        var routes = new (string Title, Func<VodItem, bool> Member)[]
        {
            ("Anime", LaMovieSource.IsAnime),
            ("Kids", i => !LaMovieSource.IsAnime(i) && LaMovieSource.IsKids(i)),
            ("Películas", i => !LaMovieSource.IsAnime(i) && !i.IsSeries),
            ("Series", i => !LaMovieSource.IsAnime(i) && i.IsSeries),
        };
        // The routes are not exclusive. A kids title that is not anime matches Kids and also
        // Películas or Series, so it shows in both rows. Anime goes only to Anime.
        foreach (var (title, member) in routes)
        {
            var batch = fresh.Where(member).ToList();
            if (batch.Count == 0) continue;
            // Case-insensitive title lookup. A missing canonical row is created at the end of the
            // list.
            int idx = rails.FindIndex(s => s.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                rails[idx] = rails[idx] with { Items = [.. rails[idx].Items, .. batch] };
            else
                rails.Add(new VodSection(title, batch));
        }
        // Assigned once, after all routes are applied, so readers never see a half-merged state.
        Sections = rails;
    }

    /// <summary>Fuente complementaria LaMovie, re-leída.</summary>
    public void ReloadLaMovie()
    {
        // Clearing the cache forces LoadLaMovie to read the file again. Old entries are stripped
        // by the merge before the new ones are added.
        _lamovieItems = null;
        LoadLaMovie();
        Changed?.Invoke();
    }

    /// <summary>
    /// Same read, cache and merge cycle as LoadLaMovie, but for pocket_seed.json, and it reads
    /// fields with Js.
    /// </summary>
    private void LoadPocket()
    {
        if (_pocketItems == null)
        {
            try
            {
                var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_seedPath)) ?? ".", "pocket_seed.json");
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                _pocketItems = doc.RootElement.EnumerateArray()
                    .SelectMany(s => s.GetProperty("items").EnumerateArray())
                    .Select(i => new VodItem(
                        Js(i, "contentId"), Js(i, "name"), Js(i, "score"), Js(i, "desc"),
                        Js(i, "poster"), Js(i, "tags"), Js(i, "year"), Js(i, "type"),
                        Js(i, "updateTime"), "", 0, 0, Js(i, "alias"), "", Js(i, "duration")))
                    .ToList();
                Emit($"Pocket: {_pocketItems.Count} títulos complementarios");
            }
            catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException)
            {
                Emit("pocket_seed.json ilegible: " + ex.Message);
                _pocketItems = [];
            }
        }
        MergePocket();
    }

    /// <summary>
    /// Same routing as MergeLaMovie, but it strips only items with a Pocket play code.
    /// </summary>
    private void MergePocket()
    {
        if (_pocketItems == null) return;
        var rails = Sections.Select(s => s with { Items = s.Items.Where(i => !PocketSource.IsPocketPlayCode(i.ContentId)).ToList() }).ToList();
        // The index is built from rows that still contain the LaMovie entries, so a Pocket title
        // already supplied by LaMovie is skipped.
        var index = LaMovieSource.Index(rails.SelectMany(s => s.Items));
        var fresh = _pocketItems.Where(i => !LaMovieSource.IsDuplicate(i.Name, i.Year, index)).ToList();
        var routes = new (string Title, Func<VodItem, bool> Member)[]
        {
            ("Anime", LaMovieSource.IsAnime),
            ("Kids", i => !LaMovieSource.IsAnime(i) && LaMovieSource.IsKids(i)),
            ("Películas", i => !LaMovieSource.IsAnime(i) && !i.IsSeries),
            ("Series", i => !LaMovieSource.IsAnime(i) && i.IsSeries),
        };
        foreach (var (title, member) in routes)
        {
            var batch = fresh.Where(member).ToList();
            if (batch.Count == 0) continue;
            int idx = rails.FindIndex(s => s.Title.Equals(title, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                rails[idx] = rails[idx] with { Items = [.. rails[idx].Items, .. batch] };
            else
                rails.Add(new VodSection(title, batch));
        }
        Sections = rails;
    }

    /// <summary>Fuente complementaria Pocket, re-leída.</summary>
    public void ReloadPocket()
    {
        _pocketItems = null;
        LoadPocket();
        Changed?.Invoke();
    }

    /// <summary>
    /// Columnas vivas del portal (Destacados, Películas, Series, Kids, Anime…): para cada una
    /// que case con una fila, la primera página por años y el total de filterByContent.
    /// </summary>
    private async Task LoadPortalHomeAsync(CancellationToken ct)
    {
        // Las filas que no casan con ninguna columna (incluido «Continuar Viendo») se respetan tal cual.
        var tree = await _portal.CallAsync("v3/getColumnContents", new JsonObject
        {
            ["columnId"] = 0, ["pageNum"] = 1, ["pageSize"] = 24, ["isAv1"] = "0", ["numDisplay"] = 24, ["specialFlag"] = "",
        }, ct).ConfigureAwait(false);
        // The root column lists the top-level columns. With none, the seed rows are kept
        // untouched.
        var columns = tree["childColumnList"] as JsonArray;
        if (columns == null || columns.Count == 0) { Emit("getColumnContents(0) sin columnas"); return; }

        // Rows are keyed by lowercase title so they can be compared with the lowercase keys that
        // MatchSection returns.
        var byKey = Sections.ToDictionary(s => s.Title.ToLowerInvariant(), s => s);
        // Keeps the existing row order. Live rows with no existing key are appended at the end.
        var order = Sections.Select(s => s.Title.ToLowerInvariant()).ToList();
        foreach (var o in columns.OfType<JsonObject>())
        {
            // A missing or non-numeric id leaves 0, and such a column is skipped below.
            _ = int.TryParse(o["id"]?.ToString(), out int id);
            var name = o["name"]?.ToString().Trim() ?? "";
            // Columns that map to no known row, including the adult one while it is disabled, are
            // ignored.
            var key = MatchSection(name, o["code"]?.ToString() ?? "");
            if (key == null || id == 0) continue;
            try
            {
                // The total request starts before the year pages are fetched, so both run at the
                // same time. It is awaited only afterwards.
                var totalTask = FilterByContentAsync(id, 1, 1, ct);
                var items = await FirstYearPageAsync(id, ct).ConfigureAwait(false);
                var data = await totalTask.ConfigureAwait(false);
                // An empty live page keeps the existing row and discards the total.
                if (items.Count == 0) continue;
                // The existing display title wins over the portal name, so rows keep their names.
                var title = byKey.TryGetValue(key, out var prev) ? prev.Title : name;
                byKey[key] = new VodSection(title, items);
                // Points later sweeps of this row at the live column id instead of the default
                // one.
                _columnIds[title] = id;
                if (int.TryParse(data["totalSize"]?.ToString(), out int total))
                {
                    _totals[title] = total;
                    // Started without awaiting it. It may later raise the total and fire Changed
                    // on its own.
                    if (total >= PortalTotalCap) _ = RealTotalAsync(title, id, total);
                }
                // A row that is new to this load is appended after the existing ones.
                if (!order.Contains(key)) order.Add(key);
                Emit($"sección '{title}' (col={id}): {items.Count}/{data["totalSize"]} títulos");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Emit($"filterByContent(col={id}) falló: {ex.Message}");
            }
        }

        // Rows are rebuilt in the saved order. Rows the portal did not match keep their old
        // content.
        Sections = order.Where(byKey.ContainsKey).Select(k => byKey[k]).ToList();
        // The rebuilt list contains no complementary items, so both merges run again.
        MergeLaMovie();
        MergePocket();
    }

    /// <summary>
    /// Primera página de la columna armada por años, del más nuevo hacia atrás: cada año se
    /// ordena por <c>updateTime</c> y se junta hasta 24 títulos sin repetir.
    /// </summary>
    private async Task<List<VodItem>> FirstYearPageAsync(int columnId, CancellationToken ct)
    {
        // The year list comes from the cached filter headers. If the headers could not be loaded,
        // the years are built from null.
        var opts = await FilterOptionsAsync(ct).ConfigureAwait(false);
        // An empty year string is sent as no year filter.
        var years = VodSectionPager.CascadeYears(opts?.Years);
        var acc = new List<VodItem>();
        var known = new HashSet<string>();
        int empty = 0;
        foreach (var year in years)
        {
            // Example: the years are 2026, 2025, 2024 and an empty entry. If 2026 and 2025 both
            // return nothing, 2024 is skipped and only the empty entry is fetched.
            if (acc.Count == 0 && empty >= 2 && year.Length > 0) continue; // tras dos años vacíos, solo el sin filtro
            var data = await FilterByContentAsync(columnId, 1, 24, "", year, "", ct).ConfigureAwait(false);
            var items = ParseAssets(data["assetList"] as JsonArray);
            if (items.Count == 0) empty++;
            // Each year's batch is sorted newest-first by update time. known.Add lets only the
            // first copy of an id through, and AddRange evaluates it once.
            acc.AddRange(items.OrderByDescending(i => i.UpdateTime, StringComparer.Ordinal)
                .Where(i => known.Add(i.ContentId)));
            // The check runs after a whole batch is added, so the page can exceed 24. For example,
            // 20 titles plus a full year of 24 gives 44.
            if (acc.Count >= 24) break;        // ya hay página: no se recorren todos los años
        }
        return acc;
    }

    /// <summary>v3/filterByContent sin filtros.</summary>
    public Task<JsonObject> FilterByContentAsync(int columnId, int pageNum, int pageSize,
        CancellationToken ct = default) => _portal.CallAsync("v3/filterByContent", new JsonObject
        {
            ["columnId"] = columnId, ["pageNum"] = pageNum, ["pageSize"] = pageSize,
            ["tags"] = "", ["year"] = "", ["language"] = "", ["audio"] = "", ["originalCountry"] = "",
        }, ct);

    /// <summary>
    /// Returns only children with a positive id and a non-empty name. A missing child list gives an
    /// empty result.
    /// </summary>
    public async Task<IReadOnlyList<VodCategory>> GetAdultCategoriesAsync(CancellationToken ct = default)
    {
        var d = await _portal.CallAsync("v3/getColumnContents", new JsonObject
        { ["columnId"] = AdultRootColumn, ["pageNum"] = 1, ["pageSize"] = 200 }, ct);
        var outCats = new List<VodCategory>();
        foreach (var o in (d["childColumnList"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            // Ids are parsed as long. A non-numeric id gives 0, and that child is skipped.
            _ = long.TryParse(o["id"]?.ToString(), out long id);
            var name = o["name"]?.ToString() ?? "";
            if (id > 0 && name.Length > 0) outCats.Add(new VodCategory(id, name));
        }
        return outCats;
    }

    /// <summary>Estante (hija del adultos): <c>v3/getShelveData</c> paginado. Total = assetListTotalSize.</summary>
    public async Task<(IReadOnlyList<VodItem> Items, int Total)> GetShelveAsync(long columnId, int pageNum,
        int pageSize = 24, CancellationToken ct = default)
    {
        // pageSize is sent as both the display count and the page size.
        var d = await _portal.CallAsync("v3/getShelveData", new JsonObject
        {
            ["columnId"] = columnId, ["columnType"] = "2",
            ["numDisplay"] = pageSize, ["pageNum"] = pageNum, ["pageSize"] = pageSize,
        }, ct);
        // A missing or non-numeric total gives 0, while the items are still returned.
        _ = int.TryParse(d["assetListTotalSize"]?.ToString(), out int total);
        return (ParseAssets(d["assetList"] as JsonArray), total);
    }

    /// <summary>Nombre y código de una columna del portal → clave de fila; null si no es una fila conocida.</summary>
    private string? MatchSection(string name, string code)
    {
        // The checks run in order, and the first match wins. For example, "Kids Movies" gives
        // "películas" because "movie" is tested before "kid", and "Anime Series" gives "anime".
        var n = name.ToLowerInvariant();
        var c = code.ToLowerInvariant();
        // Adult columns always return here, either as the adult key or as null, so they never fall
        // through to another row.
        if (n.Contains("adult") || c.Contains("adult") || n.Contains("18+"))
            return _adultEnabled() ? "adultos" : null;   // categoría de adultos: solo si está habilitada
        if (n.Contains("pelicula") || n.Contains("movie") || n.Contains("film") || c.Contains("movie")) return "películas";
        if (n.Contains("anime") || c.Contains("anime")) return "anime";
        if (n.Contains("kid") || n.Contains("infantil") || n.Contains("child") || c.Contains("kid")) return "kids";
        if (n.Contains("destacad") || n.Contains("featured") || c.Contains("featured")
            || n.Contains("recomend") || n.Contains("estreno")) return "destacados";
        if (n.Contains("serie") || c.Contains("serie") || n.Contains("drama")) return "series";
        return null;
    }

    // ─── el hero: los banners grandes de la portada (HeroCarousel) ───

    private async Task LoadHeroAsync(CancellationToken ct)
    {
        try
        {
            // Primero los banners de LaMovie, cruzados por contentId con sus títulos
            // (que ya traen cartel).
            var heroRefs = await LaMovieSource.HeroAsync(10, ct).ConfigureAwait(false);
            // LaMovie banners are preferred. An empty result or an exception falls through to the
            // portal recommendations.
            if (heroRefs.Count > 0)
            {
                Hero = heroRefs.Select(r =>
                {
                    // Catalogue values win over the banner's own fields. The banner's backdrop is
                    // preferred for the image, with the catalogue poster as the fallback.
                    var it = _lamovieItems?.FirstOrDefault(i => i.ContentId == "lamovie~" + r.Id);
                    return new BannerItem(
                        "lamovie~" + r.Id, it?.Name ?? r.Title, it?.Year ?? r.Year, it?.Score ?? r.Rating,
                        it?.Tags ?? "", it?.Description ?? r.Overview,
                        r.Backdrop.Length > 0 ? r.Backdrop : (it?.PosterUrl ?? ""), it?.ContentType ?? "movie");
                }).ToList();
                Emit($"hero LaMovie: {Hero.Count} banners");
                HeroReady = true;
                Changed?.Invoke();
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { Emit("hero LaMovie falló: " + ex.Message); }
        try
        {
            // Si no, las ocho filas featured del portal: join por contentId.
            // El stage (póster grande) y programType llegan por id vía getItemData.
            var data = await _portal.CallAsync("v3/getRecommends", new JsonObject
            { ["recommendCodeArr"] = new JsonArray([.. Enumerable.Range(1, 8).Select(i => (JsonNode?)$"masnew_featured{i:00}")]) }, ct).ConfigureAwait(false);
            var rows = data["recommendList"] as JsonArray ?? [];
            // Ids from all recommend rows are flattened, with empty and repeated ids dropped, and
            // only the first 10 are kept.
            var ids = rows.SelectMany(x => x?["contentList"] as JsonArray ?? []).Select(c => c?["contentId"]?.ToString() ?? "").Where(id => id.Length > 0).Distinct().Take(10).ToList();
            // All detail requests run at once. An id whose details cannot be read becomes null and
            // is dropped below.
            var banners = await Task.WhenAll(ids.Select(id => BannerOfAsync(id, ct))).ConfigureAwait(false);
            Hero = banners.Where(b => b != null).Select(b => b!).ToList();
            Emit($"hero: {Hero.Count} banners reales");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Emit("loadHero falló: " + ex.Message);
        }
        // Reached after a portal success or after both attempts failed. The LaMovie branch
        // returned earlier with its own notification.
        HeroReady = true;
        Changed?.Invoke();
    }

    /// <summary>getItemData probando primero el type dado y después 0, 1 y 2.</summary>
    public async Task<JsonObject?> GetItemDataAsync(string contentId, string type = "2", CancellationToken ct = default)
    {
        // Distinct keeps the first occurrence, so the default "2" tries "2", "0" and "1". A failed
        // call moves on to the next type, and only cancellation escapes.
        foreach (var t in new[] { type, "0", "1", "2" }.Distinct())
        {
            try { return await _portal.CallAsync("v4/getItemData", new JsonObject
            { ["contentId"] = contentId, ["type"] = t, ["sortType"] = "0", ["language"] = "es" }, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        // Null only when every type failed.
        return null;
    }

    /// <summary>
    /// The first "stage" image is preferred over the first "poster" one. The type comes from
    /// programType, or from contentType when programType is empty.
    /// </summary>
    private async Task<BannerItem?> BannerOfAsync(string id, CancellationToken ct)
    {
        var d = await GetItemDataAsync(id, "2", ct).ConfigureAwait(false);
        var asset = d?["assetData"] as JsonObject;
        if (asset == null) return null;
        string stage = "", poster = "";
        // Entries without a URL are skipped before their type is checked.
        foreach (var p in asset["posterList"] as JsonArray ?? [])
        {
            var url = p?["fileUrl"]?.ToString() ?? "";
            if (url.Length == 0) continue;
            var ft = p?["fileType"]?.ToString() ?? "";
            if (ft == "stage" && stage.Length == 0) stage = url;
            if (ft == "poster" && poster.Length == 0) poster = url;
        }
        var prog = asset["programType"]?.ToString() ?? "";
        return new BannerItem(id, asset["name"]?.ToString() ?? "", YearOf(asset), ScoreOf(asset),
            asset["tags"]?.ToString() ?? "", asset["description"]?.ToString() ?? "",
            stage.Length > 0 ? stage : poster, prog.Length > 0 ? prog : asset["contentType"]?.ToString() ?? "");
    }

    // ─── filas curadas: getNextColumns ───

    private async Task LoadCuratedAsync(CancellationToken ct)
    {
        try
        {
            // Failures are only logged, and Curated keeps its previous value.
            var d = await _portal.CallAsync("getNextColumns", new JsonObject
            { ["pageNum"] = 1, ["pageSize"] = 20, ["columnCode"] = "masnew_featured", ["version"] = "" }, ct).ConfigureAwait(false);
            var rails = new List<VodSection>();
            foreach (var r in (d["recommendList"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var name = r["name"]?.ToString().Trim() ?? "";
                // Case-insensitive, anchored match. A row whose whole trimmed name is one of the
                // brand and kind pairs in the pattern is skipped.
                if (Regex.IsMatch(name, @"(?i)^(netflix|disney) (movie|series)$")) continue;
                var items = ParseAssets(r["assetList"] as JsonArray);
                // Rows with fewer than four parsed items are not shown.
                if (items.Count >= 4) rails.Add(new VodSection(CuratedTitle(name), items));
            }
            // The raw rows are published first, and the localized version replaces them when the
            // checks finish.
            Curated = rails;
            Changed?.Invoke();
            Emit("filas curadas: " + string.Join(", ", rails.Select(x => $"{x.Title}({x.Items.Count})")));
            // Al llegar: solo los estantes Netflix/Disney se afinan con getItemData en paralelo
            // acotado (4) y el Changed vuelve a subir al final.
            Curated = await LocalizeCuratedAsync(rails, ct).ConfigureAwait(false);
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Emit("loadCurated falló: " + ex.Message);
        }
    }

    /// <summary>
    /// Lowercase exact names map to display titles. Any other name is shown exactly as the portal
    /// sent it.
    /// </summary>
    private static string CuratedTitle(string name) => name.ToLowerInvariant() switch
    {
        "películas top15 clasificadas" or "peliculas top15 clasificadas" => "Top 15 películas",
        "dramas clasificados top15" => "Top 15 series",
        "2026 peliculas teatrales" or "2026 películas teatrales" => "Estrenos de cine 2026",
        "netflix movie" => "Películas de Netflix",
        "netflix series" => "Series de Netflix",
        "disney movie" => "Películas de Disney",
        "disney series" => "Series de Disney",
        _ => name,
    };

    /// <summary>
    /// Solo las filas Netflix/Disney se afinan: cada ítem pasa por <see cref="SpanishVersionAsync"/>;
    /// lo que no tiene versión con audio en español se quita. Si quedan menos de 4 títulos, la
    /// fila se descarta. El resto de filas: tal cual.
    /// </summary>
    private async Task<IReadOnlyList<VodSection>> LocalizeCuratedAsync(IReadOnlyList<VodSection> rails, CancellationToken ct)
    {
        // One gate for the whole call: rows are handled one after another, and each row's items
        // are checked with at most four detail requests at a time.
        var gate = new SemaphoreSlim(4);
        var outRails = new List<VodSection>();
        foreach (var rail in rails)
        {
            // Only titles containing one of the two brand words are checked. Every other row is
            // copied unchanged and keeps its position.
            if (!rail.Title.Contains("Netflix") && !rail.Title.Contains("Disney"))
            {
                outRails.Add(rail);
                continue;
            }
            // Failed checks become null and are dropped. DistinctBy removes repeats, because two
            // items can resolve to the same alternative.
            var fixedItems = (await Task.WhenAll(rail.Items.Select(async item =>
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try { return await SpanishVersionAsync(item, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
                finally { gate.Release(); }
            })).ConfigureAwait(false)).Where(p => p != null).Select(p => p!).DistinctBy(i => i.ContentId).ToList();
            Emit($"fila '{rail.Title}': {fixedItems.Count}/{rail.Items.Count} con audio en español");
            // Example: a row of 10 items where only 3 are confirmed is removed entirely. With 4 or
            // more confirmed, it keeps only those items.
            if (fixedItems.Count >= 4)
                outRails.Add(rail with { Items = fixedItems });
        }
        return outRails;
    }

    /// <summary>Alguna pista con pinta de español ("spa","es","esp","es-419","lat").</summary>
    private static bool HasSpanishAudio(string audioInfo) => audioInfo
        .Split(',', '|', ';', '/').Any(a => a.Trim().ToLowerInvariant() is "spa" or "es" or "esp" or "es-419" or "lat");

    /// <summary>Dos alias comparten alguna palabra de 4+ letras (ignora acentos y puntuación).</summary>
    private static bool SharesWord(string a, string b)
    {
        // Splits on anything that is not a letter or digit and keeps words of four or more
        // characters. Accented letters stay part of their word.
        HashSet<string> Words(string x) => Regex.Split(x.ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(w => w.Length >= 4).ToHashSet();
        // Example: "The Dark Knight" and "Dark Knight Rises" share "dark" and "knight". "The" is
        // too short to count.
        return Words(a).Overlaps(Words(b));
    }

    /// <summary>
    /// Datos del título (<c>alias</c> original, año y serie o película) y, si su audio no es en
    /// español, la alternativa del catálogo que sí lo trae: palabra en común con el alias, mismo
    /// año y mismo tipo, sin «Temp.» en el nombre. Año ausente: cualquiera vale; alias vacío:
    /// sin alternativa.
    /// </summary>
    private async Task<VodItem?> SpanishVersionAsync(VodItem item, CancellationToken ct)
    {
        // Returns the item itself, possibly renamed, or a different catalogue item, or null when
        // no Spanish-audio version can be confirmed.
        var data = await GetItemDataAsync(item.ContentId, "2", ct).ConfigureAwait(false);
        if (data?["assetData"] is not JsonObject asset) return null;
        var audio = asset["audioInfo"]?.ToString() ?? "";
        var original = asset["alias"]?.ToString().Trim() ?? "";
        // Padding to four characters before slicing avoids an exception on short values. For
        // example, "2019-05-01" gives "2019" and an empty value gives "".
        var year = (asset["releaseTime"]?.ToString() ?? "").PadRight(4)[..4].Trim();
        // teleplay = serie, el resto (movie) = película: sin esto, una serie podía reemplazarse
        // por una película con el mismo alias y año, y una película quedaba como «serie».
        bool isSeries = (asset["programType"]?.ToString() ?? "").Equals("teleplay", StringComparison.OrdinalIgnoreCase);
        // Matches whole tokens only. "eng|spa" passes, and "spanish" does not.
        if (HasSpanishAudio(audio))
        {
            // Alias > nombre; «S2» o «Temp. 2» se escriben «T2».
            var sn = original.Length > 0 ? original : item.Name;
            // Example: "Dark S2" becomes "Dark T2" and "Show Temp. 3" becomes "Show T3". The S
            // form is rewritten only at the end of the name.
            sn = Regex.Replace(Regex.Replace(sn, @"\s+S(\d+)$", " T$1"), @"\s*Temp\.\s*(\d+)", " T$1");
            return item with { Name = sn };
        }
        // Without an original alias there is nothing to search for, so the item is dropped.
        if (original.Length == 0) return null;
        // Searches the series or movies column according to the item's own program type.
        var hits = await SearchAsync(isSeries ? SeriesColumn : MoviesColumn, original, ct).ConfigureAwait(false);
        // Takes the first hit that is a different id, has no "Temp." in its name, has the same
        // series flag, shares a word with the alias, and has a matching year. A year missing on
        // either side counts as a match.
        var alt = hits.FirstOrDefault(c => c.ContentId != item.ContentId
            && !c.Name.Contains("Temp.")
            && (year.Length == 0 || c.Year.Length == 0 || c.Year == year)
            && c.IsSeries == isSeries
            && SharesWord(c.Name, original));
        if (alt == null) return null;
        var altData = await GetItemDataAsync(alt.ContentId, "2", ct).ConfigureAwait(false);
        // The alternative is kept only after its own details confirm Spanish audio. It is returned
        // under its own name.
        return HasSpanishAudio(altData?["assetData"]?["audioInfo"]?.ToString() ?? "") ? alt : null;
    }

    /// <summary>v3/searchByName: columnId es string, siempre type=1/filter="".</summary>
    public async Task<IReadOnlyList<VodItem>> SearchAsync(int columnId, string query,
        CancellationToken ct = default)
    {
        // Always page 1 with 24 items. Items from every result group are flattened into one list.
        var d = await _portal.CallAsync("v3/searchByName", new JsonObject
        {
            ["columnId"] = columnId.ToString(CultureInfo.InvariantCulture), ["value"] = query,
            ["filter"] = "", ["type"] = "1", ["pageNum"] = 1, ["pageSize"] = 24,
        }, ct).ConfigureAwait(false);
        var groups = d["searchItemList"] as JsonArray ?? [];
        return groups.SelectMany(g => ParseAssets(g?["itemList"] as JsonArray)).ToList();
    }

    /// <summary>Columnas conocidas y los totales que se le han visto a cada una.</summary>
    public IReadOnlyDictionary<string, int> ColumnIds => _columnIds;
    /// <summary>
    /// Each measured total is raised by the number of complementary items currently in the row with
    /// that title. For example, a portal total of 1200 plus 35 such items gives 1235. Rows with no
    /// measured total are left out.
    /// </summary>
    public IReadOnlyDictionary<string, int> Totals => _totals.ToDictionary(kv => kv.Key, kv => kv.Value
        + Section(kv.Key).Count(i => LaMovieSource.IsLaMoviePlayCode(i.ContentId) || PocketSource.IsPocketPlayCode(i.ContentId)));

    /// <summary>
    /// El total de <c>filterByContent</c> se planta en 10000: se suma el total de cada año del
    /// catálogo y, si supera al acotado, ese pasa a ser el total de la fila.
    /// </summary>
    private async Task RealTotalAsync(string title, int columnId, int capped)
    {
        // Recounts one row by summing per-year totals. Any failure is swallowed, and the capped
        // total stays.
        try
        {
            var years = (await FilterOptionsAsync().ConfigureAwait(false))?.Years ?? [];
            long sum = 0;
            // Only numeric years are counted, each once, with up to 12 year requests running at
            // the same time.
            foreach (var chunk in years.Where(y => int.TryParse(y, out _)).Distinct().Chunk(12))
            {
                var counts = await Task.WhenAll(chunk.Select(async y =>
                {
                    try
                    {
                        var d = await FilterByContentAsync(columnId, 1, 1, "", y, "").ConfigureAwait(false);
                        // A year that fails or returns no number counts as 0, so the sum can only
                        // undercount.
                        return int.TryParse(d["totalSize"]?.ToString(), out int n) ? n : 0;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { return 0; }
                })).ConfigureAwait(false);
                sum += counts.Sum();
            }
            // Example: a cap of 10000 and year totals summing to 14320 raise the row to 14320. A
            // sum at or below the cap changes nothing.
            if (sum > capped)
            {
                _totals[title] = (int)sum;
                Emit($"sección '{title}': total real {sum} (el portal decía {capped})");
                Changed?.Invoke();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    // ─── filterByContent: el filtro que de verdad filtra ───

    /// <summary>
    /// <c>v3/filterGenre</c> trae las cabeceras: <c>tags</c>, <c>originalCountry</c> y
    /// <c>year</c>. El caché vive lo que vive el catálogo.
    /// </summary>
    public async Task<FilterOptions?> FilterOptionsAsync(CancellationToken ct = default)
    {
        // The first successful result is reused for the life of the catalogue instance.
        if (_options != null) return _options;
        try
        {
            var d = await _portal.CallAsync("v3/filterGenre",
                new JsonObject { ["language"] = "es" }, ct).ConfigureAwait(false);
            // An object entry gives its "value", or its "key" when the value is empty. Other
            // entries give their text. Empty codes are dropped.
            static List<string> Codes(JsonObject r, string key) => (r[key] as JsonArray ?? [])
                .Select(n => n is JsonObject o
                    ? (o["value"]?.ToString() is { Length: > 0 } v ? v : o["key"]?.ToString() ?? "")
                    : n?.ToString() ?? "")
                .Where(x => x.Length > 0).ToList();
            _options = new FilterOptions(Codes(d, "tags"), Codes(d, "originalCountry"), Codes(d, "year"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Emit("filterGenre falló: " + ex.Message); }
        // Null after a failure, and callers then fall back to an empty year list.
        return _options;
    }

    /// <summary>
    /// Filtrado por tags, year y originalCountry. Ojo: la API solo lee <c>originalCountry</c>
    /// (no <c>country</c>). <c>language</c> y <c>audio</c> se mandan vacíos.
    /// </summary>
    public Task<JsonObject> FilterByContentAsync(int columnId, int pageNum, int pageSize,
        string tags, string year, string country, CancellationToken ct = default) =>
        _portal.CallAsync("v3/filterByContent", new JsonObject
        {
            ["columnId"] = columnId, ["pageNum"] = pageNum, ["pageSize"] = pageSize,
            ["tags"] = tags, ["year"] = year, ["language"] = "",
            ["audio"] = "", ["originalCountry"] = country,
        }, ct);

    /// <summary>SearchByName con paginación y total.</summary>
    public async Task<(IReadOnlyList<VodItem> Items, int Total)> SearchPageAsync(int columnId, string query, int pageNum,
        CancellationToken ct = default)
    {
        // Fixed page size of 24. A missing total gives 0.
        var d = await _portal.CallAsync("v3/searchByName", new JsonObject
        {
            ["columnId"] = columnId.ToString(CultureInfo.InvariantCulture), ["value"] = query,
            ["filter"] = "", ["type"] = "1", ["pageNum"] = pageNum, ["pageSize"] = 24,
        }, ct).ConfigureAwait(false);
        var groups = d["searchItemList"] as JsonArray ?? [];
        var items = groups.SelectMany(g => ParseAssets(g?["itemList"] as JsonArray)).ToList();
        _ = int.TryParse(d["totalSize"]?.ToString(), out int total);
        return (items, total);
    }

    /// <summary>Favoritos y (me gusta) reales por título: getItemData (<c>subscribeNum</c> y <c>loveCount</c>).</summary>
    public async Task<(int Favorites, int Likes)?> CountsAsync(VodItem item, CancellationToken ct = default)
    {
        // The item's own content type is tried first, with "2" as the fallback hint.
        var d = await GetItemDataAsync(item.ContentId,
            item.ContentType.Length > 0 ? item.ContentType : "2", ct).ConfigureAwait(false);
        // Null when no type returned asset data. A missing or non-numeric count inside the data
        // gives 0.
        if (d?["assetData"] is not { } a) return null;
        _ = int.TryParse(a["subscribeNum"]?.ToString(), out int f);
        _ = int.TryParse(a["loveCount"]?.ToString(), out int l);
        return (f, l);
    }

    /// <summary>
    /// Accepts null. Entries that are not objects, or that MapAsset rejects, are dropped.
    /// </summary>
    public List<VodItem> ParseAssets(JsonArray? arr) =>
        (arr ?? []).OfType<JsonObject>().Select(MapAsset).Where(i => i != null).Select(i => i!).ToList();

    /// <summary>
    /// Forma estándar de un asset del portal: posterList (fileUrl), type/programType/contentType,
    /// alias, tags, restricted, releaseTime, updateTime.
    /// </summary>
    private VodItem? MapAsset(JsonObject a)
    {
        // Returns null for an asset with no content id, and for adult content while adult viewing
        // is off.
        var id = a["contentId"]?.ToString() ?? "";
        if (id.Length == 0) return null;
        if (!_adultEnabled())
        {
            // An asset counts as adult when "restricted" is "1" or its name contains "adult" in
            // any case.
            bool adult = a["restricted"]?.ToString() == "1"
                || (a["name"]?.ToString() ?? "").Contains("adult", StringComparison.OrdinalIgnoreCase);
            if (adult) return null; // sin adultos habilitado, lo adulto se saca
        }
        var posters = a["posterList"] as JsonArray ?? [];
        // Uses the first poster entry with a non-empty URL, whatever its file type.
        var url = posters.Select(p => p?["fileUrl"]?.ToString() ?? "").FirstOrDefault(u => u.Length > 0) ?? "";
        // The type falls back in order from "type" to "programType" to "contentType". The first
        // non-empty value wins.
        var tipo = new[] { a["type"]?.ToString(), a["programType"]?.ToString(), a["contentType"]?.ToString() }
            .FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
        return new VodItem(id, a["name"]?.ToString() ?? "", ScoreOf(a),
            a["description"]?.ToString() ?? "", url, a["tags"]?.ToString() ?? "", YearOf(a), tipo,
            a["updateTime"]?.ToString() ?? "", a["originalCountry"]?.ToString() ?? "",
            0, 0, a["alias"]?.ToString() ?? "", a["programType"]?.ToString() ?? "", "");
    }

    /// <summary>
    /// Takes the first four characters and keeps only their digits. "2021-03-04" gives "2021", and
    /// a missing value gives "".
    /// </summary>
    private static string YearOf(JsonObject a) => new(
        (a["releaseTime"]?.ToString() ?? "").Take(4).Where(char.IsDigit).ToArray());

    /// <summary>El portal manda el score como número JSON (7.0) o como texto; ambos.</summary>
    private static string ScoreOf(JsonObject a)
    {
        // A numeric value is read directly. A string value is parsed with the invariant culture.
        // An object, array or missing field leaves 0.
        var n = a["score"];
        double v = 0;
        if (n is JsonValue jv && !jv.TryGetValue(out v))
            double.TryParse(n.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        // Zero or negative scores give an empty string. Otherwise one decimal is kept, so 7 gives
        // "7.0".
        return v > 0 ? v.ToString("0.0", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// Invokes Log synchronously on the calling thread.
    /// </summary>
    private void Emit(string msg) => Log?.Invoke(msg);
    /// <summary>
    /// Returns the value only when the property exists and is a JSON string. Numbers, nulls and
    /// missing keys give "".
    /// </summary>
    private static string Js(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Same rule as Js, but internal, and used when reading the LaMovie seed.
    /// </summary>
    internal static string JsStr(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
