/*
 * Builds a 480-wide episode side panel inside FsEpisodesHost, fills it with season chips and
 * episode rows, and runs the next-episode flow near the end of a VOD. EnsureEpisodesPanel creates
 * the controls once and keeps the chip bar and list in fields. RenderPanel rebuilds both from
 * _panelSeasons and the given episodes, using EpisodeRow for each row. EpisodeRow reads watched
 * progress from the local config, except for the row whose ContentId matches _vodEpisodeId, which
 * uses the live player; that row's bar is kept in _panelLiveBar so UpdateLiveEpisodeProgress can
 * widen it during playback. CheckNextEpisode and OnVodEnded compare VodLength with the player time
 * and use _nextEpisode and _nextCancelled to show the next-episode card or start the next episode.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LorvoLin.Core.Vod;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LorvoLin.App.Views;

public partial class HomeView
{
    private void EnsureEpisodesPanel()
    {
        // _panelList also serves as the "already built" flag, so later calls return without adding
        // a second panel to the host.
        if (_panelList != null) return;

        var close = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(8), VerticalAlignment = VerticalAlignment.Center,
            Content = new Path
            {
                Data = Geometry.Parse(
                    "M19,6.41 L17.59,5 L12,10.59 L6.41,5 L5,6.41 L10.59,12 L5,17.59 L6.41,19 L12,13.41 L17.59,19 L19,17.59 L13.41,12 Z"),
                Fill = Brushes.White, Width = 20, Height = 20, Stretch = Stretch.Uniform,
            },
        };
        ToolTip.SetTip(close, "Cerrar");
        // The header close button passes true, as does clicking the row that is already playing;
        // switching to another episode passes false instead.
        close.Click += (_, _) => CloseEpisodesPanel(true);
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(24, 0, 12, 0) };
        head.Children.Add(new TextBlock
        {
            Text = "Episodios", FontSize = 24, FontWeight = FontWeight.Bold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        DockPanel.SetDock(head, Dock.Top);

        // Kept in a field so RenderPanel can replace the chips on every render without rebuilding
        // the panel.
        _panelChips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Avalonia.Thickness(24, 0) };
        var chips = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Avalonia.Thickness(0, 12, 0, 0), Content = _panelChips };
        DockPanel.SetDock(chips, Dock.Top);

        _panelList = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(12, 12, 12, 24) };
        // This viewer gets no Dock value, so as the last DockPanel child it fills the height left
        // below the header and chips.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _panelList,
        };

        var panel = new Border
        {
            Width = 480, HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Avalonia.Thickness(0, 28, 0, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                EndPoint = new Avalonia.RelativePoint(1, 0, Avalonia.RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#E6101014"), 0),
                    new GradientStop(Color.Parse("#FA141418"), 1),
                },
            },
            Child = new DockPanel { Children = { head, chips, scroll } },
        };

        // The panel is added once here; after that, only the contents of _panelChips and
        // _panelList change.
        FsEpisodesHost.Children.Add(panel);
    }

    // Pinta temporadas + lista para un `panel`, sin tocar la reproducción.
    // null ⇒ "Cargando…" (petición en vuelo).
    private void RenderPanel(List<EpisodeItem> episodes)
    {
        // If the panel has not been built yet, nothing is drawn.
        if (_panelChips == null || _panelList == null) return;

        _panelChips.Children.Clear();
        Button activeChip = null;
        if (_panelSeasons.Count > 1)
        {
            foreach (var s in _panelSeasons)
            {
                bool active = s.Number == _panelSeason;
                var chip = new Button
                {
                    Content = $"Temporada {s.Number}", FontSize = 14, FontWeight = FontWeight.SemiBold,
                    Background = active ? Brushes.White : new SolidColorBrush(Color.Parse("#24FFFFFF")),
                    Foreground = active ? new SolidColorBrush(Color.Parse("#0A0A0D")) : Brushes.White,
                    CornerRadius = XtTheme.RadiusPill,
                    Padding = new Avalonia.Thickness(16, 8), BorderThickness = new Avalonia.Thickness(0),
                };
                int number = s.Number;
                // Clicking the season that is already selected does nothing, so it does not
                // trigger a reload.
                chip.Click += (_, _) => { if (number != _panelSeason) SelectPanelSeason(number); };
                _panelChips.Children.Add(chip);
                if (active) activeChip = chip;
            }
        }
        _panelChips.IsVisible = _panelChips.Children.Count > 0;
        if (activeChip != null)
            Dispatcher.UIThread.Post(() => activeChip.BringIntoView(), DispatcherPriority.Background);

        _panelList.Children.Clear();
        // Cleared so a bar from the previous render is never updated; EpisodeRow sets it again
        // only if the playing episode is in the new list.
        _panelLiveBar = null;

        // A null list means the request is still running, while an empty list (next check) is
        // treated as a load failure.
        if (episodes == null)
        {
            _panelList.Children.Add(new TextBlock
            {
                Text = "Cargando…", FontSize = 15, Foreground = XtTheme.TextSecondaryBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 40),
            });
            return;
        }
        if (episodes.Count == 0)
        {
            _panelList.Children.Add(new TextBlock
            {
                Text = "No se pudieron cargar los episodios.", FontSize = 15,
                Foreground = XtTheme.TextSecondaryBrush, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 40),
            });
            return;
        }

        Control current = null;
        foreach (var ep in episodes)
        {
            // If no episode matches _vodEpisodeId, no row is highlighted, no scroll happens and
            // _panelLiveBar stays null.
            bool isCurrent = ep.ContentId == _vodEpisodeId;
            var row = EpisodeRow(ep, isCurrent);
            _panelList.Children.Add(row);
            if (isCurrent) current = row;
        }
        if (current != null)
            Dispatcher.UIThread.Post(() => current.BringIntoView(), DispatcherPriority.Background);
    }

    // Fracción vista del episodio en la base local (0..1).
    private double WatchedFraction(EpisodeItem ep)
    {
        // A stored fraction takes priority; otherwise the fraction is position divided by
        // duration. For example, 600,000 ms of a 2,400,000 ms episode gives 0.25, and a position
        // past the end is clamped to 1.
        if (_config.WatchedFractionOf(ep.ContentId) is { } known) return known;
        long pos = _config.PositionOf(ep.ContentId);
        if (pos <= 0 || ep.DurationMs <= 0) return 0;
        return Math.Clamp((double)pos / ep.DurationMs, 0, 1);
    }

    // Fracción vista del episodio en reproducción, según el reproductor.
    private double LiveFraction() =>
        VodLength <= 0 ? 0 : Math.Clamp((double)_vlc.Player.Time / VodLength, 0, 1);

    private void UpdateLiveEpisodeProgress()
    {
        // Runs only while the panel is open, a playing row exists and the length is known. With a
        // thumbnail width W and a live fraction of 0.5, the bar becomes W × 0.5 wide.
        if (_episodesOpen && _panelLiveBar != null && VodLength > 0)
            _panelLiveBar.Width = EpisodeThumbWidth * LiveFraction();
    }

    // Una fila del panel: miniatura (portada + número + play + barra de
    // progreso) y la info a la derecha. La de la peli/capítulo en
    // reproducción va resaltada; vista entera ⇒ "✓ Visto".
    private Control EpisodeRow(EpisodeItem ep, bool isCurrent)
    {
        // The playing row uses live player time once VodLength is known, and falls back to the
        // saved value before that.
        double watched = isCurrent && VodLength > 0 ? LiveFraction() : WatchedFraction(ep);
        const double thumbHeight = 99;

        var art = new Image { Stretch = Stretch.UniformToFill, Width = EpisodeThumbWidth, Height = thumbHeight };
        // The continuation runs on the default scheduler, so the bitmap is assigned through the UI
        // dispatcher; a null result leaves the grey background visible.
        if (ep.ThumbUrl.Length > 0)
            ImageLoader.LoadAsync(ep.ThumbUrl, 352).ContinueWith(t =>
            {
                if (t.Result is { } bmp)
                    Dispatcher.UIThread.Post(() => art.Source = bmp);
            }, TaskScheduler.Default);
        var thumb = new Border
        {
            Width = EpisodeThumbWidth, Height = thumbHeight,
            CornerRadius = new Avalonia.CornerRadius(8), ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#26262C")),
            BorderBrush = isCurrent ? Brushes.White : null,
            BorderThickness = new Avalonia.Thickness(isCurrent ? 2 : 0),
            Child = new Panel
            {
                Children =
                {
                    art,
                    new TextBlock
                    {
                        Text = ep.Number.ToString(), FontSize = 28, FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White,
                        Margin = new Avalonia.Thickness(10, 4),
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Effect = new DropShadowEffect { BlurRadius = 6, OffsetX = 0, OffsetY = 1, Color = Colors.Black, Opacity = 0.9 },
                    },
                    new Border
                    {
                        Width = 36, Height = 36, CornerRadius = XtTheme.RadiusPill,
                        Background = new SolidColorBrush(Color.Parse("#8C000000")),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new Path
                        {
                            Data = PlayGeo, Fill = Brushes.White, Width = 16, Height = 16,
                            Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Avalonia.Thickness(2, 0, 0, 0),
                        },
                    },
                },
            },
        };
        var bar = new Border
        {
            Height = 4, Background = ProgressRed, HorizontalAlignment = HorizontalAlignment.Left,
            Width = EpisodeThumbWidth * watched,
        };
        // The playing row's bar is exposed so UpdateLiveEpisodeProgress can change its width
        // without rebuilding the list.
        if (isCurrent) _panelLiveBar = bar;
        // The track is hidden for unwatched rows, but always shown for the playing row so it can
        // fill up live from zero.
        var progress = new Border
        {
            Width = EpisodeThumbWidth, Height = 4, Margin = new Avalonia.Thickness(0, 4, 0, 0),
            CornerRadius = new Avalonia.CornerRadius(2), ClipToBounds = true,
            Background = new SolidColorBrush(Color.Parse("#33FFFFFF")),
            IsVisible = watched > 0 || isCurrent,
            Child = bar,
        };

        var info = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(14, 0, 0, 0) };
        info.Children.Add(new TextBlock
        {
            Text = ep.RealName ?? $"Episodio {ep.Number}", FontSize = 15,
            FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The playing row prefers the player's length over the catalogue duration.
        long len = isCurrent && VodLength > 0 ? VodLength : ep.DurationMs;
        if (len > 0)
            info.Children.Add(new TextBlock
            {
                Text = $"{Math.Max(1, (len + 30000) / 60000)} min", FontSize = 13,
                Foreground = XtTheme.TextSecondaryBrush,
            });
        // "Viendo" takes precedence, so the playing row never shows "✓ Visto" even when it is
        // fully watched.
        if (isCurrent)
            info.Children.Add(new Border
            {
                Background = ProgressRed, CornerRadius = new Avalonia.CornerRadius(4),
                Padding = new Avalonia.Thickness(6, 2), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "Viendo", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
                },
            });
        else if (watched >= 1)
            info.Children.Add(new TextBlock
            {
                Text = "✓ Visto", FontSize = 13, Foreground = XtTheme.TextSecondaryBrush,
            });

        var left = new StackPanel { Children = { thumb, progress } };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(left);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(12), CornerRadius = new Avalonia.CornerRadius(12),
            BorderThickness = new Avalonia.Thickness(0),
            Background = isCurrent ? new SolidColorBrush(Color.Parse("#1AFFFFFF")) : Brushes.Transparent,
            Content = grid,
        };
        // isCurrent is captured when the row is built, so the check reflects which episode was
        // playing at the last render.
        row.Click += (_, _) =>
        {
            // La ya cargada ⇒ se queda donde está. Si no ⇒ se guarda la
            // posición y se carga la elegida con el reproductor ya montado.
            if (isCurrent) CloseEpisodesPanel(true);
            else
            {
                // The current position is saved before the panel closes and the chosen episode
                // starts, so progress on the outgoing episode is kept.
                SaveVodPosition();
                CloseEpisodesPanel(false);
                PlayEpisode(ep.AsNext(), "panel →");
            }
        };
        return row;
    }

    // ================================================================ VOD

    // En los últimos 120 s de un contenido de más de 5 min: tarjeta y
    // autoavance.
    private void CheckNextEpisode()
    {
        long len = VodLength;
        long remaining = len - _vlc.Player.Time;
        // Only content longer than 300,000 ms qualifies, and only in its last 120,000 ms. For
        // example, a length of 2,400,000 with time 2,300,000 leaves 100,000, which is inside the
        // window.
        bool within = len > 300_000 && remaining <= 120_000;
        if (_nextEpisode == null || _nextCancelled || !within)
        {
            // The card is hidden only outside the window; inside it, with no next episode or after
            // cancellation, the card is left as it is.
            if (!within) HideNextEpisode();
            return;
        }
        // Starts the next episode when 1,500 ms or less remain, in case the end-of-content event
        // never arrives.
        if (remaining <= 1500)          // margen: si el evento EndReached falla
        {
            PlayNextEpisode();
            return;
        }
        // The card is shown once, and each later call only refreshes its counter.
        if (_nextCard?.IsVisible != true) ShowNextEpisode(_nextEpisode);
        UpdateNextCounter();
    }

    // ============================================================= next-ep

    // Fin del contenido de VOD: si hay siguiente, se lanza sin esperar más.
    private void OnVodEnded()
    {
        // Advances only when a VOD title is set, a next episode exists and the user has not
        // cancelled the autoplay.
        if (_vodTitle != null && _nextEpisode != null && !_nextCancelled)
            PlayNextEpisode();
    }
}
