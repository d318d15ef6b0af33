using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorvoLin.App.Theme;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Views;

/// <summary>Adultos (pestaña propia, separada de los "Géneros" de VOD): fila de chips con
/// "En vivo" en primera posición y las categorías del proveedor. Elegir una categoría cambia
/// a los VOD de esa sección a panel completo.</summary>
public sealed class AdultsView : UserControl
{
    private readonly VodCatalog _catalog;
    private readonly Control _live;

    private readonly Border _root;                   // el fondo de la categoría vive aquí
    private readonly StackPanel _chips = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _body = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
    private readonly Border _chipScrim = new() { Background = Brushes.Transparent }; // fondo de la fila de chips
    private IReadOnlyList<VodCategory> _cats = Array.Empty<VodCategory>();
    private long _selected = -1;                     // -1 = Live
    private readonly Dictionary<long, VodSectionView> _views = new();
    private bool _loadingCats;
    private bool _catsFailed;
    private bool _reloadPending;
    private int _retries;

    public event Action<string>? VodRequested;       // ítem VOD abierto

    public AdultsView(VodCatalog catalog, Control live)
    {
        _catalog = catalog;
        _live = live;

        // Chips arriba, cuerpo debajo. El Live de fondo se apaga del todo al entrar a categoría.
        _root = new Border { Background = Brushes.Transparent, Child = new DockPanel { Children = { _chipScrim, _body } } };
        // Los chips reciben scroll horizontal: sin él, con muchas categorías las de la derecha
        // serían inalcanzables.
        _chipScrim.Child = new ScrollViewer
            { Margin = new(28, 28, 28, 4), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
              VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
              Content = _chips };
        DockPanel.SetDock(_chipScrim, Dock.Top);
        Content = _root;
        LoadCategories();
        ShowLive();
    }

    public void Reload()
    {
        _retries = 0;
        _views.Clear();
        LoadCategories();
    }

    /// <summary>
    /// Carga las categorías si aún no hay ninguna.
    /// Idempotente: no recarga si ya hay categorías o está en curso.
    /// </summary>
    public void EnsureLoaded()
    {
        if (_cats.Count == 0 && !_loadingCats) LoadCategories();
    }

    private void LoadCategories()
    {
        if (_loadingCats) { _reloadPending = true; return; }
        _loadingCats = true;
        _catsFailed = false;
        // Estado de carga y de fallo explícitos: sin esto una carga lenta o fallida mostraba la
        // fila VACÍA. Ahora: "Cargando…" o "No se pudieron cargar · Reintentar".
        BuildChips();
        _ = Task.Run(async () =>
        {
            IReadOnlyList<VodCategory> cats;
            try { cats = await _catalog.GetAdultCategoriesAsync().ConfigureAwait(false); }
            catch { cats = Array.Empty<VodCategory>(); }
            Dispatcher.UIThread.Post(() =>
            {
                _loadingCats = false;
                _cats = cats;
                _catsFailed = cats.Count == 0;
                BuildChips();
                if (_selected >= 0 && _cats.All(c => c.Id != _selected)) Select(-1);
                if (_reloadPending) { _reloadPending = false; _retries = 0; LoadCategories(); }
            });
            if (cats.Count == 0 && _retries < 5)        // sin categorías: reintenta con espera creciente
            {
                _retries++;
                await Task.Delay(TimeSpan.FromSeconds(5 * _retries)).ConfigureAwait(false);
                Dispatcher.UIThread.Post(LoadCategories);
            }
        });
    }

    private void BuildChips()
    {
        _chips.Children.Clear();
        _chips.Children.Add(Chip("En vivo", _selected < 0, () => Select(-1)));
        foreach (var c in _cats)
        {
            _chips.Children.Add(Chip(c.Name, _selected == c.Id, () => Select(c.Id)));
        }

        if (_loadingCats)
        {
            _chips.Children.Add(new TextBlock { Text = "Cargando categorías…", FontSize = 14,
                Foreground = XtTheme.TextSecondaryBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0) });
        }
        else if (_catsFailed)
        {
            var retry = new TextBlock { Text = "No se pudieron cargar las categorías · Reintentar", FontSize = 14,
                Foreground = XtTheme.AccentBrush, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0), Cursor = new Cursor(StandardCursorType.Hand) };
            retry.PointerPressed += (_, _) => { _retries = 0; LoadCategories(); };
            _chips.Children.Add(retry);
        }
    }

    private Control Chip(string title, bool selected, Action onClick)
    {
        var chip = new Border
        {
            CornerRadius = XtTheme.RadiusPill,
            Background = selected ? new SolidColorBrush(XtTheme.Text) : Brushes.Transparent,
            Padding = new(18, 10),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock
            {
                Text = title, FontSize = 14, FontWeight = selected ? FontWeight.SemiBold : FontWeight.Medium,
                Foreground = selected ? XtTheme.BackgroundBrush : XtTheme.TextBrush,
            },
        };
        chip.PointerPressed += (_, _) => onClick();
        return chip;
    }

    private void Select(long id)
    {
        _selected = id;
        BuildChips();
        if (id < 0) ShowLive();
        else ShowCategory(id);
    }

    private void ShowLive()
    {
        _root.Background = Brushes.Transparent;
        _chipScrim.Background = XtTheme.SurfaceAlpha(0.85); // fondo semitransparente bajo los chips
        _live.IsVisible = true;
        _body.Content = _live;
    }

    private void ShowCategory(long id)
    {
        _root.Background = XtTheme.BackgroundBrush;
        _chipScrim.Background = Brushes.Transparent;    // panel completo
        _live.IsVisible = false;
        if (!_views.TryGetValue(id, out var v))
        {
            var cat = _cats.First(c => c.Id == id);
            v = new VodSectionView(_catalog, cat.Name, (p, sz) => _catalog.GetShelveAsync(id, p, sz));
            v.VodRequested += c => VodRequested?.Invoke(c);
            _views[id] = v;
        }
        _body.Content = v;
    }
}
