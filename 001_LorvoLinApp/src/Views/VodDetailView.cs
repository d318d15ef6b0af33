using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LorvoLin.App.Controls;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Views;

/// <summary>Ficha de un título: datos de <see cref="VodDetailLoader"/>, favorito, temporadas y
/// episodios con lo visto (de <see cref="AppConfig"/>) y títulos relacionados por género.</summary>
public sealed class VodDetailView : UserControl
{
    private readonly VodCatalog _vod;
    private readonly AppConfig _config;
    private readonly string _contentId;
    private readonly StackPanel _body = new() { Spacing = 20, Margin = new Thickness(28, 20, 28, 28) };
    private VodDetailInfo? _info;
    private bool _failed;
    // Cambiar de temporada mientras carga otra: solo vale la última pedida.
    private int _generation;

    public event Action? BackRequested;
    /// <summary>Abrir la ficha de un título relacionado.</summary>
    public event Action<string>? VodRequested;
    /// <summary>Reproducir: título, id del episodio (el del propio título si es película) y
    /// número de episodio (null en películas).</summary>
    public event Action<VodItem, string, int?>? PlayRequested;

    /// <summary>Id de la temporada mostrada (null en películas).</summary>
    public string? ActiveSeasonId => _info is { Item.IsSeries: true } i
        ? i.Seasons.FirstOrDefault(s => s.Number == i.ActiveSeason)?.ContentId : null;
    public int ActiveSeasonNumber => _info is { Item.IsSeries: true } i ? i.ActiveSeason : 0;

