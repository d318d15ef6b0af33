namespace LorvoLin.Core.Vod;

/// <summary>Pager de una búsqueda dentro de una sección: pide a <c>searchByName</c> página a
/// página (<see cref="VodCatalog.SearchPageAsync"/>) y acumula los resultados sin repetir ids.</summary>
public sealed class VodSearchPager
{
    /// <summary>Tamaño fijo de página de SearchPageAsync.</summary>
    private const int PageSize = 24;
    private readonly VodCatalog _catalog;
    private readonly int _columnId;
    private int _page;

    public VodSearchPager(VodCatalog catalog, int columnId, string query)
    {
        _catalog = catalog;
        _columnId = columnId;
        Query = query;
    }

    public string Query { get; }
    /// <summary>Se sustituye por una lista nueva en cada página, nunca se edita en sitio.</summary>
    public IReadOnlyList<VodItem> Items { get; private set; } = [];
    /// <summary>totalSize del portal; 0 si no lo manda.</summary>
    public int Total { get; private set; }
    public bool Loading { get; private set; }
    public bool Finished { get; private set; }

    public async Task LoadMoreAsync()
    {
        if (Finished || Loading) return;
        Loading = true;
        try
        {
            var (items, total) = await _catalog.SearchPageAsync(_columnId, Query, _page + 1).ConfigureAwait(false);
            _page++;
            Total = total;
            var known = Items.Select(i => i.ContentId).ToHashSet();
            Items = Items.Concat(items.Where(i => known.Add(i.ContentId))).ToList();
            // Página corta o total alcanzado: no quedan más resultados.
            Finished = items.Count < PageSize || (total > 0 && Items.Count >= total);
        }
        // Un fallo termina la búsqueda: la vista muestra lo que haya (o "Sin resultados")
        // en vez de reintentar en bucle.
        catch (Exception) { Finished = true; }
        finally { Loading = false; }
    }
}
