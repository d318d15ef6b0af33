using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorvoLin.App.Controls;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LorvoLin.Core.External;
using Path = Avalonia.Controls.Shapes.Path;

namespace LorvoLin.App.Views;

/// <summary>
/// The Fútbol screen.
///
/// Two uses, one screen — like real guide apps: as a tab it shows TODAY's agenda and
/// the loading/offline status; playing a match turns it into a WATCHING page — the
/// player fills it and the day's matches come back as a compact floating panel.
/// </summary>
public sealed class FutbolView : UserControl
{
    readonly FutbolSource _source;
    readonly TextBlock _count;
    readonly ContentControl _body;
    readonly DispatcherTimer _clock;
    readonly DockPanel _agenda;          // today's matches, kept to pin over the player
    readonly Border _agendaFloat;        // the watching-mode pin (Decorator over the player)
    readonly TextBlock _nowTitle;        // pinned playing panel — title
    readonly TextBlock _nowSource;       // pinned playing panel — channel + quality
    readonly Button _muteButton;         // pinned playing panel — mute/unmute…
    readonly Slider _volume;             // …and a volume slider

    IReadOnlyList<MatchEvent> _matches = [];
    string? _expanded;   // the match whose source list is open (they all start closed)
    bool _loading;
    DateTimeOffset _loadedAt = DateTimeOffset.MinValue;
    MatchChannel? _nowChannel;
    bool _syncingVolume;

    /// <summary>The user picked this match's this source — host plays it.</summary>
    public event Action<MatchEvent, MatchChannel>? PlayRequested;

    /// <summary>Play the current match full screen — host flips fullscreen.</summary>
    public event Action? FullscreenRequested;

    /// <summary>The pinned panel's audio button — host toggles mute.</summary>
    public event Action? MuteRequested;

    /// <summary>The pinned panel's slider — host sets the volume (0–100).</summary>
    public event Action<int>? VolumeRequested;

    /// <summary>The pinned panel's close button — host stops watching (back to agenda).</summary>
    public event Action? CloseRequested;

    static readonly IBrush Green = new SolidColorBrush(Color.Parse("#2ECC71"));
    static readonly Geometry ChevronDown = Geometry.Parse(
        "M7.41,8.59 L12,13.17 L16.59,8.59 L18,10 L12,16 L6,10 Z");
    static readonly Geometry ChevronUp = Geometry.Parse(
        "M7.41,15.41 L12,10.83 L16.59,15.41 L18,14 L12,8 L6,14 Z");
    static readonly Geometry PlayIcon = Geometry.Parse("M8,5 L19,12 L8,19 Z");

    public bool Watching => _nowChannel != null;

    public FutbolView(FutbolSource source)
    {
        _source = source;
        _count = new TextBlock { FontSize = 14, Foreground = XtTheme.TextSecondaryBrush,
            VerticalAlignment = VerticalAlignment.Center };
        _body = new ContentControl();
        _clock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };

