/*
 * Shows VOD titles as a grid of cards under a header (title, count, refresh button, search box),
 * with an optional filter chip bar and, below the grid, rows for the empty state, a retry bar and
 * a loading footer. The constructor picks one of three modes: a page callback that fetches
 * PageSize items at a time into _paged, a fixed item list filtered locally by name, or a catalog
 * section backed by VodSectionPager with remote search through VodSearchPager and filter menus.
 * State changes end in Refresh. Refresh picks the item source through Shown, appends or rebuilds
 * cached cards, and updates the count and status rows. It then queues MaybeLoadMore, which fetches
 * more once the viewport is within 600 px of the bottom. Work that finishes off the UI thread
 * posts its updates through Dispatcher.UIThread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorvoLin.App.Controls;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Views;

/// <summary>View de sección VOD.</summary>
public sealed class VodSectionView : UserControl
{
    /// <summary>
    /// Minimum card width used to count columns; with a single column, Relayout can still make the
    /// card narrower than this.
    /// </summary>
    private const double CardMin = 120;
    private const double Gap = 12;
    /// <summary>
    /// Items requested per call in page-callback mode; a page shorter than this marks the end of
    /// the list.
    /// </summary>
    private const int PageSize = 24;
    private readonly VodCatalog _catalog;
    private readonly VodSectionPager _pager;
    /// <summary>
    /// Catalog column for the section. It is 0 when the title has no column and in the other modes,
    /// which hides the refresh button and keeps searches from going remote.
    /// </summary>
    private readonly int _columnId;
    private readonly TextBlock _count = new TextBlock
    {
        FontSize = 14,
        Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBox _search;
    private readonly StackPanel _filterBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
    private readonly WrapPanel _grid = new WrapPanel { Orientation = Orientation.Horizontal };
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Holds the EmptyState control, or null while there are cards to show.
    /// </summary>
    private readonly ContentControl _empty = new ContentControl();
    /// <summary>
    /// Indeterminate bar at the end of the grid, shown while items are loading or more are
    /// expected.
    /// </summary>
    private readonly ProgressBar _footer = new ProgressBar
    {
        IsIndeterminate = true,
        Width = 120,
        Margin = new Avalonia.Thickness(16),
        IsVisible = false,
    };
    /// <summary>
    /// Restarted on every keystroke in the search box, so a search runs only after typing pauses
    /// for 450 ms.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _debounce = new Avalonia.Threading.DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(450),
    };
    /// <summary>
    /// Items currently in the grid, in grid order; Refresh compares it with the new list to choose
    /// between appending and repainting.
    /// </summary>
    private readonly List<VodItem> _rendered = [];
    // Tarjetas por id de contenido: persisten entre repintados y solo cambia
    // su Width.
    private readonly Dictionary<string, StackPanel> _cards = [];
    /// <summary>
    /// Non-null only during a remote search; Shown, the count and the empty state then read from it
    /// instead of the section pager.
    /// </summary>
    private VodSearchPager? _searchPager;
    /// <summary>
    /// Genre, country and year choices, null until LoadOptionsAsync finishes; the menus fall back
    /// to empty lists meanwhile.
    /// </summary>
    private FilterOptions? _options;
    private double _cardWidth = CardMin;
    /// <summary>
    /// Flyout currently open, kept so Apply and menu items can close it; the flyout's Closed
    /// handler clears it.
    /// </summary>
    private Flyout? _openFlyout;

    // `_fixed` sirve una lista ya cargada, filtrada en local por `_localQuery`.
    private readonly Func<IReadOnlyList<VodItem>>? _fixed;
    private string _localQuery = "";
    /// <summary>
    /// Page callback: takes a page number (the first request is page 1) and a page size, and
    /// returns that page with a total; a total of 0 or less is treated as unknown.
    /// </summary>
    private readonly Func<int, int, Task<(IReadOnlyList<VodItem> Items, int Total)>>? _fetchPage;
    /// <summary>
    /// Every page fetched so far, in order; exposed to Shown through _fixed.
    /// </summary>
    private readonly List<VodItem> _paged = [];
    /// <summary>
    /// Number of pages already appended to _paged.
    /// </summary>
    private int _page;
    /// <summary>
    /// Total reported by the callback; -1 until a positive total arrives.
    /// </summary>
    private int _total = -1;
    /// <summary>
    /// Page-callback state: a fetch in flight, end of list reached, and the last fetch gave up
    /// after its retries.
    /// </summary>
    private bool _paging, _finished, _pageFailed;
    /// <summary>
    /// Set by ScrollChanged, so a failed page is retried from a scroll event but not from the
    /// MaybeLoadMore call that Refresh queues.
    /// </summary>
    private bool _scrollRetry;
    // Error de carga distinguible del catálogo genuinamente vacío.
    private readonly StackPanel _retryBar = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = Gap,
        Margin = new Avalonia.Thickness(0, 16),
        HorizontalAlignment = HorizontalAlignment.Center,
        IsVisible = false,
        Children =
        {
            new TextBlock
            {
                Text = "No se pudo cargar. Revisa tu conexión.",
                FontSize = 15,
                Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };
    /// <summary>
    /// Header button that raises RefreshRequested; it is only shown in catalog mode when the
    /// section has a column.
    /// </summary>
    private readonly Button _refresh = new Button
    {
        Content = "Actualizar",
        Height = 52,
        Padding = new Avalonia.Thickness(18, 0),
        Margin = new Avalonia.Thickness(0, 0, Gap, 0),
        VerticalContentAlignment = VerticalAlignment.Center,
        Background = LorvoLin.App.Theme.XtTheme.Surface3Brush,
        Foreground = LorvoLin.App.Theme.XtTheme.TextBrush,
        CornerRadius = new CornerRadius(4),
        IsVisible = false,
    };
    /// <summary>Pedir detalle/reproducción de un título por su ContentId.</summary>
    public event Action<string>? VodRequested;
    /// <summary>
    /// Page-callback mode. Pages are fetched through fetchPage, collected in _paged and shown
    /// through the fixed-list path, so the search box filters locally and the filter bar stays
    /// hidden.
    /// </summary>
    public VodSectionView(
        VodCatalog catalog, string title,
        Func<int, int, Task<(IReadOnlyList<VodItem> Items, int Total)>> fetchPage)
    {
        _catalog = catalog;
        _fetchPage = fetchPage;
        // Returns the live _paged list, so each Refresh sees the pages appended since the last
        // one.
        _fixed = () => _paged;
        // Empty pager with column 0, so _pager is never null; the _fetchPage checks in Refresh,
        // EmptyState and MaybeLoadMore come before any use of it.
        _pager = new VodSectionPager(catalog, title, 0, [], 0);
        _search = BuildSearch(title);
        _scroll = BuildLayout(title);
        _filterBar.IsVisible = false;

        // Built here rather than in the _retryBar initializer because its Click handler calls an
        // instance method, which a field initializer cannot reference.
        var retry = new Button
        {
            Content = "Reintentar",
            Height = 40,
            Padding = new Avalonia.Thickness(16, 0),
            Background = LorvoLin.App.Theme.XtTheme.Surface3Brush,
            Foreground = LorvoLin.App.Theme.XtTheme.TextBrush,
            CornerRadius = new CornerRadius(4),
        };
        retry.Click += (_, _) =>
        {
            // Clearing the flag first lets the Refresh posted by LoadPageAsync hide the retry bar
            // and show the footer.
            _pageFailed = false;
            _ = LoadPageAsync();
        };
        _retryBar.Children.Add(retry);

        // The first page starts loading at once; LoadPageAsync posts a Refresh that shows the
        // footer.
        _ = LoadPageAsync();
    }

    /// <summary>
    /// Fixed-list mode. With showHeader false, the header row (title, count, refresh and search) is
    /// removed, which also removes the only way to filter the list locally.
    /// </summary>
    public VodSectionView(
        VodCatalog catalog, string title,
        Func<IReadOnlyList<VodItem>> items, bool showHeader = true)
        : this(catalog, title, items)
    {
        if (!showHeader && Content is DockPanel layout)
        {
            // Child 0 of the DockPanel built by BuildLayout is the header grid.
            layout.Children.RemoveAt(0);
            layout.Margin = new Avalonia.Thickness(0);
        }
    }

    /// <summary>
    /// Shared setup for fixed lists: Shown filters the list by _localQuery, and the filter bar
    /// stays hidden.
    /// </summary>
    private VodSectionView(VodCatalog catalog, string title, Func<IReadOnlyList<VodItem>> items)
    {
        _fixed = items;
        _catalog = catalog;
        _pager = new VodSectionPager(catalog, title, 0, [], 0);
        _search = BuildSearch(title);
        _scroll = BuildLayout(title);
        _filterBar.IsVisible = false;
        Refresh();
    }

    /// <summary>Recarga la sección desde cero.</summary>
    public void Reload()
    {
        // Emptying the grid and _rendered makes the next Refresh re-add every card, reusing the
        // cached ones from _cards.
        _grid.Children.Clear();
        _rendered.Clear();
        // Only page-callback mode refetches; a fixed list is re-read by Refresh, and a catalog
        // section keeps its pager.
        if (_fetchPage is not null)
        {
            _paged.Clear();
            _page = 0;
            _total = -1;
            _finished = false;
            _pageFailed = false;
            // If a fetch is still running, _paging makes this call return at once.
            _ = LoadPageAsync();
        }
        Refresh();
    }

    /// <summary>Se lanza al pulsar "Actualizar"; el botón queda deshabilitado
    /// mostrando "Actualizando…".</summary>
    public event Action? RefreshRequested;

    /// <summary>
    /// Catalog section mode. Items come from a VodSectionPager for the titled section, with filter
    /// chips and options; remote search and the refresh button need the title to map to a column.
    /// </summary>
    public VodSectionView(VodCatalog catalog, string title)
    {
        _catalog = catalog;
        // A title missing from ColumnIds gives 0.
        _columnId = catalog.ColumnIds.TryGetValue(title, out var id) ? id : 0;
        _pager = new VodSectionPager(
            catalog, title, _columnId, catalog.Section(title),
            catalog.Totals.TryGetValue(title, out var total) ? total : -1);
        // Changed may fire off the UI thread, so Refresh is posted rather than called.
        _pager.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        _search = BuildSearch(title);
        _scroll = BuildLayout(title);
        _refresh.IsVisible = _columnId != 0;
        _refresh.Click += (_, _) =>
        {
            _refresh.IsEnabled = false;
            _refresh.Content = "Actualizando…";
            RefreshRequested?.Invoke();
        };
        // Built before the options arrive, with empty genre, country and year lists;
        // LoadOptionsAsync rebuilds it.
        BuildFilterBar();
        _ = LoadOptionsAsync();
        // On a platform index change, the chips are rebuilt so the platform menu lists the current
        // platforms, and the grid is emptied so Refresh re-adds every card from the start.
        PlatformIndex.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _grid.Children.Clear();
            _rendered.Clear();
            BuildFilterBar();
            Refresh();
        });
        Refresh();
    }

    /// <summary>
    /// Search box shared by all modes: each text change restarts _debounce, and its Tick runs
    /// StartSearchAsync.
    /// </summary>
    private TextBox BuildSearch(string title)
    {
        var search = new TextBox
        {
            Watermark = $"Buscar en {title}",
            Width = 320,
            Height = 52,
            FontSize = 15,
            Padding = new Avalonia.Thickness(14, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = LorvoLin.App.Theme.XtTheme.Surface2Brush,
            BorderBrush = new SolidColorBrush(LorvoLin.App.Theme.XtTheme.Divider),
            CornerRadius = new CornerRadius(4),
            InnerLeftContent = new global::Avalonia.Controls.Shapes.Path
            {
                Data = XtIcons.Search,
                Fill = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                Width = 20,
                Height = 20,
                Stretch = Avalonia.Media.Stretch.Uniform,
                Margin = new Avalonia.Thickness(14, 0, 0, 0),
            },
        };
        search.TextChanged += (_, _) =>
        {
            _debounce.Stop();
            _debounce.Start();
        };
        _debounce.Tick += (_, _) =>
        {
            // A DispatcherTimer keeps ticking until stopped, so it is stopped first to run a
            // single search per pause. Example: typing "abc" quickly starts one search 450 ms
            // after the "c".
            _debounce.Stop();
            _ = StartSearchAsync();
        };
        return search;
    }

    /// <summary>
    /// Builds the header, filter bar and scrolling grid and sets them as Content. It returns the
    /// ScrollViewer, which MaybeLoadMore uses for its distance-to-bottom check.
    /// </summary>
    private ScrollViewer BuildLayout(string title)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Avalonia.Thickness(0, 0, 0, 16),
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontSize = 36,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = LorvoLin.App.Theme.XtTheme.TextBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        header.Children.Add(_refresh);
        header.Children.Add(_count);
        header.Children.Add(_search);
        _count.Margin = new Avalonia.Thickness(Gap, 0, 0, 0);
        Grid.SetColumn(_count, 1);
        Grid.SetColumn(_refresh, 3);
        Grid.SetColumn(_search, 4);

        // Horizontal scrolling is disabled so the WrapPanel wraps at the viewport width.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Children = { _grid, _empty, _retryBar, _footer },
            },
        };
        _footer.HorizontalAlignment = HorizontalAlignment.Center;
        // Any scroll change marks the next load check as scroll-driven, which allows a retry after
        // a failed page.
        scroll.ScrollChanged += (_, _) =>
        {
            _scrollRetry = true;
            MaybeLoadMore();
        };
        // Card width follows the scroll viewer's width.
        scroll.SizeChanged += (_, e) => Relayout(e.NewSize.Width);
        var layout = new DockPanel
        {
            Margin = new Avalonia.Thickness(28, 28, 28, 8),
            Children = { header, _filterBar, scroll },
        };
        // The header and filter bar dock to the top; the scroll, added last, fills the remaining
        // space.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_filterBar, Dock.Top);
        header.Margin = new Avalonia.Thickness(0, 0, 0, 16);
        _filterBar.Margin = new Avalonia.Thickness(0, 0, 0, 16);
        Content = layout;
        Background = LorvoLin.App.Theme.XtTheme.BackgroundBrush;
        return scroll;
    }

    private async Task LoadOptionsAsync()
    {
        // Once the options arrive, the bar is rebuilt on the UI thread so the genre, country and
        // year menus get their lists.
        _options = await _catalog.FilterOptionsAsync();
        Avalonia.Threading.Dispatcher.UIThread.Post(BuildFilterBar);
    }

    private bool Searching => _searchPager is not null;

    /// <summary>
    /// Source order: a fixed list (this includes _paged in page-callback mode) filtered by a
    /// case-insensitive name match on _localQuery; otherwise the active search pager's items;
    /// otherwise the section pager's shown items.
    /// </summary>
    private IReadOnlyList<VodItem> Shown => _fixed is not null
        ? _fixed().Where(i => _localQuery.Length == 0
            || i.Name.Contains(_localQuery, StringComparison.OrdinalIgnoreCase)).ToList()
        : _searchPager?.Items
          ?? _pager.Shown;

    /// <summary>
    /// Central repaint: it sets the count, syncs the grid with Shown, updates the retry, footer and
    /// empty rows, and starts any load that is needed.
    /// </summary>
    private void Refresh()
    {
        // Una tarjeta por id: la misma tarjeta en caché no puede ir dos veces en la grilla.
        var shown = Shown.DistinctBy(i => i.ContentId).ToList();
        // The Spanish culture groups the digits in counts, so 12345 becomes "12.345 títulos".
        var spanish = System.Globalization.CultureInfo.GetCultureInfo("es");
        // Page-callback mode is checked before _fixed because it also sets _fixed. A positive
        // reported total is preferred over the shown count. Score or platform filters count only
        // what is loaded, and the text says so.
        _count.Text = _fetchPage is not null
            ? _localQuery.Length > 0
                ? shown.Count.ToString("N0", spanish) + " resultados"
                : ((_total > 0 ? _total : shown.Count).ToString("N0", spanish) + " títulos")
            : _fixed is not null
              ? shown.Count.ToString("N0", spanish) + " " + (_localQuery.Length > 0 ? "resultados" : "títulos")
              : Searching
                  ? (_searchPager!.Total > 0 ? _searchPager.Total : shown.Count).ToString("N0", spanish) + " resultados"
                  : _pager.Filters.ScoreMin > 0 || _pager.Filters.PlatformSet.Count > 0
                      ? $"{shown.Count} resultados (de lo cargado)"
                      : _pager.Total > 0
                          ? _pager.Total.ToString("N0", spanish) + " títulos"
                          : $"{shown.Count} títulos";

        // Si lo mostrado sigue siendo la continuación de lo ya pintado solo se
        // añaden al final las tarjetas nuevas; si no, repintado completo.
        if (shown.Count < _rendered.Count
            || !_rendered.Select((x, i) => ReferenceEquals(x, shown[i])
                || x.ContentId == shown[i].ContentId).All(b => b))
        {
            _grid.Children.Clear();
            _rendered.Clear();
        }
        for (int i = _rendered.Count; i < shown.Count; i++)
        {
            // A reused card gets SizeCard because Relayout resizes only cards in the grid, so a
            // cached card's width may be stale.
            if (!_cards.TryGetValue(shown[i].ContentId, out var card))
                _cards[shown[i].ContentId] = card = VodCard(shown[i]);
            else
                SizeCard(card);
            _grid.Children.Add(card);
            _rendered.Add(shown[i]);
        }

        // Loading and unfinished are read from whichever source Shown uses.
        var loading = _fetchPage is not null
            ? _paging
            : Searching ? _searchPager!.Loading : _pager.Loading;
        var unfinished = _fetchPage is not null
            ? !_finished
            : Searching ? !_searchPager!.Finished : !_pager.Finished;
        // Error tiene prioridad sobre "cargando…" infinito.
        var showRetry = _fetchPage is not null ? _pageFailed : !Searching && _pager.Failed;
        _retryBar.IsVisible = showRetry;
        // The footer shows while loading, or while more can still come and something is already
        // shown; an empty grid shows the empty state instead.
        _footer.IsVisible = !showRetry && (loading || (unfinished && shown.Count > 0));
        _empty.Content = shown.Count > 0 ? null : EmptyState(loading);

        // A section pager that reports NeedsAutoload starts loading here, unless it is already
        // loading or has failed.
        if (_fetchPage is null && !Searching && _pager.NeedsAutoload && !_pager.Loading && !_pager.Failed)
            _ = _pager.LoadMoreAsync();
        // Posted at Background priority so it runs after pending layout work and measures an
        // extent that includes the new cards.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            MaybeLoadMore, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Builds the search icon and message for an empty grid; loading comes from Refresh and picks
    /// "Cargando…" over the "no titles" text.
    /// </summary>
    private Control EmptyState(bool loading)
    {
        // Mensajes según el origen de las tarjetas y los filtros.
        var prompt = Searching
            ? _searchPager!.Loading ? "Buscando…" : $"Sin resultados para \"{_searchPager.Query}\"."
            : _fetchPage is not null
                ? _localQuery.Length > 0
                    ? $"Sin resultados para \"{_localQuery}\"."
                    : _pageFailed ? "No se pudo cargar la sección."
                    : loading ? "Cargando…" : "No hay títulos en esta sección todavía."
                : _pager.Filters.PlatformSet.Count > 0 && !PlatformIndex.IsLoaded
                    ? "Cargando plataformas… vuelve a intentar en unos minutos."
                    : _pager.NeedsAutoload || (_pager.Filters.Active && loading)
                        ? "Buscando títulos con estos filtros…"
                        : _pager.Filters.Active ? "No hay títulos con estos filtros."
                        : loading ? "Cargando…" : "No hay títulos en esta sección todavía.";
        return new StackPanel
        {
            Spacing = 10,
            Margin = new Avalonia.Thickness(32, 80),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new global::Avalonia.Controls.Shapes.Path
                {
                    Data = XtIcons.Search,
                    Fill = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                    Width = 42,
                    Height = 42,
                    Stretch = Avalonia.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = prompt,
                    FontSize = 16,
                    Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                    TextAlignment = Avalonia.Media.TextAlignment.Center,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
            },
        };
    }

    /// <summary>
    /// Loads more once 600 px or less remains below the viewport. Example: an extent of 3000,
    /// offset 2000 and viewport 500 leave 500, so a load starts.
    /// </summary>
    private void MaybeLoadMore()
    {
        if (_scroll.Extent.Height - (_scroll.Offset.Y + _scroll.Viewport.Height) > 600)
            return;
        if (_fetchPage is not null)
        {
            // Tras un error solo se reintenta por scroll del usuario, no por
            // el repintado.
            if (_pageFailed && !_scrollRetry) return;
            // Both flags are cleared before loading so the Refresh posted by LoadPageAsync hides
            // the retry bar.
            _scrollRetry = false;
            _pageFailed = false;
            if (!_finished && !_paging) _ = LoadPageAsync();
            return;
        }
        // A fixed list has nothing more to load.
        if (_fixed is not null) return;
        if (Searching)
        {
            if (!_searchPager!.Finished && !_searchPager.Loading)
                _ = SearchMoreAsync();
        }
        else if (!_pager.Finished && !_pager.Loading && !_pager.Failed)
            _ = _pager.LoadMoreAsync();
    }

    // 3 intentos con espera creciente (2 s, 4 s, 6 s).
    private async Task LoadPageAsync()
    {
        // Guards against overlapping fetches and fetching past the end.
        if (_fetchPage is null || _paging || _finished) return;
        _paging = true;
        // Posted so the footer shows while the request is in flight.
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, so every
                // state change after it is posted back to the UI thread.
                var (items, total) = await _fetchPage(_page + 1, PageSize).ConfigureAwait(false);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _page++;
                    if (total > 0) _total = total;
                    // End detection: a short page, or reaching the total. Example with a total of
                    // 48: the second page brings 24 + 24 = 48 and finishes. With an unknown total,
                    // a page of 10 finishes.
                    if (items.Count < PageSize || (total > 0 && _paged.Count + items.Count >= total))
                        _finished = true;
                    _paged.AddRange(items);
                    _paging = false;
                    Refresh();
                });
                return;
            }
            catch
            {
                // Waits after every failure, the third included, so giving up comes after 2 + 4 +
                // 6 = 12 s of waiting.
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt)).ConfigureAwait(false);
            }
        }
        // After three failures the footer is hidden and the retry bar is shown.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _paging = false;
            _pageFailed = true;
            Refresh();
        });
    }

    /// <summary>
    /// Fits as many cards as possible into a row. Example at width 1000: (1000+12)/(120+12) = 7.66
    /// gives 7 columns, and floor((1000-84-1)/7) = 130 px per card, so 7 × (130+12) = 994 fits. A
    /// change under 0.5 px resizes nothing.
    /// </summary>
    private void Relayout(double width)
    {
        if (width <= 0) return;
        int cols = Math.Max(1, (int)((width + Gap) / (CardMin + Gap)));
        double w = Math.Floor((width - Gap * cols - 1) / cols);
        if (Math.Abs(w - _cardWidth) < 0.5) return;
        _cardWidth = w;
        foreach (var card in _grid.Children.OfType<StackPanel>())
            SizeCard(card);
    }

    private void SizeCard(StackPanel card)
    {
        // Each card takes its width plus a right Gap in the row, which matches the Relayout maths.
        card.Width = _cardWidth;
        card.Margin = new Avalonia.Thickness(0, 0, Gap, Gap);
        // Child 0 is the poster border built in VodCard; 1.5 × width gives the poster a 2:3 shape.
        if (card.Children[0] is Border poster)
            poster.Height = _cardWidth * 1.5;
    }

    /// <summary>
    /// Builds a card: poster with overlay pills, then name and tags. Refresh caches the card by
    /// ContentId, so it is built once per id.
    /// </summary>
    private StackPanel VodCard(VodItem item)
    {
        // Portada perezosa: se pide al entrar la tarjeta en el viewport
        // (margen 800 px).
        bool requested = false;
        // UniformToFill crops the poster to fill the rounded frame.
        var image = new Image { Stretch = Avalonia.Media.Stretch.UniformToFill };
        var scrim = new Panel();
        scrim.Children.Add(image);
        // Overlays stack in the Panel above the image; the year pill goes bottom-left and the
        // score pill bottom-right.
        var platformBadge = PlatformBadges.Poster(item, HorizontalAlignment.Left);
        if (platformBadge is not null) scrim.Children.Add(platformBadge);
        if (item.Year.Length > 0)
            scrim.Children.Add(Pill(item.Year, LorvoLin.App.Theme.XtTheme.AccentBrush, Brushes.White,
                HorizontalAlignment.Left));
        if (item.Score.Length > 0)
        {
            // Píldora de nota IMDb.
            var c = LorvoLin.App.Theme.ScoreColors.Background(item.Score);
            scrim.Children.Add(Pill(item.Score,
                c is { } col ? new SolidColorBrush(col) : LorvoLin.App.Theme.XtTheme.AccentBrush,
                c is { } cc ? LorvoLin.App.Theme.ScoreColors.Text(cc) : Brushes.White,
                HorizontalAlignment.Right));
        }
        var card = new StackPanel
        {
            Spacing = 4,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Children =
            {
                new Border
                {
                    CornerRadius = new CornerRadius(12),
                    ClipToBounds = true,
                    Background = LorvoLin.App.Theme.XtTheme.Surface2Brush,
                    Child = scrim,
                },
                new TextBlock
                {
                    Text = item.Name,
                    FontSize = 14,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    Foreground = LorvoLin.App.Theme.XtTheme.TextBrush,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    Margin = new Avalonia.Thickness(0, 4, 0, 0),
                },
                new TextBlock
                {
                    Text = item.Tags,
                    FontSize = 12,
                    Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                },
            },
        };
        SizeCard(card);
        // Clicking anywhere on the card raises VodRequested with the item's ContentId.
        card.PointerPressed += (_, _) => VodRequested?.Invoke(item.ContentId);
        void OnViewport(object? sender, EffectiveViewportChangedEventArgs e)
        {
            if (requested) return;
            var vp = e.EffectiveViewport;
            // Viewport vacío = la tarjeta aún no se ha colocado: esperar al
            // callback definitivo, no pedir sobre un rectángulo nulo.
            if (vp.Width <= 0 || vp.Height <= 0) return;
            // vp is the viewport in card coordinates. Example for a 300 px card: a vp.Y of 1200
            // puts the viewport 1200 px below the card top, past 300 + 800, so it waits; a
            // vp.Bottom of -900 is also too far.
            if (vp.Bottom < -800 || vp.Y > card.Bounds.Height + 800) return;
            requested = true;
            // Unsubscribed after the first request, so a card fetches its poster once, even when
            // the cached card is added again.
            card.EffectiveViewportChanged -= OnViewport;
            _ = SetImageAsync(image, item.PosterUrl, 300);
        }
        card.EffectiveViewportChanged += OnViewport;
        return card;
    }

    /// <summary>
    /// Small rounded label pinned to the bottom of its panel, placed left or right by h.
    /// </summary>
    internal static Border Pill(string text, IBrush bg, IBrush fg, HorizontalAlignment h) => new()
    {
        CornerRadius = new CornerRadius(6),
        Background = bg,
        Padding = new Avalonia.Thickness(7, 2),
        Margin = new Avalonia.Thickness(8),
        HorizontalAlignment = h,
        VerticalAlignment = VerticalAlignment.Bottom,
        Child = new TextBlock { Text = text, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = fg },
    };

    /// <summary>Baja la portada con ``ImageLoader`` y la pinta cuando acaba.</summary>
    internal static async Task SetImageAsync(Image target, string? url, int width)
    {
        // A null bitmap leaves the Image empty; a loaded bitmap is set on the UI thread.
        var bmp = await Services.ImageLoader.LoadAsync(url, width);
        if (bmp is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => target.Source = bmp);
    }

    private async Task StartSearchAsync()
    {
        // The trimmed text is read when the debounce fires, not on each keystroke.
        var query = _search.Text?.Trim() ?? "";
        if (_fixed is not null)
        {
            // Con lista fija la búsqueda se filtra en local.
            _localQuery = query;
            Refresh();
            return;
        }
        // An empty query, or a section without a column, drops back to the section pager; any
        // other query gets a new search pager that starts from nothing.
        _searchPager = query.Length == 0 || _columnId == 0
            ? null
            : new VodSearchPager(_catalog, _columnId, query);
        // Filters act on the section pager only, so the chips are hidden during a remote search.
        _filterBar.IsVisible = _searchPager is null;
        Refresh();
        if (_searchPager is not null) await SearchMoreAsync();
    }

    private async Task SearchMoreAsync()
    {
        // Captured so that a query change during the await can be detected afterwards.
        var pager = _searchPager;
        if (pager is null) return;
        // Repaints first so the footer or "Buscando…" shows while loading.
        Refresh();
        await pager.LoadMoreAsync();
        // Si el usuario cambió la consulta mientras cargaba, el pager ya no
        // es el vigente y no debe repintar sobre la vista nueva.
        if (ReferenceEquals(pager, _searchPager)) Refresh();
    }

    /// <summary>
    /// Rebuilds every chip from _pager.Filters. It runs after filters change, when options or
    /// platforms load, and when a flyout closes.
    /// </summary>
    private void BuildFilterBar()
    {
        _filterBar.Children.Clear();
        var f = _pager.Filters;
        var sortLabel = SortLabel(f.Sort) + (f.Reverse ? " ↓↑" : "");
        // The sort chip is highlighted when the sort is not Recientes or the order is reversed.
        _filterBar.Children.Add(Chip(sortLabel, f.Sort != SectionSort.Recientes || f.Reverse, SortMenu));
        var genres = FilterLabels.GenresSorted(_options?.Genres ?? []);
        // The chip label reads the snapshot f, but the selection is applied onto the pager's
        // current filters.
        _filterBar.Children.Add(Chip(MultiLabel("Género", genres, f.GenreSet), f.GenreSet.Count > 0,
            () => MultiMenu("Género", genres, f.GenreSet,
                sel => Apply(_pager.Filters with { Genres = sel }))));
        var countries = FilterLabels.CountriesSorted(_options?.Countries ?? []);
        _filterBar.Children.Add(Chip(MultiLabel("País", countries, f.CountrySet), f.CountrySet.Count > 0,
            () => MultiMenu("País", countries, f.CountrySet,
                sel => Apply(_pager.Filters with { Countries = sel }))));
        // The year chip shows the chosen year itself.
        _filterBar.Children.Add(Chip(f.Year.Length > 0 ? f.Year : "Año", f.Year.Length > 0, YearMenu));
        _filterBar.Children.Add(Chip(f.ScoreMin > 0 ? $"IMDb {f.ScoreMin:0}+" : "IMDb", f.ScoreMin > 0, ScoreMenu));
        // Platforms come from PlatformIndex as (display name, key) pairs; PlatformSet is matched
        // against the keys.
        var platforms = PlatformIndex.Platforms
            .Select(p => (p.Name, p.Key)).ToList();
        _filterBar.Children.Add(Chip(MultiLabel("Plataforma", platforms, f.PlatformSet), f.PlatformSet.Count > 0,
            () => MultiMenu("Plataforma", platforms, f.PlatformSet,
                sel => Apply(_pager.Filters with { Platforms = sel }))));
        if (f.Active)
        {
            var clear = new Button
            {
                Content = "Limpiar filtros",
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Foreground = LorvoLin.App.Theme.XtTheme.AccentBrush,
                Padding = new Avalonia.Thickness(10, 8),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A new SectionFilters resets all filters at once.
            clear.Click += (_, _) => Apply(new SectionFilters());
            _filterBar.Children.Add(clear);
        }
    }

    /// <summary>
    /// Recientes, and any value not listed, map to "Más recientes".
    /// </summary>
    private static string SortLabel(SectionSort s) => s switch
    {
        SectionSort.Populares => "Más populares",
        SectionSort.Valorados => "Mejor valorados",
        SectionSort.Vistos => "Más vistos",
        _ => "Más recientes",
    };

    /// <summary>
    /// Example: no selection gives "Género", one gives that option's label, and three give "Género
    /// +2".
    /// </summary>
    private static string MultiLabel(string label,
        IReadOnlyList<(string Label, string Canonical)> all, IReadOnlySet<string> sel)
    {
        if (sel.Count == 0) return label;
        if (sel.Count == 1)
        {
            // If the selected value is not among the options, FirstOrDefault yields a default
            // tuple with a null Label, and the generic label is used.
            var only = all.FirstOrDefault(x => sel.Contains(x.Canonical)).Label;
            return only ?? label;
        }
        return $"{label} +{sel.Count - 1}";
    }

    /// <summary>
    /// Closes the open menu, hands the filters to the pager, scrolls to the top, then redraws the
    /// chips and the grid.
    /// </summary>
    private void Apply(SectionFilters filters)
    {
        // El menú se cierra antes: su Closed reconstruye la barra y no debe hacerlo a mitad de esta.
        _openFlyout?.Hide();
        // Arriba al aplicar un filtro.
        _pager.SetFiltersAsync(filters);
        _scroll.Offset = default;
        // The bar is rebuilt at once so chip highlights match the new filters; SetFiltersAsync is
        // not awaited, and the pager's Changed event repaints later.
        BuildFilterBar();
        Refresh();
    }

    /// <summary>
    /// Pill button that opens a menu flyout; active chips get an accent tint at alpha 51 of 255
    /// (20%) and accent text.
    /// </summary>
    private Button Chip(string label, bool active, Func<Control> menu)
    {
        var chip = new Button
        {
            Background = active ? new SolidColorBrush(Color.FromArgb(51, 0xFF, 0x5B, 0x2E))
                                : LorvoLin.App.Theme.XtTheme.Surface2Brush,
            CornerRadius = LorvoLin.App.Theme.XtTheme.RadiusPill,
            Padding = new Avalonia.Thickness(16, 9),
            BorderThickness = new Avalonia.Thickness(0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = label, FontSize = 14, FontWeight = Avalonia.Media.FontWeight.Medium,
                        Foreground = active ? LorvoLin.App.Theme.XtTheme.AccentBrush : LorvoLin.App.Theme.XtTheme.TextBrush },
                    new global::Avalonia.Controls.Shapes.Path
                    {
                        Data = XtIcons.ChevronDown,
                        Fill = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                        Width = 12,
                        Height = 12,
                        Stretch = Avalonia.Media.Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        chip.Click += (_, _) =>
        {
            // The menu is built on each click, so it reflects the filters at that moment.
            var flyout = new Flyout { Content = Menu(menu()), Placement = PlacementMode.BottomEdgeAlignedLeft };
            flyout.Closed += (_, _) =>
            {
                _openFlyout = null;
                // Reconstruir para marcar el chip activo si se aplicó selección.
                BuildFilterBar();
            };
            _openFlyout = flyout;
            flyout.ShowAt(chip);
        };
        return chip;
    }

    private static Border Menu(Control content) => new()
    {
        Background = LorvoLin.App.Theme.XtTheme.Surface2Brush,
        CornerRadius = new CornerRadius(12),
        Padding = new Avalonia.Thickness(8),
        MinWidth = 220,
        Child = content,
    };

    /// <summary>
    /// One item per SectionSort value, plus a toggle that applies the reverse order as soon as it
    /// flips.
    /// </summary>
    private Control SortMenu()
    {
        var panel = new StackPanel { Spacing = 2 };
        foreach (SectionSort s in Enum.GetValues<SectionSort>())
            panel.Children.Add(MenuItem(SortLabel(s), _pager.Filters.Sort == s,
                () => Apply(_pager.Filters with { Sort = s })));
        var reverse = new ToggleSwitch
        {
            IsChecked = _pager.Filters.Reverse,
            OnContent = "Orden inverso",
            OffContent = "Orden inverso",
            Margin = new Avalonia.Thickness(14, 6),
        };
        reverse.IsCheckedChanged += (_, _) =>
            Apply(_pager.Filters with { Reverse = reverse.IsChecked ?? false });
        panel.Children.Add(reverse);
        return panel;
    }

    /// <summary>
    /// Works on a copy of the current set. Nothing applies until "Listo", so closing the flyout any
    /// other way drops the edits.
    /// </summary>
    private Control MultiMenu(string label,
        IReadOnlyList<(string Label, string Canonical)> all,
        IReadOnlySet<string> current, Action<IReadOnlySet<string>> onApply)
    {
        var selected = new HashSet<string>(current);
        var list = new StackPanel { Spacing = 2 };
        var search = new TextBox
        {
            Watermark = $"Buscar en {label}…",
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
        };
        // Rebuilds the checkbox list for the search text. Checks live in selected, so narrowing
        // the search does not lose them.
        void Populate()
        {
            list.Children.Clear();
            var q = search.Text?.Trim() ?? "";
            foreach (var (lab, raw) in all.Where(x =>
                q.Length == 0 || x.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            {
                var cb = new CheckBox
                {
                    Content = lab,
                    IsChecked = selected.Contains(raw),
                    Margin = new Avalonia.Thickness(6, 0),
                };
                cb.IsCheckedChanged += (_, _) =>
                {
                    if (cb.IsChecked == true) selected.Add(raw);
                    else selected.Remove(raw);
                };
                list.Children.Add(cb);
            }
            // An empty option list shows the loading text; options that all fail the search show
            // "Sin coincidencias".
            if (list.Children.Count == 0)
                list.Children.Add(new TextBlock
                {
                    Text = all.Count == 0 ? "Cargando opciones…" : "Sin coincidencias",
                    Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
                    Margin = new Avalonia.Thickness(8),
                });
        }
        search.TextChanged += (_, _) => Populate();
        Populate();
        var apply = new Button
        {
            Content = "✓  Listo",
            Background = LorvoLin.App.Theme.XtTheme.AccentBrush,
            Foreground = Brushes.White,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Avalonia.Thickness(14, 6),
        };
        var clear = new Button
        {
            Content = "Quitar selección",
            Background = Brushes.Transparent,
            Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(10, 6),
        };
        // Clears only the working copy and redraws; the filters change only when "Listo" is
        // pressed.
        clear.Click += (_, _) =>
        {
            selected.Clear();
            Populate();
        };
        apply.Click += (_, _) =>
        {
            // The working set itself is passed to onApply; the flyout is then closed.
            onApply(selected);
            _openFlyout?.Hide();
        };
        return new StackPanel
        {
            Width = 280,
            Children =
            {
                search,
                new ScrollViewer { Content = list, MaxHeight = 320 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { apply, clear },
                },
            },
        };
    }

    private Control YearMenu()
    {
        // Years sort descending in ordinal string order, which for four-digit years puts "2024"
        // before "1999".
        var years = (_options?.Years ?? []).OrderByDescending(y => y, StringComparer.Ordinal).ToList();
        var list = new StackPanel { Spacing = 2 };
        var search = new TextBox { Watermark = "Buscar año…", Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        void Populate()
        {
            list.Children.Clear();
            list.Children.Add(MenuItem("Todos", _pager.Filters.Year.Length == 0,
                () => Apply(_pager.Filters with { Year = "" })));
            var q = search.Text?.Trim() ?? "";
            // Ordinal substring match: "19" matches both "1999" and "2019".
            foreach (var y in years.Where(y => q.Length == 0 || y.Contains(q)))
                list.Children.Add(MenuItem(y, _pager.Filters.Year == y,
                    () => Apply(_pager.Filters with { Year = y })));
        }
        search.TextChanged += (_, _) => Populate();
        Populate();
        return new StackPanel
        {
            Width = 220,
            Children = { search, new ScrollViewer { Content = list, MaxHeight = 320 } },
        };
    }

    /// <summary>
    /// "Todas" plus one threshold per whole score from 9 down to 1; picking one sets ScoreMin.
    /// </summary>
    private Control ScoreMenu()
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(new TextBlock
        {
            Text = "Nota IMDb 0–10 — filtra títulos cargados",
            FontSize = 12,
            Foreground = LorvoLin.App.Theme.XtTheme.TextSecondaryBrush,
            Margin = new Avalonia.Thickness(10, 4, 10, 6),
        });
        // "Todas" counts as selected when ScoreMin is 0 or below.
        panel.Children.Add(MenuItem("Todas", _pager.Filters.ScoreMin <= 0,
            () => Apply(_pager.Filters with { ScoreMin = 0 })));
        for (int i = 9; i >= 1; i--)
        {
            // Copies the loop variable, because a for loop shares one variable across iterations,
            // and the lambdas would otherwise all see its final value.
            var min = i;
            // Compared with a tolerance of 0.01 rather than ==.
            panel.Children.Add(MenuItem($"{i} o más", Math.Abs(_pager.Filters.ScoreMin - i) < 0.01,
                () => Apply(_pager.Filters with { ScoreMin = min })));
        }
        return panel;
    }

    /// <summary>
    /// Menu row: a selected row gets "✓" and a light accent tint at alpha 36; the others get four
    /// spaces so the labels line up.
    /// </summary>
    private Control MenuItem(string text, bool selected, Action onClick)
    {
        var btn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = selected ? new SolidColorBrush(Color.FromArgb(36, 0xFF, 0x5B, 0x2E)) : Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Avalonia.Thickness(14, 8),
            Content = new TextBlock
            {
                Text = (selected ? "✓  " : "    ") + text,
                Foreground = selected ? LorvoLin.App.Theme.XtTheme.AccentBrush : LorvoLin.App.Theme.XtTheme.TextBrush,
            },
        };
        // The flyout closes after any item runs its action.
        btn.Click += (_, _) => { onClick(); _openFlyout?.Hide(); };
        return btn;
    }
}
