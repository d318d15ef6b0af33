/*
 * Fullscreen VOD transport: the resume prompt, seek slider, play and pause, episode stepping and
 * the episodes panel, plus the kind assigned to a title. A timer, started by StartTransport and
 * stopped by UpdateTransport once _vodTitle is null, refreshes time and duration. Each tick also
 * drives the pending resume, next-episode and progress checks. Background lookups post to the UI
 * thread and drop their result when the episode or series changed meanwhile. _vodEpisodeId guards
 * the duration and neighbour results, and _panelSeriesKey guards the episodes panel.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LibVLCSharp.Shared;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Checks run in order: Japanese animation is Anime, then kids tags or animation without
    /// horror, crime, thriller or war is Kids. With no tags, the opening section (Kids, Anime)
    /// counts, then Series or Películas, then ContentType, then the episode id. Example: tags
    /// "Animation, Family" from the USA gives Kids. Tag and country tests are substring matches on
    /// lower-cased text.
    /// </summary>
    private RecentKind VodKind(VodItem item, string episodeId)
    {
        var tags = item.Tags.ToLowerInvariant();
        var country = item.CountryRaw.ToLowerInvariant();
        var anime = tags.Contains("animation") || tags.Contains("anime") || tags.Contains("animación");
        if (anime && (country.Contains("japan") || country.Contains("japón"))) return RecentKind.Anime;
        var kidsTag = new[] { "family", "kids", "children", "infantil", "familia" }.Any(tags.Contains);
        var adultTag = new[] { "horror", "crime", "thriller", "war" }.Any(tags.Contains);
        if (kidsTag || (anime && !adultTag)) return RecentKind.Kids;
        // Sin géneros (el catálogo no siempre los trae): cuenta la página de origen.
        if (tags.Length == 0 && OpenedFromSection("Kids")) return RecentKind.Kids;
        if (tags.Length == 0 && OpenedFromSection("Anime")) return RecentKind.Anime;
        if (OpenedFromSection("Series")) return RecentKind.Series;
        if (OpenedFromSection("Películas")) return RecentKind.Movie;
        // ContentType "movie" or "1" is a film, and "teleplay" or "0" a series.
        if (item.ContentType.ToLowerInvariant() is "movie" or "1") return RecentKind.Movie;
        if (item.ContentType.ToLowerInvariant() is "teleplay" or "0") return RecentKind.Series;
        // Sin tipo de origen en la entrada (p. ej. las recientes hidratadas del settings, que no lo guardan):
        // hay episodio = serie; si no, película.
        if (episodeId is "_" or "") return RecentKind.Movie;
        // An episode id equal to the title's own id means there is no separate episode, so it is a
        // movie.
        return episodeId == item.ContentId ? RecentKind.Movie : RecentKind.Series;
    }

    // ¿Se abrió el título desde esa sección («Kids», «Series»…)?
    private bool OpenedFromSection(string section) => VodSectionTitle(_vodReturnKey ?? "") == section;

    // ====================== Panel de reanudar: ¿seguir donde se dejó o empezar desde el inicio?
    private void ShowResumePrompt(long savedMs, Action resume, Action startOver)
    {
        // The loading indicator is cleared so the prompt is not covered.
        SetLoading(false);
        // The countdown is in seconds; when it reaches zero the title resumes without a choice.
        var countdown = 8;
        var resumeBtn = new Button
        {
            Width = 320,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = XtTheme.AccentBrush,
            Foreground = Brushes.White,
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(20),
            Padding = new Avalonia.Thickness(0, 12),
            FontWeight = FontWeight.SemiBold,
            Content = $"Continuar ({countdown})",
        };
        resumeBtn.Classes.Add("accent");
        var startBtn = new Button
        {
            Width = 320,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#6A6A78")),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(20),
            Padding = new Avalonia.Thickness(0, 12),
            Content = "Empezar desde el inicio",
        };
        // Un panel anterior sin decidir ya no reanuda nada: su cuenta atrás se para.
        _resumeTimer?.Stop();
        // Kept in a field so a later prompt can stop this countdown.
        var timer = _resumeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Only the first decision counts, whether it comes from a click or the last tick. The
        // panel hides before the chosen action runs.
        var done = false;
        void Decide(Action action)
        {
            if (done) return;
            done = true;
            timer.Stop();
            FsResumeHost.IsVisible = false;
            action();
        }
        // Starting at 8, the eighth tick brings the count to 0 and resumes. Until then the button
        // shows the seconds left.
        timer.Tick += (_, _) =>
        {
            countdown--;
            if (countdown <= 0) Decide(resume);
            else resumeBtn.Content = $"Continuar ({countdown})";
        };
        resumeBtn.Click += (_, _) => Decide(resume);
        startBtn.Click += (_, _) => Decide(startOver);
        var t = TimeSpan.FromMilliseconds(savedMs);
        // Example: 3,725,000 ms shows "1:02:05", and 95,000 ms shows "1:35".
        var stamp = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
        // Any earlier panel is removed so only one prompt is shown.
        FsResumeHost.Children.Clear();
        FsResumeHost.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1B1D22")),
            CornerRadius = new Avalonia.CornerRadius(20),
            Padding = new Avalonia.Thickness(56, 40),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 18,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M8,5 L19,12 L8,19 Z"),
                        Fill = XtTheme.AccentBrush,
                        Width = 48, Height = 48, Stretch = Avalonia.Media.Stretch.Uniform,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "¿Continuar viendo?",
                        FontSize = 24,
                        FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = $"Te quedaste en {stamp}",
                        FontSize = 16,
                        Foreground = XtTheme.TextSecondaryBrush,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    },
                    resumeBtn,
                    startBtn,
                },
            },
        });
        FsResumeHost.IsVisible = true;
        timer.Start();
    }

    private static string Clock(long ms)
    {
        // Negative times show as 0:00. Hours use TotalHours, so 3,661,000 ms gives "1:01:01".
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t:mm}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    private void WireTransport()
    {
        // Handlers are attached once; later calls return at once.
        if (_transportWired) return;
        _transportWired = true;
        _transportTimer.Tick += (_, _) => UpdateTransport();
        // Tunnel routing with handledEventsToo sees the press even if the slider handles it
        // itself. The value jumps to the click point: a click 75 px into a 300 px slider gives
        // 0.25.
        FsSeekSlider.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, e) =>
        {
            _seekDragging = true;
            _fsTimer.Stop(); // el control no se esfuma mientras se arrastra
            var w = FsSeekSlider.Bounds.Width;
            if (w > 0) FsSeekSlider.Value = Math.Clamp(e.GetPosition(FsSeekSlider).X / w, 0, 1);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        FsSeekSlider.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) =>
        {
            // Seeking happens only on release and needs a seekable player and a known length.
            // Example: 0.25 of 3,600,000 ms seeks to 900,000 ms.
            _seekDragging = false;
            if (_vlc.Player.IsSeekable && VodLength > 0)
                SeekToMs((long)(FsSeekSlider.Value * VodLength));
            ShowFsControls();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        FsSeekSlider.ValueChanged += (_, _) =>
        {
            // While dragging, the time text previews the target instead of the playing time.
            if (_seekDragging && VodLength > 0)
                FsTimeText.Text = Clock((long)(FsSeekSlider.Value * VodLength));
        };
    }

    private void UpdateTransport()
    {
        var vod = _vodTitle != null;
        FsTransport.IsVisible = vod;
        // The timer stops itself once no VOD is playing.
        if (!vod) { _transportTimer.Stop(); return; }
        var p = _vlc.Player;
        FsPlayIcon.Data = p.IsPlaying ? PauseGeo : PlayGeo;
        var len = VodLength;
        FsSeekSlider.IsVisible = len > 0;
        FsDurationText.Text = len > 0 ? Clock(len) : "";
        // These checks run on every transport tick.
        ApplyPendingResume();
        CheckNextEpisode();
        UpdateLiveEpisodeProgress();
        // During a drag, the slider and time text are left to the user.
        if (_seekDragging) return;
        FsTimeText.Text = Clock(p.Time);
        if (len > 0) FsSeekSlider.Value = Math.Clamp((double)p.Time / len, 0, 1);
    }

    private void StartTransport()
    {
        WireTransport();
        UpdateTransport();
        _transportTimer.Start();
    }

    private void TogglePlayPause()
    {
        var player = _vlc.Player;
        if (player.IsPlaying)
        {
            player.Pause();
            // TickCount64 is monotonic, so the pause length does not depend on clock changes.
            _pausedAt = Environment.TickCount64;
            return;
        }
        // Tras una pausa larga se recarga el VOD en la posición actual en vez de reanudarlo.
        var pausedMs = _pausedAt > 0 ? Environment.TickCount64 - _pausedAt : 0;
        _pausedAt = 0;
        if (pausedMs > 120_000 && _vodTitle != null && _vodUrl != null && player.State == VLCState.Paused)
        {
            var cur = player.Time;
            Console.WriteLine($"[vod] reanuda tras pausa larga en {cur} ms: se recarga (audio y conexión nuevos)");
            SetLoading(true);
            // Resetting _lastPictures and setting _resumeTarget lets the reload resume at the
            // current time. Spanish audio is chosen again when it was active.
            _lastPictures = -1;
            _vlc.PlayVod(_vodUrl, cur);
            _resumeTarget = cur;
            if (_vodSpanishAudio) SelectSpanishAudio();
            return;
        }
        player.Play();
    }

    private void OnFsPlayPause(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        TogglePlayPause();
        // Play state changes take a moment to show, so the icon is refreshed after 200 ms.
        DispatcherTimer.RunOnce(UpdateTransport, TimeSpan.FromMilliseconds(200));
        ShowFsControls();
    }

    // Retroceso / avance del VOD de 10 s.
    private void OnFsBack10(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SeekVod(-10_000);
    private void OnFsFwd10(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SeekVod(10_000);

    /// <summary>
    /// Duración total: la del reproductor si existe; si no, la medida del TS y, en su defecto, la del catálogo.
    /// </summary>
    private long VodLength
    {
        get
        {
            // Example: with player length 0 and no measured length, the catalog duration is used.
            if (_vlc.Player.Length > 0) return _vlc.Player.Length;
            return _vodMeasuredMs > 0 ? _vodMeasuredMs : _vodDurationMs;
        }
    }

    /// <summary>
    /// Duración medida del TS en segundo plano. Sólo cuenta si corresponde al episodio en
    /// reproducción: al saltar de episodio la anterior podía llegar después y pisar la del nuevo.
    /// </summary>
    private async Task MeasureVodDurationAsync(string url, string episodeId)
    {
        var ms = await TsDuration.MeasureAsync(DurationHttp, url);
        Console.WriteLine($"[vod] duración medida {TimeSpan.FromMilliseconds(ms)}");
        // A zero or negative result means the measure failed, and the known length is kept.
        if (ms <= 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            // A measure for an earlier episode is dropped here.
            if (_vodEpisodeId != episodeId) return;
            _vodMeasuredMs = ms;
            _nowPlaying.Refresh();
        });
    }

    // ====================== Episodio siguiente ======================

    /// <summary>
    /// El siguiente y el anterior episodio en secuencia, vía <see cref="NextEpisodeFinder"/>.
    /// </summary>
    private async Task FindNextEpisodeAsync(string episodeId)
    {
        // "_" or an empty id means no episode, so there is nothing to step to.
        if (episodeId is "_" or "" || _vodItem is null) return;
        // The next lookup starts before the previous one is awaited, so both run at the same time.
        var nextTask = NextEpisodeFinder.FindAsync(_vod, _vodSeasonId, episodeId);
        var prev = await NextEpisodeFinder.FindPreviousAsync(_vod, _vodSeasonId, episodeId);
        var next = await nextTask;
        Console.WriteLine($"[vod] siguiente episodio: {next?.Label.Replace('\n', ' ') ?? "ninguno"} · anterior: {prev?.Label.Replace('\n', ' ') ?? "ninguno"}");
        Dispatcher.UIThread.Post(() =>
        {
            if (_vodEpisodeId != episodeId) return; // ya es otro episodio
            _nextEpisode = next;
            _prevEpisode = prev;
            // A null neighbour hides its button.
            UpdateEpisodeButtons();
        });
    }

    /// <summary>
    /// Botones «pasar al siguiente», «volver al anterior» y el del panel de episodios (éste sólo si
    /// el elemento en curso lleva número de episodio).
    /// </summary>
    private void UpdateEpisodeButtons()
    {
        // Without a VOD every button is hidden. The panel button also needs a real episode id and
        // a positive episode number.
        FsPrevEpisode.IsVisible = _vodTitle != null && _prevEpisode != null;
        FsNextEpisode.IsVisible = _vodTitle != null && _nextEpisode != null;
        FsEpisodesButton.IsVisible = _vodTitle != null && _vodEpisodeId is not ("_" or "") && _vodEpisodeNumber > 0;
    }

    private void OnFsPrevEpisode(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var prev = _prevEpisode;
        if (prev == null) return;
        // The position is saved before switching so the current episode can resume later.
        SaveVodPosition();
        PlayEpisode(prev, "anterior");
    }

    private void OnFsNextEpisode(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SaveVodPosition();
        PlayNextEpisode();
    }

    private void OnFsEpisodes(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OpenEpisodesPanel();

    /// <summary>Clic en el fondo oscurecido (fuera del panel) cierra; el panel se come sus propios clics.</summary>
    private void OnFsEpisodesBackdrop(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Marking the event handled keeps the press from reaching the player behind. Only a press
        // on the host itself, not on the panel, closes it.
        e.Handled = true;
        if (e.Source == FsEpisodesHost) CloseEpisodesPanel();
    }

    private void OpenEpisodesPanel()
    {
        var item = _vodItem;
        if (item is null || _vodTitle == null) return;
        Console.WriteLine($"[vod] panel episodios: abrir (temporadas ya cargadas={_panelSeasons.Count})");
        // Seasons, cache and selection reset when the title differs from the one the panel last
        // showed.
        if (_panelSeriesKey != item.ContentId) // otra serie
        {
            _panelSeriesKey = item.ContentId;
            _panelSeasons = new List<SeasonRef>();
            _panelCache.Clear();
            _panelSeason = 0;
        }
        EnsureEpisodesPanel();
        _episodesOpen = true;
        FsEpisodesHost.IsVisible = true;
        ShowFsControls();
        // With seasons already loaded, the playing season is selected. Otherwise a loading panel
        // is drawn and the seasons are fetched.
        if (_panelSeasons is { Count: > 0 }) SelectPanelSeason(CurrentPanelSeason());
        else
        {
            RenderPanel(null);
            _ = LoadPanelSeasonsAsync(item.ContentId, _vodSeasonId);
        }
    }

    /// <summary>
    /// Carga las temporadas de la serie y selecciona la que está en reproducción.
    /// </summary>
    private async Task LoadPanelSeasonsAsync(string seriesKey, string? seasonId)
    {
        var seasons = await NextEpisodeFinder.SeasonsOfAsync(_vod, seasonId);
        Dispatcher.UIThread.Post(() =>
        {
            // Results for a series the panel has since left are dropped.
            if (_panelSeriesKey != seriesKey) return;
            _panelSeasons = seasons;
            if (seasons.Count == 0) { RenderPanel([]); return; } // película/contenido pelado
            SelectPanelSeason(CurrentPanelSeason());
        });
    }

    /// <summary>La temporada en reproducción (por id; el número como copia de seguridad).</summary>
    private int CurrentPanelSeason()
    {
        // Fallback order: matching season id, then the playing season number if listed, then the
        // first season, then 0.
        var s = _panelSeasons!.FirstOrDefault(s => s.ContentId == _vodSeasonId);
        if (s != null) return s.Number;
        return _panelSeasons!.Any(x => x.Number == _vodSeasonNumber)
            ? _vodSeasonNumber
            : _panelSeasons!.FirstOrDefault()?.Number ?? 0;
    }

    private void SelectPanelSeason(int number)
    {
        _panelSeason = number;
        // Cached seasons render at once without a fetch.
        if (_panelCache.TryGetValue(number, out var cached))
        {
            RenderPanel(cached);
            return;
        }
        RenderPanel(null); // cargando
        var season = _panelSeasons!.FirstOrDefault(s => s.Number == number);
        if (season == null) return;
        // The series key is captured so a late result for another series can be recognised.
        var key = _panelSeriesKey;
        _ = Task.Run(async () =>
        {
            var eps = await NextEpisodeFinder.EpisodesOfAsync(_vod, season);
            Console.WriteLine($"[vod] panel episodios: T{number} → {eps.Count} episodios");
            Dispatcher.UIThread.Post(() =>
            {
                if (_panelSeriesKey != key) return;
                // Una carga vacía no se cachea: podía ser un fallo del backend.
                if (eps.Count > 0) _panelCache[number] = eps;
                // The list is drawn only if this season is still selected and the panel is still
                // open.
                if (_panelSeason == number && _episodesOpen) RenderPanel(eps);
            });
        });
    }

    /// <summary>Cierra el panel. hideControls=false cuando el cambio ya trae otros controles (episodio nuevo).</summary>
    private void CloseEpisodesPanel(bool hideControls = true)
    {
        // Closing twice does nothing.
        if (!_episodesOpen) return;
        _episodesOpen = false;
        FsEpisodesHost.IsVisible = false;
        _panelLiveBar = null;
        // Controls stay up when the caller shows other controls right after.
        if (hideControls) HideFsControls();
    }
}