    public VodDetailView(VodCatalog vod, AppConfig config, string contentId)
    {
        _vod = vod;
        _config = config;
        _contentId = contentId;
        Background = XtTheme.BackgroundBrush;
        Focusable = true;
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            BackRequested?.Invoke();
        };
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _body,
        };
        Render();
        _ = LoadAsync();
    }

    /// <summary>Duración conocida del episodio (o de la película) en ms; null si no se sabe.</summary>
    public long? DurationMsFor(string episodeId)
    {
        if (_info is null) return null;
        var raw = _info.Episodes.FirstOrDefault(e => e.ContentId == episodeId)?.Duration
                  ?? (episodeId == _info.Item.ContentId ? (_info.Duration.Length > 0 ? _info.Duration : _info.Item.Duration) : "");
        var ms = ParseMs(raw);
        return ms > 0 ? ms : null;
    }

    /// <summary>Repinta progreso, "Continuar" y favorito (al volver del reproductor).</summary>
    public void Refresh() => Render();

    private async Task LoadAsync()
    {
        int gen = ++_generation;
        _failed = false;
        var known = _vod.Sections.Concat(_vod.Curated).SelectMany(s => s.Items).FirstOrDefault(i => i.ContentId == _contentId)
                    ?? _config.FavoriteVod(_ => null).FirstOrDefault(i => i.ContentId == _contentId);
        VodDetailInfo? info = null;
        try
        {
            info = await VodDetailLoader.LoadAsync(_vod, _contentId, known);
            // Una serie ya empezada abre en la temporada del último episodio visto.
            if (info is { Item.IsSeries: true } && _config.LastEpisodeOf(info.Item.ContentId) is { } last
                && info.Seasons.Any(s => s.ContentId == last.SeasonId)
                && info.Seasons.FirstOrDefault(s => s.Number == info.ActiveSeason)?.ContentId != last.SeasonId)
                info = await VodDetailLoader.LoadAsync(_vod, last.SeasonId, info.Item, _contentId) ?? info;
        }
        catch (Exception ex) { Console.WriteLine($"[vod] ficha {_contentId} falló: {ex.Message}"); }
        if (gen != _generation) return;
        _info = info;
        _failed = info is null;
        Render();
    }

    private async Task SwitchSeasonAsync(VodSeason season)
    {
        if (_info is null) return;
        int gen = ++_generation;
        var item = _info.Item;
        VodDetailInfo? info = null;
        try { info = await VodDetailLoader.LoadAsync(_vod, season.ContentId, item, _contentId); }
        catch (Exception ex) { Console.WriteLine($"[vod] temporada {season.Number} falló: {ex.Message}"); }
        if (gen != _generation) return;
        // Si la temporada no carga se queda la anterior.
        if (info is not null) _info = info with { Item = item };
        Render();
    }

    private void Render()
    {
        _body.Children.Clear();
        var back = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "←", FontSize = 18, Foreground = XtTheme.TextBrush },
                    new TextBlock { Text = "Volver", FontSize = 15, Foreground = XtTheme.TextBrush, VerticalAlignment = VerticalAlignment.Center },
                },
            },
            Background = XtTheme.Surface2Brush,
            CornerRadius = XtTheme.RadiusPill,
            Padding = new Thickness(16, 8),
        };
        back.Click += (_, _) => BackRequested?.Invoke();
        _body.Children.Add(back);
        if (_info is null)
        {
            var state = new StackPanel { Spacing = 12, Margin = new Thickness(0, 80), HorizontalAlignment = HorizontalAlignment.Center };
            state.Children.Add(new TextBlock
            {
                Text = _failed ? "No se pudo cargar el título." : "Cargando…",
                FontSize = 16,
                Foreground = XtTheme.TextSecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            if (_failed)
            {
                var retry = ActionButton("Reintentar", XtTheme.Surface3Brush);
                retry.Click += (_, _) => { _failed = false; Render(); _ = LoadAsync(); };
                state.Children.Add(retry);
            }
            _body.Children.Add(state);
            return;
        }
        var info = _info;
        var item = info.Item;
        _body.Children.Add(Header(info));
        var facts = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 6, ColumnSpacing = 16 };
        foreach (var (label, value) in new[]
                 {
                     ("Dirección", info.Director), ("Reparto", info.Cast),
                     ("Audio", info.Audio), ("Subtítulos", info.Subtitles),
                 }.Where(f => f.Item2.Length > 0))
        {
            facts.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, FontSize = 14, Foreground = XtTheme.TextSecondaryBrush };
            var v = new TextBlock { Text = value, FontSize = 14, Foreground = XtTheme.TextBrush, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(l, facts.RowDefinitions.Count - 1);
            Grid.SetRow(v, facts.RowDefinitions.Count - 1);
            Grid.SetColumn(v, 1);
            facts.Children.Add(l);
            facts.Children.Add(v);
        }
        if (facts.Children.Count > 0) _body.Children.Add(facts);
        if (item.IsSeries) _body.Children.Add(Episodes(info));
        var related = VodDetailLoader.RelatedByGenre(_vod.Sections.SelectMany(s => s.Items), item).Take(20).ToList();
        if (related.Count > 0)
        {
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            foreach (var r in related) strip.Children.Add(InicioView.Card(r, id => VodRequested?.Invoke(id)));
            _body.Children.Add(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    SectionTitle("Títulos relacionados"),
                    new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                        Content = strip,
                    },
                },
            });
        }
    }

    private Control Header(VodDetailInfo info)
    {
        var item = info.Item;
        // El fondo va de pincel: una Image en el panel mediría con alto infinito (ScrollViewer)
        // e impondría su alto a la cabecera, dejando el texto fuera de la vista.
        var backdrop = new Border { Opacity = 0.45 };
        _ = SetImageAsync(bmp => backdrop.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill }, info.BackdropUrl, 1280);
        var poster = new Image { Stretch = Stretch.UniformToFill };
        _ = SetImageAsync(bmp => poster.Source = bmp, item.PosterUrl, 400);
        var year = info.ReleaseDate.Length >= 4 ? info.ReleaseDate[..4] : item.Year;
        var duration = ParseMs(info.Duration.Length > 0 ? info.Duration : item.Duration);
        var meta = string.Join("  ·  ", new[]
        {
            year, item.IsSeries ? "Serie" : "Película", item.IsSeries || duration <= 0 ? "" : Human(duration),
            string.Join(", ", info.Countries),
        }.Where(x => x.Length > 0));

        var text = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Bottom };
        text.Children.Add(new TextBlock { Text = item.Name, FontSize = 34, FontWeight = FontWeight.Bold, Foreground = XtTheme.TextBrush, TextWrapping = TextWrapping.Wrap });
        if (info.OriginalTitle.Length > 0 && info.OriginalTitle != item.Name)
            text.Children.Add(new TextBlock { Text = info.OriginalTitle, FontSize = 15, Foreground = XtTheme.TextSecondaryBrush });
        var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        if (item.Score.Length > 0 && ScoreColors.Background(item.Score) is { } c)
            metaRow.Children.Add(new Border
            {
                CornerRadius = XtTheme.RadiusS,
                Background = new SolidColorBrush(c),
                Padding = new Thickness(8, 2),
                Child = new TextBlock { Text = "IMDb " + item.Score, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = ScoreColors.Text(c) },
            });
        metaRow.Children.Add(new TextBlock { Text = meta, FontSize = 14, Foreground = XtTheme.TextSecondaryBrush, VerticalAlignment = VerticalAlignment.Center });
        text.Children.Add(metaRow);
        if (PlatformBadges.Chips(item) is { } chips) text.Children.Add(chips);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 6, 0, 0) };
        if (PlayTarget(info) is { } target)
        {
            var play = ActionButton(target.Label, XtTheme.AccentBrush);
            play.Click += (_, _) => PlayRequested?.Invoke(item, target.EpisodeId, target.Number);
            buttons.Children.Add(play);
        }
        var isFav = _config.IsFavorite(AppConfig.VodId(item.ContentId));
        var fav = ActionButton(isFav ? "♥  En favoritos" : "♡  Añadir a favoritos", XtTheme.Surface3Brush);
        fav.Click += (_, _) =>
        {
            _config.ToggleFavorite(item);
            Render();
        };
        buttons.Children.Add(fav);
        text.Children.Add(buttons);
        if (item.Description.Length > 0)
            text.Children.Add(new TextBlock { Text = item.Description, FontSize = 15, Foreground = XtTheme.TextBrush, TextWrapping = TextWrapping.Wrap, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left });

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 28, Margin = new Thickness(28) };
        row.Children.Add(new Border { Width = 200, Height = 300, CornerRadius = XtTheme.RadiusL, ClipToBounds = true, Background = XtTheme.Surface2Brush, Child = poster, VerticalAlignment = VerticalAlignment.Top });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return new Border
        {
            CornerRadius = XtTheme.RadiusPanel,
            ClipToBounds = true,
            Background = XtTheme.SurfaceBrush,
            Child = new Panel { Children = { backdrop, row } },
        };
    }

    /// <summary>Qué reproduce el botón principal: la película, el último episodio visto si es de
    /// la temporada mostrada, o el primero de esa temporada.</summary>
    private (string Label, string EpisodeId, int? Number)? PlayTarget(VodDetailInfo info)
    {
        if (!info.Item.IsSeries) return ("▶  Reproducir", info.Item.ContentId, null);
        var last = _config.LastEpisodeOf(info.Item.ContentId);
        if (last is not null && last.SeasonId == ActiveSeasonId && info.Episodes.Any(e => e.ContentId == last.EpisodeId))
            return ($"▶  Continuar T{last.Season} E{last.Number}", last.EpisodeId, last.Number);
        return info.Episodes.FirstOrDefault() is { } first
            ? ($"▶  Reproducir T{info.ActiveSeason} E{first.Number}", first.ContentId, first.Number)
            : null;
    }

    private Control Episodes(VodDetailInfo info)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(SectionTitle("Temporadas y episodios"));
        var seasons = new WrapPanel();
        foreach (var s in info.Seasons)
        {
            var active = s.Number == info.ActiveSeason;
            var chip = new Button
            {
                Content = $"Temporada {s.Number}",
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(16, 8),
                CornerRadius = XtTheme.RadiusPill,
                Background = active ? new SolidColorBrush(XtTheme.Text) : XtTheme.Surface2Brush,
                Foreground = active ? XtTheme.BackgroundBrush : XtTheme.TextBrush,
                FontWeight = active ? FontWeight.SemiBold : FontWeight.Medium,
            };
            if (!active)
            {
                chip.Click += (_, _) => _ = SwitchSeasonAsync(s);
            }
            seasons.Children.Add(chip);
        }
        panel.Children.Add(seasons);
        if (info.Episodes.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No hay episodios en esta temporada.", FontSize = 14, Foreground = XtTheme.TextSecondaryBrush });
        var last = _config.LastEpisodeOf(info.Item.ContentId);
        foreach (var ep in info.Episodes)
        {
            var ms = ParseMs(ep.Duration);
            var watched = _config.WatchedFractionOf(ep.ContentId)
                          ?? (ms > 0 ? Math.Clamp(_config.PositionOf(ep.ContentId) / (double)ms, 0, 1) : 0);
            var status = watched >= 1 ? "✓ Visto" : ms > 0 ? Human(ms) : "";
            var bar = new ProgressBar
            {
                Minimum = 0, Maximum = 1, Value = watched, Height = 3, MinHeight = 3,
                Foreground = XtTheme.AccentBrush, Background = XtTheme.Surface3Brush,
                IsVisible = watched > 0,
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("48,*,Auto") };
            var number = new TextBlock { Text = ep.Number.ToString(), FontSize = 20, FontWeight = FontWeight.Bold, Foreground = XtTheme.TextSecondaryBrush, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock
            {
                Text = ep.Name.Length > 0 ? ep.Name : $"Episodio {ep.Number}",
                FontSize = 15,
                FontWeight = last?.EpisodeId == ep.ContentId ? FontWeight.Bold : FontWeight.Normal,
                Foreground = XtTheme.TextBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var right = new TextBlock { Text = status, FontSize = 13, Foreground = XtTheme.TextSecondaryBrush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            Grid.SetColumn(right, 2);
            grid.Children.AddRange([number, name, right]);
            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = XtTheme.SurfaceBrush,
                CornerRadius = XtTheme.RadiusM,
                Padding = new Thickness(14, 10),
                Content = new StackPanel { Spacing = 8, Children = { grid, bar } },
            };
            row.Click += (_, _) => PlayRequested?.Invoke(info.Item, ep.ContentId, ep.Number);
            panel.Children.Add(row);
        }
        return panel;
    }

    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeight.Bold,
        Foreground = XtTheme.TextBrush,
    };

    private static Button ActionButton(string text, IBrush background) => new()
    {
        Content = text,
        Background = background,
        Foreground = Brushes.White,
        CornerRadius = XtTheme.RadiusPill,
        Padding = new Thickness(22, 10),
        FontWeight = FontWeight.SemiBold,
    };

    /// <summary>Duración del portal ("h:mm:ss", "mm:ss" o segundos) en ms; 0 si no hay número.</summary>
    private static long ParseMs(string s)
    {
        long seconds = 0;
        var any = false;
        foreach (var t in s.Trim().Split(':'))
            if (long.TryParse(t, out var v)) { seconds = seconds * 60 + v; any = true; }
        return any ? seconds * 1000 : 0;
    }

    private static string Human(long ms)
    {
        var t = TimeSpan.FromMilliseconds(ms);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{Math.Max(1, t.Minutes)} min";
    }

    private static async Task SetImageAsync(Action<Bitmap> apply, string url, int width)
    {
        var bmp = await ImageLoader.LoadAsync(url, width);
        if (bmp is not null)
            Dispatcher.UIThread.Post(() => apply(bmp));
    }
}