        // TODAY's agenda (countdown columns) …
        var titles = new StackPanel { Children =
        {
            new TextBlock { Text = "Fútbol", FontSize = 22,
                Foreground = XtTheme.TextBrush },
            new TextBlock { Text = "Partidos de hoy", FontSize = 14,
                Foreground = XtTheme.TextSecondaryBrush }
        } };
        Grid.SetColumn(titles, 1);
        Grid.SetColumn(_count, 2);
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20, 18),
            Children =
            {
                new Path { Data = XtIcons.Ball, Fill = XtTheme.AccentBrush, Width = 30, Height = 30,
                    Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center },
                titles,
                _count,
            }
        };
        _agenda = new DockPanel { Children = { head, _body } };
        DockPanel.SetDock(head, Dock.Top);

        // WATCHING mode: the day's matches come back as a floating panel over the
        // player. Built once, attached either way — pinning/unpinning only toggles
        // a child, nothing is recreated.
        _agendaFloat = new Border
        {
            Width = 420, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Color.Parse("#D914141A")),
            CornerRadius = XtTheme.RadiusPanel
        };

        _nowTitle = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold,
            Foreground = XtTheme.TextBrush, MaxWidth = 560,
            TextTrimming = TextTrimming.CharacterEllipsis };
        _nowSource = new TextBlock { FontSize = 14,
            Foreground = XtTheme.TextSecondaryBrush, MaxWidth = 560,
            TextTrimming = TextTrimming.CharacterEllipsis };
        // The pinned panel's mute glyph + volume slider.
        _muteButton = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6) };
        _volume = new Slider { Width = 120, Minimum = 0, Maximum = 100,
            VerticalAlignment = VerticalAlignment.Center };

        var nowInfo = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 16, 0), Children = { _nowTitle, _nowSource } };
        _muteButton.Click += (_, _) => MuteRequested?.Invoke();
        _volume.ValueChanged += (_, e) =>
        {
            if (!_syncingVolume) VolumeRequested?.Invoke((int)e.NewValue);
        };
        var fsButton = new Button
        {
            Background = new SolidColorBrush(Color.Parse("#9914141A")),
            BorderThickness = new Thickness(0), Padding = new Thickness(8),
            Content = XtIcons.New(XtIcons.Fullscreen, XtTheme.AccentBrush, 20, false)
        };
        ToolTip.SetTip(fsButton, "Pantalla completa (Ctrl+F)");
        fsButton.Click += (_, _) => FullscreenRequested?.Invoke();
        var closeButton = new Button
        {
            Background = new SolidColorBrush(Color.Parse("#9914141A")),
            BorderThickness = new Thickness(0), Padding = new Thickness(10, 8),
            Content = new TextBlock { Text = "✕", FontSize = 14,
                Foreground = XtTheme.TextBrush }
        };
        ToolTip.SetTip(closeButton, "Dejar de ver");
        closeButton.Click += (_, _) => CloseRequested?.Invoke();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { _muteButton, _volume, fsButton, closeButton } };
        var panelContent = new DockPanel { Margin = new Thickness(20, 0, 436, 20),
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { actions, nowInfo } };
        DockPanel.SetDock(actions, Dock.Right);

        // A clear surface over the video area so a double-tap always goes fullscreen
        // (the video view itself can swallow raw double taps if VLC grabs the surface).
        var doubleTap = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            Margin = new Thickness(0, 0, 436, 0)
        };
        doubleTap.DoubleTapped += (_, _) => FullscreenRequested?.Invoke();
        _watching = new Panel
        {
            Margin = new Thickness(20),
            Children = { doubleTap, panelContent, _agendaFloat }
        };

        SetMuted(false);
        ShowAgenda();

        // Countdowns / "EN VIVO" tick by themselves while the tab is on screen.
        _clock.Tick += (_, _) => Render();
        AttachedToVisualTree += (_, _) =>
        {
            _clock.Start();
            if (DateTimeOffset.UtcNow - _loadedAt > TimeSpan.FromMinutes(5))
                _ = RefreshAsync();
        };
        DetachedFromVisualTree += (_, _) => _clock.Stop();
    }

    /// <summary>Switch to watching mode for this match's source: the player fills the
    /// page and the day's agenda floats on the right edge.</summary>
    public void SetNowPlaying(MatchEvent match, MatchChannel canal)
    {
        _nowChannel = canal;
        _expanded = match.Title;
        _nowTitle.Text = match.Title;
        var who = canal.Name.Length > 0 ? canal.Name : canal.StreamId;
        _nowSource.Text = $"{FutbolAgenda.LocalTime(match)} · {who}" +
                          (canal.Quality.Trim().Length > 0 ? $" · {canal.Quality.Trim()}" : "");
        ShowWatching();
        Render();
    }

    /// <summary>Player stopped — back to the plain agenda page.</summary>
    public void ClearNowPlaying()
    {
        if (_nowChannel == null) return;
        _nowChannel = null;
        ShowAgenda();
        Render();
    }

    /// <summary>Reflect the player's mute state in the pinned panel's audio button.</summary>
    public void SetMuted(bool muted)
    {
        _muteButton.Content = XtIcons.New(
            muted ? XtIcons.Mute : XtIcons.Volume,
            XtTheme.TextSecondaryBrush, 20, false);
    }

    /// <summary>Set the slider without echoing the change back as a volume request.</summary>
    public void SetVolume(int volume)
    {
        _syncingVolume = true;
        _volume.Value = volume;
        _syncingVolume = false;
    }

    void ShowAgenda()
    {
        _agendaFloat.Child = null;
        Content = new Border
        {
            Background = XtTheme.SurfaceBrush,
            Margin = new Thickness(20),
            Child = _agenda
        };
        Background = XtTheme.BackgroundBrush;
    }

    readonly Panel _watching;

    void ShowWatching()
    {
        if (Content is Border b && b.Child == _agenda) b.Child = null;
        _agendaFloat.Child = _agenda;
        Content = _watching;
        Background = null;
    }

    async Task RefreshAsync()
    {
        if (_loading) return;
        _loading = true;
        ShowStatus("Cargando la agenda del día…", spinner: true);
        IReadOnlyList<MatchEvent>? matches = null;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            matches = await _source.LoadAllMatchesAsync(cts.Token);
        }
        catch (Exception) { matches = null; }
        _loading = false;

        if (matches == null)
        {
            _matches = [];
            ShowStatus("No se pudo cargar la agenda. Comprueba tu conexión.", retry: true);
            return;
        }
        // Empty = a quiet day, not an error.
        if (matches.Count == 0)
        {
            _matches = [];
            ShowStatus("No hay partidos programados para hoy.", retry: true);
            return;
        }
        // Finished matches last, then by date and time.
        _matches = matches
            .OrderBy(m => FutbolAgenda.StatusOf(m) == FutbolAgenda.Status.Finished)
            .ThenBy(m => m.Date, StringComparer.Ordinal)
            .ThenBy(m => m.TimeRaw, StringComparer.Ordinal)
            .ToList();
        _loadedAt = DateTimeOffset.UtcNow;
        Render();
    }

    void ShowStatus(string text, bool spinner = false, bool retry = false)
    {
        _count.Text = "";
        var panel = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24)
        };
        if (spinner) panel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 140 });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 16,
            Foreground = XtTheme.TextSecondaryBrush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        if (retry)
        {
            var b = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(22),
                Background = XtTheme.AccentBrush,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(22, 11),
                Content = new TextBlock { Text = "Reintentar", FontWeight = FontWeight.SemiBold,
                    Foreground = XtTheme.SurfaceBrush }
            };
            b.Click += (_, _) => { _loadedAt = DateTimeOffset.MinValue; _ = RefreshAsync(); };
            panel.Children.Add(b);
        }
        _body.Content = panel;
    }

    void Render()
    {
        if (_matches.Count == 0) return; // status screens own the body until we have data
        _count.Text = $"{_matches.Count} partidos";

        // Keep the scroll position across re-renders (clock ticks every minute).
        double offset = _body.Content is ScrollViewer sv ? sv.Offset.Y : 0;

        var list = new StackPanel { Spacing = 8, Margin = new Thickness(14, 0, 14, 14) };
        foreach (var m in _matches) list.Children.Add(MatchCard(m));

        var scroll = new ScrollViewer { Content = list };
        _body.Content = scroll;
        Dispatcher.UIThread.Post(() =>
            scroll.Offset = new Vector(0, offset), DispatcherPriority.Background);
    }

    Control MatchCard(MatchEvent m)
    {
        var open = _expanded == m.Title;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("78,Auto,*,Auto"),
            Margin = new Thickness(16, 14),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Children =
            {
                // A guide is scanned for WHEN something starts, so the time leads
                // as the big figure.
                new TextBlock { Text = FutbolAgenda.LocalTime(m),
                    FontSize = 24, FontWeight = FontWeight.Bold, Foreground = XtTheme.AccentBrush,
                    VerticalAlignment = VerticalAlignment.Center }
            }
        };
        var badge = LeagueBadge(m);
        badge.Margin = new Thickness(10, 0, 14, 0);
        Grid.SetColumn(badge, 1);
        row.Children.Add(badge);

        var title = new DockPanel();
        if (FutbolAgenda.IsLive(m))
        {
            var dot = new Ellipse { Width = 10, Height = 10, Fill = Green,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            title.Children.Add(dot);
        }
        title.Children.Add(new TextBlock { Text = m.Title, FontSize = 16,
            FontWeight = FontWeight.Medium, Foreground = XtTheme.TextBrush,
            TextTrimming = TextTrimming.CharacterEllipsis });

        // Status reads as a small coloured PILL, not a free-floating grey word.
        var status = FutbolAgenda.StatusOf(m);
        var (pillText, pillBrush) = status switch
        {
            FutbolAgenda.Status.Live => ("EN VIVO", Green),
            FutbolAgenda.Status.Finished => ("FINALIZADO", XtTheme.TextSecondaryBrush),
            _ => ("PRÓXIMO", XtTheme.AccentBrush),
        };
        var srcText = m.Channels.Count == 1 ? "1 canal" : $"{m.Channels.Count} canales";
        var source = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            new Border {
                CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = pillBrush, BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = pillText, FontSize = 10, FontWeight = FontWeight.Bold,
                    Foreground = pillBrush }
            },
            new TextBlock { Text = srcText, FontSize = 14,
                Foreground = XtTheme.TextSecondaryBrush,
                VerticalAlignment = VerticalAlignment.Center }
        } };

        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(title);
        info.Children.Add(source);
        if (status == FutbolAgenda.Status.Finished) row.Opacity = 0.55;
        Grid.SetColumn(info, 2);
        row.Children.Add(info);

        var chevron = new Path
        {
            Data = open ? ChevronUp : ChevronDown,
            Fill = XtTheme.TextSecondaryBrush,
            Width = 24, Height = 24, Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        ToolTip.SetTip(chevron, open ? "Ocultar canales" : "Ver canales");
        Grid.SetColumn(chevron, 3);
        row.Children.Add(chevron);

        row.PointerPressed += (_, _) =>
        {
            _expanded = open ? null : m.Title;
            Render();
        };

        var stack = new StackPanel();
        stack.Children.Add(row);
        if (open)
        {
            // Each source is its own play button.
            var list = new StackPanel { Margin = new Thickness(10, 6) };
            foreach (var canal in m.Channels)
                list.Children.Add(ChannelRow(m, canal));
            stack.Children.Add(list);
        }

        return new Border { CornerRadius = new CornerRadius(12), Background = XtTheme.Surface2Brush, Child = stack };
    }

    /// <summary>
    /// One source row, shown only while its match is expanded. Tapping it hands the
    /// match and source to the host to play in the player above.
    /// </summary>
    Control ChannelRow(MatchEvent m, MatchChannel canal)
    {
        // The source that is actually playing right now gets the accent treatment —
        // so after ESC out of fullscreen you can still see the channel you're watching.
        bool playing = _nowChannel?.StreamId == canal.StreamId;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(14, 12),
            Children =
            {
                new Path { Data = PlayIcon, Fill = XtTheme.AccentBrush, Width = 18, Height = 18,
                    Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center },
            }
        };
        var name = new TextBlock
        {
            Text = canal.Name.Length > 0 ? canal.Name : canal.StreamId,
            FontSize = 16, Foreground = XtTheme.TextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        if (canal.Quality.Trim().Length > 0)
        {
            var q = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3),
                Background = new SolidColorBrush(Color.FromArgb(46, 255, 91, 46)),
                Child = new TextBlock { Text = canal.Quality, Foreground = XtTheme.AccentBrush }
            };
            Grid.SetColumn(q, 2);
            row.Children.Add(q);
        }

        IBrush rest = playing
            ? new SolidColorBrush(Color.FromArgb(46, 255, 91, 46))
            : Brushes.Transparent;
        var item = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = rest,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = row
        };
        if (playing) name.Foreground = XtTheme.AccentBrush;
        item.PointerEntered += (_, _) => item.Background = new SolidColorBrush(Color.Parse("#14FFFFFF"));
        item.PointerExited += (_, _) => item.Background = rest;
        item.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            PlayRequested?.Invoke(m, canal);
        };
        return item;
    }

    /// <summary>
    /// The match's identity at the left of its card: the league mark when one is known,
    /// else a flag, else a sport emoji, else the feed's own image, else a text pill.
    /// </summary>
    static Control LeagueBadge(MatchEvent m)
    {
        if (FutbolAgenda.LeagueLogo(m) is { } league)
        {
            // El Bitmap lee la imagen entera al crearse: el stream del recurso se cierra después.
            using var logo = Avalonia.Platform.AssetLoader.Open(new Uri($"avares://LorvoLin/Assets/Leagues/league_{league}.png"));
            return new Border
            {
                Width = 52, Height = 36,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 4),
                Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Image
                {
                    Stretch = Stretch.Uniform,
                    Source = new Avalonia.Media.Imaging.Bitmap(logo)
                }
            };
        }
        if (FutbolAgenda.FlagIso(m) is { } iso)
        {
            var img = new Image { Width = 40, Height = 30, Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center };
            _ = LoadFlagAsync(img, iso);
            return img;
        }
        if (FutbolAgenda.SportEmoji(m) is { } sport)
        {
            return new TextBlock { Text = sport, FontSize = 30,
                VerticalAlignment = VerticalAlignment.Center };
        }
        // The feed's own competition image.
        if (m.ImageUrl.Length > 0)
        {
            var img = new Image { Width = 40, Height = 30, Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center };
            _ = LoadUrlAsync(img, m.ImageUrl);
            return img;
        }
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(46, 255, 91, 46)),
            Child = new TextBlock { Text = FutbolAgenda.BadgeOf(m),
                Foreground = XtTheme.AccentBrush, FontSize = 12, FontWeight = FontWeight.SemiBold }
        };
    }

    static Task LoadFlagAsync(Image target, string iso) =>
        LoadUrlAsync(target, $"https://flagcdn.com/w80/{iso.ToLowerInvariant()}.png");

    static async Task LoadUrlAsync(Image target, string url)
    {
        if (await ImageLoader.LoadAsync(url, 80) is { } bmp)
            Dispatcher.UIThread.Post(() => target.Source = bmp);
    }
}
