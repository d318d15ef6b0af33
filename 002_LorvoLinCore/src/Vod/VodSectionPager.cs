/*
 * Keeps the loaded items of one section and rebuilds the visible list from them on every read of
 * Shown. Genre, country or year changes go through SetFiltersAsync, which bumps a generation
 * counter and refetches under a one-slot semaphore; sort, score and platform changes only re-rank
 * what is loaded. With no year chosen and a column other than 0, pages come from a year cascade:
 * FetchCascadeAsync walks the years newest first, and LoadMoreAsync resumes from the stored year
 * index, page and year total. Items matching the external play-code checks are kept apart in
 * _external and merged into Shown through ExternalReached.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace LorvoLin.Core.Vod;

/// <summary>Pager de una sección VOD con filtros (género/país/año) y orden propios. Cada
/// combinación de género/país/año pide su carpeta al portal; orden, puntuación y plataforma
/// se aplican en local sobre lo ya cargado.</summary>
public sealed class VodSectionPager
{
    /// <summary>Páginas bajo los Filters actuales. Con todo por defecto muestra el catálogo
    /// completo; genero/país/año/puntuación filtran.</summary>
    public IReadOnlyList<VodItem> Shown => ApplyLocal(_items.Concat(ExternalReached()), Filters, _yearIdx >= 0);

    public SectionFilters Filters { get; private set; } = new(SectionSort.Recientes, false, null, null, "", 0, null);
	
	    /// <summary>
	    /// Keeps external items from running ahead of the cascade: none with a genre or country
	    /// active, only that year's items with a year chosen, and during the cascade only items at
	    /// or above the current year. Example: the cascade at index 1 of [2024, 2023, ""] gives
	    /// current 2023, so an external 2022 item stays hidden until the cascade moves past 2023.
	    /// </summary>
	    private IEnumerable<VodItem> ExternalReached()
	    {
	        if (Filters.GenreSet.Count > 0 || Filters.CountrySet.Count > 0) return Array.Empty<VodItem>();
	        // The comparison uses YearOf's digits, so an item whose Year is "2021-05" matches the
	        // filter "2021".
	        if (Filters.Year.Length > 0) return _external.Where(i => YearOf(i).ToString() == Filters.Year);
	        // A finished cascade or flat paging (index -1) shows every external item.
	        if (Finished || _yearIdx < 0) return _external;
	        // With no year list yet, the newest year among loaded items is used as the current
	        // year; an index past the list or the "" entry yields 0, which shows all external
	        // items.
	        int current = _years.Count == 0
	            ? (_items.Count > 0 ? _items.Max(i => YearOf(i)) : 0)
	            : (_yearIdx < _years.Count && int.TryParse(_years[_yearIdx], out var y) ? y : 0);
	        return current == 0 ? _external : _external.Where(i => YearOf(i) >= current);
	    }
    public int LoadedCount => _items.Count;
    public event Action? Changed;
	    private readonly VodCatalog _catalog;
	    /// <summary>
	    /// Rows per portal request, the batch target of FetchCascadeAsync and the divisor used to
	    /// judge when a year's pages are used up.
	    /// </summary>
	    private const int PageSize = 24;
	    /// <summary>Techo de la carga oculta que rellena la grilla tras aplicar un filtro: deja
	    /// de paginar cuando el filtro deja pocos resultados o agota este tope de items cargados
	    /// en vez de recorrer todo el catálogo.</summary>
	    public const int AutoloadMin = 24;
	    /// <summary>
	    /// NeedsAutoload stops once this many own items are loaded, however few the filter shows.
	    /// </summary>
	    public const int AutoloadCap = 2000;
    public string Title { get; }
    /// <summary>
    /// -1 when the count is unknown: summed over several genre × country requests, or CountAsync
    /// failed.
    /// </summary>
    public int Total { get; private set; }
    public bool Finished { get; private set; }
    public bool Loading { get; private set; }
    /// <summary>
    /// The last load failed (network or portal error) and left the paging where it was; the view
    /// does not page on its own again until the filters change or the section is refreshed.
    /// </summary>
    public bool Failed { get; private set; }
	    /// <summary>El filtro sigue quedándose corto (grilla por debajo del mínimo) y aún
	    /// queda catálogo que paginar: la vista debe llamar a <see cref="LoadMoreAsync"/> sola.</summary>
	    public bool NeedsAutoload => Filters.Active && Shown.Count < AutoloadMin && !Finished && _items.Count < AutoloadCap;
	    private readonly int _columnId;
	    private List<VodItem> _items;
	    private int _page = 1;
	    /// <summary>
	    /// Filled once in the constructor and never refetched; filter changes only alter which of
	    /// these ExternalReached returns.
	    /// </summary>
	    private readonly List<VodItem> _external;
	    /// <summary>
	    /// A load that sees a different value after its awaits drops its result, so an older
	    /// request cannot overwrite newer filters.
	    /// </summary>
	    private int _generation;
	    /// <summary>
	    /// SetFiltersAsync waits for it; LoadMoreAsync tries it with zero wait and gives up if a
	    /// load is running.
	    /// </summary>
	    private readonly SemaphoreSlim _lock = new(1, 1);
	    private IReadOnlyList<string> _years = Array.Empty<string>();
	    /// <summary>
	    /// -1 means flat paging; 0 or more indexes _years in the cascade, and reaching _years.Count
	    /// means done.
	    /// </summary>
	    private int _yearIdx = -1;
	    /// <summary>
	    /// Exact totalSize of the current year, or -1; compared with _page * PageSize to decide
	    /// when to move to the next year.
	    /// </summary>
	    private int _yearTotal = -1;

	    public VodSectionPager(VodCatalog catalog, string title, int columnId, IReadOnlyList<VodItem> firstPage, int total)
	    {
	        _catalog = catalog;
	        Title = title;
	        _columnId = columnId;
	        // LaMovie y Pocket (tubi/pluto) son árboles aparte de vodstream: fuera del
	        // pool por página y con paginadores propios (LaMovieCollPager/PocketCollPager),
	        // que sí aplican los filtros como upstream en el resultado filtrado.
	        _external = firstPage.Where(i => External.LaMovieSource.IsLaMoviePlayCode(i.ContentId) || External.PocketSource.IsPocketPlayCode(i.ContentId)).ToList();
	        // Own items exclude both external kinds, so LoadedCount and the Finished check count
	        // only portal items.
	        _items = firstPage.Where(i => !External.LaMovieSource.IsLaMoviePlayCode(i.ContentId) && !External.PocketSource.IsPocketPlayCode(i.ContentId)).ToList();
	        Total = total;
	        // A total of 0 or less never marks the section finished here.
	        Finished = total > 0 && _items.Count >= total;
	        // Series/Documentales/Infantiles: arrancar en orden de filtros (cascada por año);
	        // Cortos deja el total directo (el portal lo reparte todo el año).
	        if (columnId != 0) _yearIdx = 0;
	        // With page 0 and no year total, the first LoadMoreAsync asks page 1 of year index 0.
	        _page = 0;
    }

	    /// <summary>Aplica los filtros. Si sólo cambian orden/puntuación/plataforma se reordena
	    /// en local sobre lo ya cargado (y bajo Populares/Vistos se traen los conteos reales);
	    /// si cambian género/país/año se re-consulta el portal y se rearman las páginas desde
	    /// cero, con el total real (totalSize del portal) cuando hay a lo sumo un género o país.</summary>
	    public async Task SetFiltersAsync(SectionFilters filters)
	    {
	        // Sets are compared regardless of order, so reselecting the same genres stays a local
	        // re-sort.
	        bool resetFetch = !filters.GenreSet.SetEquals(Filters.GenreSet)
	            || !filters.CountrySet.SetEquals(Filters.CountrySet)
	            || filters.Year != Filters.Year;
	        Filters = filters;
	        if (!resetFetch)
	        {
	            Changed?.Invoke();
	            // Changed fires first so the view re-sorts at once, then again when
	            // EnrichCountsAsync brings counts.
	            if (filters.Sort is SectionSort.Populares or SectionSort.Vistos) await EnrichCountsAsync();
	            return;
	        }
	        // Incremented before waiting on the lock, so a request queued behind a running one
	        // already invalidates that one's result.
	        int gen = Interlocked.Increment(ref _generation);
	        await _lock.WaitAsync();
	        try
	        {
	            Loading = true;
	            Failed = false;
	            Changed?.Invoke();
	            // Sin año y con columna única (Series/Documentales/Infantiles): cascada por año
	            // sobre las opciones reales del portal — el filtro (género/país) trabaja
	            // sobre cada carpeta anual aparte.
	            if (filters.Year.Length == 0 && _columnId != 0)
	            {
	                var years = await YearsAsync();
	                // The total query runs alongside the cascade and is awaited after it.
	                var countTask = CountAsync();
	                // A fresh known set and year index 0, page 1 rebuild the list from scratch.
	                var r = await FetchCascadeAsync(years, 0, 1, new());
	                int realTotal = await countTask;
	                if (gen != _generation) return;
	                _years = years;
	                _items = r.items;
	                _yearIdx = r.yearIdx;
	                _page = r.page;
	                _yearTotal = r.yearTotal;
	                Total = realTotal;
	                Finished = r.yearIdx >= years.Count;
	                return;
	            }
	            // Flat path: a year is chosen, or column 0.
	            var (items, total, requests) = await FetchAsync(1, filters.Year);
	            if (gen != _generation) return;
	            _items = items.ToList();
	            _page = 1;
	            _yearIdx = -1;
	            // Two genres and one country make two requests, so requests is 2 and Total
	            // becomes -1.
	            Total = requests > 1 ? -1 : total;
	            // An empty first page finishes paging even when the portal reported a positive
	            // total.
	            Finished = items.Count == 0 || (total > 0 && _items.Count >= total);
	        }
	        // The old filter's items do not stay under the new one.
	        catch (Exception) { Failed = true; if (gen == _generation) { _items = []; Total = -1; } }
	        finally
	        {
	            // Runs on the early generation-mismatch returns too, so Loading is cleared and the
	            // lock released on every path.
	            Loading = false;
	            _lock.Release();
	            Changed?.Invoke();
	        }
	    }

    /// <summary>Años reales del portal como opciones del filtro: numéricos, desc, seguidos de
    /// "Antiguas" (year="" = tramo de años raros); si los dos primeros años no devuelven
    /// nada, vuelve a sólo "Antiguas" para que la carga continúe ahí.</summary>
    private async Task<IReadOnlyList<string>> YearsAsync()
    {
        var opts = await _catalog.FilterOptionsAsync();
        var years = CascadeYears(opts?.Years);
        // Probes only when at least two numeric years precede the trailing ""; if both newest
        // years are empty the cascade goes straight to "".
        if (years.Count > 2 && (await FetchAsync(1, years[0])).items.Count == 0
            && (await FetchAsync(1, years[1])).items.Count == 0)
            return new[] { "" };
        return years;
    }

    /// <summary>Años presentables de filter.years del portal: numéricos, desc, seguidos de
    /// "Antiguas" (year="").</summary>
    public static IReadOnlyList<string> CascadeYears(IEnumerable<string>? portalYears) =>
        (portalYears ?? Array.Empty<string>())
        .Select(y => int.TryParse(y.Trim(), out var v) ? v : 0).Where(v => v > 0)
        .Distinct().OrderByDescending(v => v).Select(v => v.ToString(CultureInfo.InvariantCulture))
        .Append("").ToList();

    /// <summary>Total real bajo el filtro, leído del propio portal (sin recorrerlo): totalSize
    /// con a lo sumo un género o un país activo, o -1 si hay varios o la consulta falla.</summary>
    private async Task<int> CountAsync()
    {
        // One totalSize cannot give the union of several genres or countries, so no request is
        // made.
        if (Filters.GenreSet.Count + Filters.CountrySet.Count > 1) return -1;
        try
        {
            // Asks one row of page 1 with an empty year, only to read totalSize.
            var data = await _catalog.FilterByContentAsync(_columnId, 1, 1, Filters.GenreSet.FirstOrDefault() ?? "", "", Filters.CountrySet.FirstOrDefault() ?? "");
            return int.TryParse(data["totalSize"]?.ToString(), out var n) ? n : -1;
        }
        catch (Exception) { return -1; }
    }

    /// <summary>Carga una tanda recorriendo los años en orden (el siguiente sólo cuando el
    /// actual se agota); yearTotal = totalSize del año actual, o -1 si no es exacto.
    /// <paramref name="known"/> evita repetir items ya cargados.</summary>
	    private async Task<(List<VodItem> items, int yearIdx, int page, int yearTotal)> FetchCascadeAsync(
	        IReadOnlyList<string> years, int startIdx, int startPage, HashSet<string> known)
	    {
	        var map = new Dictionary<string, VodItem>();
	        int idx = startIdx, page = startPage, steps = 0;
	        // Stops at the end of the years, after 40 requests, or once a full page of new items
	        // is gathered.
	        while (idx < years.Count && steps < 40 && map.Count < PageSize)
	        {
	            steps++;
	            var (list, total, requests) = await FetchAsync(page, years[idx]);
	            // Newest UpdateTime first within each response; known.Add skips ids already loaded
	            // or seen earlier, and also grows the caller's set.
	            foreach (var it in list.OrderByDescending(i => i.UpdateTime, StringComparer.Ordinal))
	                if (known.Add(it.ContentId)) map[it.ContentId] = it;
	            int yearTotal = requests > 1 ? -1 : total;
	            // Example: total 50 on page 3 gives 72 ≥ 50, so that year is done.
	            bool yearFinished = list.Count == 0 || (yearTotal > 0 && yearTotal <= page * PageSize);
	            // Returns as soon as something new came from a year with pages left, so the index
	            // and page returned are where the next load resumes; empty or used-up years are
	            // crossed within the same call.
	            if (map.Count >= PageSize || (map.Count > 0 && !yearFinished))
	                return (map.Values.ToList(), idx, page, yearTotal);
	            if (yearFinished) { idx++; page = 1; } else page++;
	        }
	        // On the step cap, page is the next one not yet fetched; the last fetched one is returned,
	        // because the next load resumes after it.
	        return (map.Values.ToList(), idx, page - 1, -1);
	    }

	    public async Task LoadMoreAsync()
	    {
	        // Column 0 shows only the constructor's first page.
	        if (Finished || Loading || _columnId == 0) return;
	        if (!await _lock.WaitAsync(0)) return;
	        // Read without incrementing, so a SetFiltersAsync that starts meanwhile discards this
	        // result.
	        int gen = _generation;
	        try
	        {
	            Loading = true;
	            Failed = false;
	            Changed?.Invoke();
	            if (_yearIdx >= 0)
	            {
	                // Filled here for the cascade started in the constructor.
	                if (_years.Count == 0) _years = await YearsAsync();
	                var known = _items.Select(i => i.ContentId).ToHashSet();
	                // Año actual ya cubierto: avanza al siguiente.
	                bool yearFinished = _yearTotal > 0 && _yearTotal <= _page * PageSize;
	                var r = await FetchCascadeAsync(_years, yearFinished ? _yearIdx + 1 : _yearIdx,
	                    yearFinished ? 1 : _page + 1, known);
	                if (gen != _generation) return;
	                _items.AddRange(r.items);
	                _yearIdx = r.yearIdx;
	                _page = r.page;
	                _yearTotal = r.yearTotal;
	                Finished = r.yearIdx >= _years.Count;
	                return;
	            }
	            var (items, total, requests) = await FetchAsync(_page + 1, Filters.Year);
	            if (gen != _generation) return;
	            // Already loaded ids are skipped; the page counter advances regardless.
	            var known2 = _items.Select(i => i.ContentId).ToHashSet();
	            _items.AddRange(items.Where(i => known2.Add(i.ContentId)));
	            _page++;
	            Total = requests > 1 ? -1 : total;
	            Finished = items.Count == 0 || (total > 0 && _items.Count >= total);
	        }
	        catch (Exception) { Failed = true; }
	        finally
	        {
	            Loading = false;
	            _lock.Release();
	            Changed?.Invoke();
	        }
	    }

	    /// <summary>Página del portal para el año dado con los géneros/países de los Filters
	    /// actuales: una petición por combinación (género × país), lanzadas a la vez; la
	    /// respuesta es su UNIÓN, dedupeada por id, y un error en una descarta sólo esa
	    /// combinación (si es la única, el error sube). requests > 1 = totalSize sumado (no exacto).</summary>
	    private async Task<(IReadOnlyList<VodItem> items, int total, int requests)> FetchAsync(int page, string year)
	    {
	        // An empty set becomes one empty string, so at least one unrestricted request is
	        // always made.
	        string[] genres = Filters.GenreSet.Count == 0 ? [""] : Filters.GenreSet.ToArray();
	        string[] countries = Filters.CountrySet.Count == 0 ? [""] : Filters.CountrySet.ToArray();
	        // Every genre × country pair; 2 genres and 3 countries give 6 concurrent requests.
	        var combos = genres.SelectMany(g => countries.Select(c => (g, c))).ToList();
	        var results = await Task.WhenAll(combos.Select(async combo =>
	        {
	            try
	            {
	                var data = await _catalog.FilterByContentAsync(_columnId, page, PageSize, combo.g, year, combo.c);
	                // A missing or unparsable totalSize leaves total at 0.
	                int.TryParse(data["totalSize"]?.ToString(), out int total);
	                return (items: (IReadOnlyList<VodItem>)_catalog.ParseAssets(data["assetList"] as JsonArray), total);
	            }
	            catch (Exception) when (combos.Count > 1) { return (items: (IReadOnlyList<VodItem>)Array.Empty<VodItem>(), total: 0); }
	        }));
	        var map = new Dictionary<string, VodItem>();
	        int summedTotal = 0;
	        // Varias combinaciones (género × país a la vez) son UNIÓN en el portal: sumar sus
	        // totales sobreestima la unión real si hay solapamiento.
	        foreach (var (list, total) in results)
	        {
	            if (total > 0) summedTotal += total;
	            // Same ContentId from several requests overwrites, so the union holds each id
	            // once.
	            foreach (var it in list) map[it.ContentId] = it;
	        }
	        // The request count lets callers tell a single exact total from a summed one.
	        return (map.Values.ToList(), summedTotal, combos.Count);
	    }

    /// <summary>Conteos reales (subscribe_num/love_count) de los primeros items de la
    /// sección vía getMovieInfo — imprescindibles bajo orden Populares/Vistos, donde la
    /// página del portal llega con todo a 0. Best-effort; Changed refresca la vista al
    /// llegar.</summary>
    private async Task EnrichCountsAsync()
    {
        // At most 36 items, only those with both counts at 0.
        var batch = _items.Where(i => i.SubscribeNum == 0 && i.LoveCount == 0).Take(36).ToList();
        if (batch.Count == 0) return;
        var results = await Task.WhenAll(batch.Select(async i =>
            (i.ContentId, Counts: await _catalog.CountsAsync(i))));
        // Items whose lookup returned null keep their zeros.
        var map = results.Where(x => x.Counts != null).ToDictionary(x => x.ContentId, x => x.Counts!.Value);
        if (map.Count == 0) return;
        // _items is replaced by a new list holding updated copies made with with.
        _items = _items.Select(i => map.TryGetValue(i.ContentId, out var c) ? i with { SubscribeNum = c.Favorites, LoveCount = c.Likes } : i).ToList();
        Changed?.Invoke();
    }

    /// <summary>Filtrado+orden+reverse aplicado a una fuente arbitraria (no sólo a los items propios
    /// de esta sección): rankea a la vez los items propios y los de LaMovie con un orden
    /// global sobre ambos;
	    /// filtra por género/país/plataforma/puntuación sobre los campos que trae cada item.</summary>
    public static IReadOnlyList<VodItem> ApplyLocal(IEnumerable<VodItem> items, SectionFilters f, bool keepOrder = false)
    {
        // Platform keys fold into one bit mask; an item passes if it shares any bit.
        int platformMask = PlatformIndex.MaskOfKeys(f.PlatformSet);
        var filtered = items.Where(i => Score(i) >= f.ScoreMin)
            .Where(i => f.PlatformSet.Count == 0 || (PlatformIndex.MaskOf(i) & platformMask) != 0)
            .Where(i => f.GenreSet.Count == 0 || f.GenreSet.Any(g => FilterLabels.MatchesGenre(i.Tags, g)))
            .Where(i => f.CountrySet.Count == 0 || f.CountrySet.Any(c => FilterLabels.MatchesCountry(i.CountryRaw, c)));
        // Default order: numeric Year descending, then UpdateTime compared ordinally; non-numeric
        // years count as 0 and sink to the end.
        IEnumerable<VodItem> ordered = f.Sort switch
        {
            SectionSort.Populares => filtered.OrderByDescending(i => i.SubscribeNum),
            SectionSort.Valorados => filtered.OrderByDescending(Score),
            SectionSort.Vistos => filtered.OrderByDescending(i => i.LoveCount),
            _ => filtered.OrderByDescending(i => int.TryParse(i.Year, out var y) ? y : 0).ThenByDescending(i => i.UpdateTime, StringComparer.Ordinal),
        };
        var list = ordered.ToList();
        // Reverse flips the whole filtered, sorted result.
        if (f.Reverse) list.Reverse();
        return list;
    }

    /// <summary>
    /// Parsed with invariant culture so "7.5" reads the same on any locale; unparsable scores count
    /// as 0 and fail any ScoreMin above 0.
    /// </summary>
    private static double Score(VodItem i) => double.TryParse(i.Score, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0;

    /// <summary>Año numérico del item: los primeros cuatro dígitos de Year, o 0.</summary>
    internal static int YearOf(VodItem i) =>
        int.TryParse(new string(i.Year.Where(char.IsDigit).Take(4).ToArray()), out var y) ? y : 0;
}
