/*
 * Shows one section's channels as collapsible groups, or as a flat sorted list of search results,
 * together with the player controls around them: the now-playing text, favorite, mute, volume,
 * fullscreen and an EPG schedule card. ReloadGroups runs the pluggable group builder to create
 * per-group row view models. RebuildRows and OnGroupToggled then reuse those same row objects
 * whenever they refill the observable _rows collection bound to ChannelList. User actions are
 * raised as events such as PlayRequested. The host reports back through SetCurrent, SetVolume,
 * SetMuted and SetQualityText. Guide data from the shared EPG repository drives the "Ahora:"
 * subtitle and the per-row guide badges, refreshed on repository changes and once a minute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Threading;
using LorvoLin.App.Controls;
using LorvoLin.App.Theme;
using LorvoLin.App.Services;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Epg;

namespace LorvoLin.App.Views;

public sealed partial class LiveView : UserControl
{
    private readonly AppConfig _config;
    /// <summary>
    /// Channel last reported through SetCurrent, or through a user selection via MarkCurrent's
    /// caller; null until then. It drives the favorite button, the EPG button and which group is
    /// reopened after a search.
    /// </summary>
    private Channel? _current;

    /// <summary>
    /// The same ChannelRowVm instances are reused by every row rebuild, so per-row state such as
    /// Selected, HasEpg and Logo survives until ReloadGroups replaces them.
    /// </summary>
    private sealed class ChannelGroupVm
    {
        public ChannelGroupVm(string name, List<ChannelRowVm> items)
        {
            Name = name;
            Items = items;
        }

        public string Name { get; }
        public List<ChannelRowVm> Items { get; }
    }

    /// <summary>
    /// Group names act as keys when OnGroupToggled looks up a header's items.
    /// </summary>
    private readonly List<ChannelGroupVm> _groups = new();
    /// <summary>
    /// Kept separately so SetDynamicChannels can append the current dynamic channels to the fixed
    /// set without piling up earlier ones.
    /// </summary>
    private readonly IReadOnlyList<Channel> _seedChannels;
    private IReadOnlyList<Channel> _allChannels;
    /// <summary>All displayed channels, in list order (for zap).</summary>
    public IReadOnlyList<Channel> VisibleChannels { get; private set; } = Array.Empty<Channel>();

    private static readonly System.Net.Http.HttpClient LogoHttp =
        new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Mixes GroupHeaderVm and ChannelRowVm entries; an expanded header is immediately followed by
    /// its channel rows.
    /// </summary>
    private readonly ObservableCollection<RowVm> _rows = new();
    private readonly EpgRepository _epg;

    /// <summary>
    /// Prefixes favorite ids and chooses which last-played code is read.
    /// </summary>
    private readonly string _sectionId;
    private readonly string _qualityLabel;
    /// <summary>
    /// Takes the channel list and the adult flag; defaults to ChannelGroups.Build.
    /// </summary>
    private readonly Func<IReadOnlyList<Channel>, bool, IReadOnlyList<ChannelGroup>> _groupBuilder;
    /// <summary>
    /// Status text shown under the channel name unless the guide has a current title; starts as the
    /// label plus " · 1080p", e.g. "En vivo · 1080p".
    /// </summary>
    private string _baseQuality;
    /// <summary>
    /// Once a minute re-reads the current programme so the "Ahora:" title follows schedule changes.
    /// </summary>
    private readonly DispatcherTimer _nowTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    public string QualityLabel => _qualityLabel;

    public event Action<Channel>? PlayRequested;
    public event Action? MuteRequested;
    public event Action<int>? VolumeRequested;
    public event Action? FullscreenRequested;

    public event Action? FavoritesChanged;

    public LiveView(AppConfig config, IReadOnlyList<Channel> channels,
        LorvoLin.Core.Epg.EpgRepository epg, string sectionId = "live", string qualityLabel = "En vivo",
        Func<IReadOnlyList<Channel>, bool, IReadOnlyList<ChannelGroup>>? groupBuilder = null)
    {
        _config = config;
        _epg = epg;
        _sectionId = sectionId;
        _qualityLabel = qualityLabel;
        _groupBuilder = groupBuilder ?? ((chs, includeAdult) => ChannelGroups.Build(chs, includeAdult));
        _baseQuality = _qualityLabel + " · 1080p";
        // Repository notifications may arrive off the UI thread, so the refresh is posted to the
        // dispatcher.
        _epg.Changed += () => Dispatcher.UIThread.Post(RefreshEpg);
        _nowTimer.Tick += (_, _) => UpdateQualityText();
        _nowTimer.Start();
        _seedChannels = channels;
        _allChannels = channels;
        // Must run before the named controls are touched below.
        InitializeComponent();
        MuteButton.Content = XtIcons.New(XtIcons.Volume, XtTheme.TextSecondaryBrush);
        FullscreenButton.Content = XtIcons.New(XtIcons.Fullscreen, XtTheme.AccentBrush);
        UpdateFavoriteButton();
        ChannelList.ItemsSource = _rows;

        // Runs last because it reads SearchBox and fills ChannelList.
        ReloadGroups();
    }

    /// <summary>
    /// Recreates groups and rows from _allChannels with the current adult setting and favorites,
    /// then rebuilds the list with the group of the current or last played channel expanded.
    /// </summary>
    public void ReloadGroups()
    {
        _groups.Clear();
        foreach (var g in _groupBuilder(_allChannels, _config.AdultEnabled))
        {
            var rows = g.Channels
                .Select(c => new ChannelRowVm(c, _config.IsFavorite(FavId(c)))).ToList();
            _groups.Add(new ChannelGroupVm(g.Name, rows));
        }

        // Group order then item order; this is the order used for zapping.
        VisibleChannels = _groups.SelectMany(g => g.Items).Select(r => r.Channel).ToList();
        foreach (var row in _groups.SelectMany(g => g.Items))
            row.HasEpg = _epg.HasGuide(row.Channel.Name);
        CountText.Text = VisibleChannels.Count.ToString();

        // Reopen the group of the last watched channel.
        var code = _current?.PlayCode ?? LastCode;
        var selected = VisibleChannels.FirstOrDefault(c => c.PlayCode == code);
        // Falls back to the first group when no channel matches the code, and to an empty name,
        // which expands nothing, when there are no groups.
        var openGroup = selected?.Group ?? _groups.FirstOrDefault()?.Name ?? string.Empty;
        RebuildRows(openGroup, selected);
    }


    /// <summary>Replaces the dynamic (TDT / favorites) channels shown by this view.</summary>
    public void SetDynamicChannels(IReadOnlyList<Channel> channels)
    {
        // Example: 10 seed channels plus 3 dynamic ones gives 13; a later call with 2 gives 12,
        // because the earlier dynamic channels are dropped.
        _allChannels = _seedChannels.Concat(channels).ToList();
        ReloadGroups();
    }

    /// <summary>
    /// Example: section "live" and play code "123" give "live:123", so the same code in two
    /// sections has separate favorite states.
    /// </summary>
    private string FavId(Channel c) => $"{_sectionId}:{c.PlayCode}";

    /// <summary>
    /// Any other section id, including the default "live", uses LastPlayCode.
    /// </summary>
    private string? LastCode => _sectionId switch
    {
        "mundo" => _config.LastMundoPlayCode,
        "pluto" => _config.LastPlutoPlayCode,
        "ultra" => _config.LastUltraPlayCode,
        "adultos" => _config.LastAdultPlayCode,
        _ => _config.LastPlayCode,
    };

    /// <summary>Returns the displayed channel for a playCode (so EPG rows can play).</summary>
    public Channel? Resolve(string? playCode) =>
        playCode == null ? null : VisibleChannels.FirstOrDefault(c => c.PlayCode == playCode);


    // ── grouping & search ────────────────────────────────────────────────────

    private void RebuildRows(string? openGroup, Channel? select)
    {
        // A non-empty query shows matching rows from all groups without headers; otherwise every
        // group gets a header, with only openGroup expanded.
        var query = SearchBox.Text?.Trim() ?? "";
        _rows.Clear();

        if (query.Length > 0)
        {
            ResultsCountText.IsVisible = true;
            // Case-insensitive substring match on the row name, so "news" matches "World News 24".
            var matches = _groups.SelectMany(g => g.Items)
                .Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();

            ResultsCountText.Text = $"{matches.Count} resultados";
            foreach (var m in matches) _rows.Add(m);
        }
        else
        {
            ResultsCountText.IsVisible = false;
            foreach (var g in _groups)
            {
                var expanded = g.Name == openGroup;
                _rows.Add(new GroupHeaderVm(g.Name, g.Items.Count, expanded, OnGroupToggled));
                if (!expanded) continue;
                foreach (var row in g.Items) _rows.Add(row);
            }
        }

        // Only rows now in the list request logos; rows in collapsed groups load when expanded.
        LoadLogos(_rows.OfType<ChannelRowVm>());

        if (select != null)
        {
            var row = _rows.OfType<ChannelRowVm>()
                .FirstOrDefault(r => r.Channel.PlayCode == select.PlayCode);
            // Highlights the channel even when its row is hidden, so the highlight is already
            // correct when its group is expanded later.
            MarkCurrent(select);
            if (row != null)
            {
                // Suppresses OnChannelSelected so that restoring the selection does not raise
                // PlayRequested again.
                _selectingProgrammatically = true;
                ChannelList.SelectedItem = row;
                _selectingProgrammatically = false;
                ChannelList.ScrollIntoView(row);
            }
        }
    }

    /// <summary>
    /// Called by a header after its Expanded flag has flipped; edits _rows in place rather than
    /// rebuilding, so other groups are left as they are.
    /// </summary>
    private void OnGroupToggled(GroupHeaderVm header)
    {
        var index = _rows.IndexOf(header);
        // A header that is no longer in the list, e.g. one left over from an earlier rebuild, is
        // ignored.
        if (index < 0) return;

        if (header.Expanded)
        {
            var group = _groups.First(g => g.Name == header.Name);
            for (var i = 0; i < group.Items.Count; i++)
                _rows.Insert(index + 1 + i, group.Items[i]);
            LoadLogos(group.Items);
        }
        else
        {
            // Removes the following channel rows until the next header or the end of the list.
            while (index + 1 < _rows.Count && _rows[index + 1] is ChannelRowVm)
                _rows.RemoveAt(index + 1);
        }
    }

    private void OnHeaderTapped(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: GroupHeaderVm header })
        {
            header.Toggle();
            // Marks the tap handled so the list does not also process it.
            e.Handled = true;
        }
    }

    private void OnSearch(object? sender, TextChangedEventArgs e)
    {
        ClearSearchButton.IsVisible = !string.IsNullOrWhiteSpace(SearchBox.Text);
        // Rebuilds on every text change; when the query becomes empty, the current channel's group
        // is reopened.
        RebuildRows(_current is null ? null : GroupOf(_current), _current);
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        RebuildRows(_current is null ? null : GroupOf(_current), _current);
    }

    private void OnSeeAll(object? sender, RoutedEventArgs e)
    {
        // Unlike OnClearSearch, the posted rebuild passes no open group, so all groups appear
        // collapsed while the current channel stays marked.
        SearchBox.Text = "";
        // TextChanged llega después (Avalonia 11 lo encola) y OnSearch reabriría el grupo del canal actual.
        Dispatcher.UIThread.Post(() => RebuildRows(null, _current));
    }

    /// <summary>
    /// Prefers the group of the visible channel with the same play code, falling back to the
    /// channel's own group.
    /// </summary>
    private string GroupOf(Channel c) => Resolve(c.PlayCode)?.Group ?? c.Group;

    // ── selection / lifecycle ────────────────────────────────────────────────

    private void OnChannelSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_selectingProgrammatically) return;

        // A header chosen through the list is toggled and deselected, so a header never remains
        // the selected item.
        if (ChannelList.SelectedItem is GroupHeaderVm header)
        {
            ChannelList.SelectedItem = null;
            header.Toggle();
            return;
        }

        if (ChannelList.SelectedItem is not ChannelRowVm row) return;

        // Highlights immediately; the host's later SetCurrent call marks the channel again.
        MarkCurrent(row.Channel);
        PlayRequested?.Invoke(row.Channel);
    }

    private bool _selectingProgrammatically;

    public void SetCurrent(Channel channel)
    {
        _current = channel;
        ChannelNameText.Text = channel.Name;
        // Hides any open schedule card, since it belongs to the previous channel.
        EpgOverlay.IsVisible = false;
        UpdateFavoriteButton();
        MarkCurrent(channel);
        UpdateQualityText();
    }

    /// <summary>
    /// Compares both play code and name across all groups, not only the visible rows, so rows
    /// sharing a code but differing in name are not highlighted together.
    /// </summary>
    private void MarkCurrent(Channel channel)
    {
        foreach (var g in _groups)
            foreach (var row in g.Items)
                row.Selected = row.Channel.PlayCode == channel.PlayCode
                               && row.Channel.Name == channel.Name;
    }

    public void SetQualityText(string text)
    {
        _baseQuality = text;
        UpdateQualityText();
    }

    private void UpdateQualityText()
    {
        // Mientras no haya señal se mantiene el texto base (p. ej. "Buscando señal…").
        var now = _current == null ? null : _epg.NowTitle(_current.Name);
        // Example: label "En vivo", base text "En vivo · 720p" and a guide title "Noticias" show
        // "Ahora: Noticias"; base text without that prefix is shown unchanged.
        QualityText.Text = now != null && _baseQuality.StartsWith(_qualityLabel + " · ", StringComparison.Ordinal)
            ? "Ahora: " + now
            : _baseQuality;
        EpgButton.IsVisible = _current != null && _epg.HasGuide(_current.Name);
    }

    private void RefreshEpg()
    {
        foreach (var g in _groups)
            foreach (var row in g.Items)
                row.HasEpg = _epg.HasGuide(row.Channel.Name);
        UpdateQualityText();
    }

    private static void LoadLogos(IEnumerable<ChannelRowVm> rows)
    {
        foreach (var row in rows)
        {
            // Each row is requested at most once, even if the download yields null; rows without a
            // URL are skipped.
            if (row.LogoRequested || string.IsNullOrEmpty(row.Channel.LogoUrl)) continue;
            row.LogoRequested = true;
            // The download runs on the thread pool; only the bitmap assignment is posted to the UI
            // thread.
            _ = Task.Run(async () =>
            {
                var bmp = await ImageLoader.LoadAsync(row.Channel.LogoUrl, 120);
                if (bmp != null) Dispatcher.UIThread.Post(() => row.Logo = bmp);
            });
        }
    }

    // ── EPG ─────────────────────────────────────────────────────────────────

    private void OnEpg(object? sender, RoutedEventArgs e)
    {
        if (_current != null) ShowEpg(_current);
    }

    private void OnEpgBackdrop(object? sender, PointerPressedEventArgs e)
    {
        // Tapping the dimmed backdrop (not the card) dismisses the overlay.
        if (ReferenceEquals(e.Source, EpgOverlay)) EpgOverlay.IsVisible = false;
    }

    private void ShowEpg(Channel channel)
    {
        // Replaces any previous card so only one is shown.
        EpgOverlay.Children.Clear();
        EpgOverlay.Children.Add(BuildEpgCard(channel, () => EpgOverlay.IsVisible = false));
        EpgOverlay.IsVisible = true;
    }

    /// <summary>
    /// Builds the "Programación" card (header with name + close, scrollable schedule).
    /// </summary>
    public Control BuildEpgCard(Channel channel, Action onClose)
    {
        // Unix milliseconds in UTC, the unit used for program start times and IsOnAir.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var programs = _epg.ProgramsFor(channel.Name, now);
        var list = new StackPanel { Spacing = 4 };
        // If more than one program reports on-air, the last one is kept.
        Control? onAirRow = null;
        foreach (var p in programs)
        {
            var isNow = p.IsOnAir(now);
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8),
                Background = isNow
                    ? new SolidColorBrush(Color.FromArgb(46, 255, 91, 46)) // accent @ 18%
                    : Brushes.Transparent,
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            grid.Children.Add(new TextBlock
            {
                Text = DateTimeOffset.FromUnixTimeMilliseconds(p.StartMs).ToLocalTime().ToString("HH:mm"),
                MinWidth = 56,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = isNow ? XtTheme.AccentBrush : new SolidColorBrush(Color.Parse("#B0B0B8")),
            });
            grid.Children.Add(Col(new TextBlock
            {
                Text = p.Title,
                FontSize = 14,
                Foreground = Brushes.White,
                FontWeight = isNow ? FontWeight.Bold : FontWeight.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, 1));
            // The third column is always added, with empty text when the program is not on air.
            grid.Children.Add(Col(new TextBlock
            {
                Text = isNow ? "AHORA" : "",
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = XtTheme.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
            }, 2));
            row.Child = grid;
            if (isNow) onAirRow = row;
            list.Children.Add(row);
        }

        var closeBtn = new Button
        {
            Content = XtIcons.New(XtIcons.Close, Brushes.White),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(closeBtn, "Cerrar programación");
        closeBtn.Click += (_, _) => onClose();

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "Programación", FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = XtTheme.AccentBrush },
                new TextBlock { Text = channel.Name, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis },
            }
        });
        header.Children.Add(Col(closeBtn, 1));

        // An empty schedule shows a message instead of an empty scroll viewer.
        var content = list.Children.Count > 0
            ? (Control)new ScrollViewer { Content = list, MaxHeight = 380 }
            : new TextBlock
            {
                Text = "Este canal no tiene programación disponible.",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.Parse("#B0B0B8")),
                Margin = new Thickness(0, 12),
            };

        var card = new Border
        {
            MaxWidth = 560,
            MaxHeight = 460,
            Margin = new Thickness(16),
            CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.Parse("#F2141418")),
            Padding = new Thickness(16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { header, content },
            },
        };
        if (onAirRow != null)
            // Post-layout so the scroll viewport knows its height and centers correctly.
            Dispatcher.UIThread.Post(() => onAirRow.BringIntoView(), DispatcherPriority.Background);
        return card;
    }

    /// <summary>
    /// Sets the grid column and returns the same control so it can be added inline.
    /// </summary>
    private static Control Col(Control c, int column)
    {
        Grid.SetColumn(c, column);
        return c;
    }

    // ── external sync (keyboard, auto-hide, resume) ──────────────────────────

    public void SetVolume(int volume) => VolumeSlider.Value = volume;

    /// <summary>
    /// Only swaps the icon; the host performs the actual muting.
    /// </summary>
    public void SetMuted(bool muted) =>
        MuteButton.Content = XtIcons.New(muted ? XtIcons.Mute : XtIcons.Volume, XtTheme.TextSecondaryBrush);

    /// <summary>Selects the channel up/down (+1/-1) in the current group list.</summary>
    public void StepChannel(int delta)
    {
        // Only considers channel rows currently in the list, i.e. the expanded groups or the
        // search results.
        var rows = _rows.OfType<ChannelRowVm>().ToList();
        if (rows.Count == 0) return;
        var current = rows.FindIndex(r => r.Selected);
        // Example: 5 rows with index 4 selected and delta +1 stays at 4; with nothing selected,
        // delta -1 gives 0.
        var next = Math.Clamp((current < 0 ? 0 : current) + delta, 0, rows.Count - 1);
        // The selection flag is not set here, so OnChannelSelected runs and raises PlayRequested.
        ChannelList.SelectedItem = rows[next];
        ChannelList.ScrollIntoView(rows[next]);
    }

    // ── buttons ──────────────────────────────────────────────────────────────

    private void OnFavorite(object? sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        _config.ToggleFavorite(FavId(_current));
        UpdateFavoriteButton();
        // Refreshes the flag only on rows currently in the list; rows of collapsed groups get
        // theirs when ReloadGroups recreates them.
        foreach (var row in _rows.OfType<ChannelRowVm>())
            row.IsFavorite = _config.IsFavorite(FavId(row.Channel));
        FavoritesChanged?.Invoke();
    }

    private void UpdateFavoriteButton()
    {
        var fav = _current != null && _config.IsFavorite(FavId(_current));
        // Uses the accent brush when the channel is a favorite and white otherwise.
        FavButton.Content = XtIcons.New(XtIcons.Heart, fav ? XtTheme.AccentBrush : Brushes.White, 22, !fav);
        ToolTip.SetTip(FavButton, fav ? "Quitar de favoritos" : "Marcar favorito");
    }

    private void OnMute(object? sender, RoutedEventArgs e) => MuteRequested?.Invoke();

    private void OnVolume(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        => VolumeRequested?.Invoke((int)e.NewValue);

    private void OnFullscreen(object? sender, RoutedEventArgs e) => FullscreenRequested?.Invoke();

    private void OnVideoDoubleTapped(object? sender, TappedEventArgs e) => FullscreenRequested?.Invoke();
}
