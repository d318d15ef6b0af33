/*
 * Partial of the home view that runs the section rail, the VOD views and the fullscreen audio and
 * subtitle menus. BuildTabs fills the rail, and OnTabChanged passes user picks to SelectTab.
 * SelectTab swaps the content host, shows or hides the channel views, stops a VOD or unseen
 * playback, and on streaming tabs posts a Play of a chosen channel. Section, explore and favorites
 * views are cached in fields and reused. OpenVod pushes the current content on _backStack and
 * CloseVod pops it, while SelectTab clears that stack. Track menus read the shared VLC player, and
 * a picked .srt is drawn by a timer-driven TextBlock.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorvoLin.App.Controls;
using LorvoLin.App.Theme;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;
using LorvoLin.Core.Vod;
using LibVLCSharp.Shared;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    // Aparta los canales de UltraTV (tienen su propia agrupación) y se queda
    // sólo con los grupos adultos.
    private static IReadOnlyList<ChannelGroup> BuildAdultGroups(
        IReadOnlyList<Channel> channels, bool adultEnabled
    )
    {
        // With adult content off no grouping runs at all, so callers get an empty list instead of
        // a filtered one.
        if (!adultEnabled)
        {
            return [];
        }

        // Both builders get adultEnabled true so adult groups are produced; only the final filter
        // decides which groups remain.
        var adult = ChannelGroups.Build(
            channels.Where(static c => !UltraSource.IsUltraChannel(c)),
            adultEnabled: true
        );
        var extra = UltraGroups.Build(
            channels.Where(UltraSource.IsUltraChannel),
            adultEnabled: true);
        // Ultra groups come after the general ones, and only names ChannelGroups.IsAdultGroup
        // accepts are kept. Groups with the same name from the two builders are not merged.
        return adult.Concat(extra).Where(static g => ChannelGroups.IsAdultGroup(g.Name)).ToList();
    }

    private void BuildTabs()
    {
        // The key strings are what SelectTab, VodSectionTitle and RefreshCatalogAsync compare
        // against; label and icon are display only. Renaming a key means changing those
        // comparisons too.
        var tabs = new List<TabVm>
        {
            new("inicio", "Inicio", XtIcons.Home),
            new(TabLive, "En vivo", XtIcons.Live),
            new("mundo", "MundoTV", XtIcons.Compass),
            new("pluto", "PlutoTV", XtIcons.Live),
            new("ultra", "UltraTV", XtIcons.Bolt),
            new("futbol", "Fútbol", XtIcons.Ball),
            new("destacados", "Destacados", XtIcons.Star),
            new("peliculas", "Películas", XtIcons.Movie),
            new("series", "Series", XtIcons.Series),
            new("kids", "Kids", XtIcons.Kids),
            new("anime", "Anime", XtIcons.Anime),
            new("explorar", "Explorar", XtIcons.Compass),
            new("favoritos", "Favoritos", XtIcons.Heart),
            new("adultos", "Adultos", XtIcons.Lock),
            new("config", "Configuración", XtIcons.Sliders),
        };
        // The config is read only while the rail is built, so the adult tab appears or disappears
        // only when BuildTabs runs again.
        if (!_config.AdultEnabled)
        {
            tabs.RemoveAll(t => t.Key == "adultos");
        }
        // OnTabChanged casts ItemsSource back to List<TabVm>, so it must stay that type.
        TabList.ItemsSource = tabs;
    }

    private void OnTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Sólo lo elegido con las flechas / clic; los cambios programáticos
        // llegan con _syncingTabs activo y se ignoran.
        if (_syncingTabs || TabList.SelectedItem is not TabVm tab)
        {
            return;
        }

        // Sólo la pestaña elegida queda marcada.
        foreach (var t in (List<TabVm>)TabList.ItemsSource!)
        {
            // Reference comparison: exactly the selected instance gets Selected true.
            t.Selected = t == tab;
        }

        SelectTab(tab.Key);
    }

    private void SelectTab(string key, bool autoPlay = true)
    {
        _backStack.Clear(); // cambio de sección = volver a la portada de la casa

        Console.WriteLine($"[nav] tab {key} (autoPlay={autoPlay}, fs={_fullscreen})");
        // Salir de un VOD guarda su posición y apaga el reproductor compartido.
        if (_vodTitle is not null && key != TabLive)
        {
            _positionTimer.Stop();
            // The position must be saved before _vodKey is cleared, because SaveVodPosition does
            // nothing once _vodKey is null. Moving to the live tab skips this block and keeps the
            // VOD state.
            SaveVodPosition();
            _vodKey = null;
            _vodTitle = null;
            _vlc.Player.Stop();
        }
        var isLive = key == TabLive;
        var isMundo = key == "mundo";
        var isPluto = key == "pluto";
        var isUltra = key == "ultra";
        var isAdultos = key == "adultos";
        // These five tabs show a channel list over the shared player; every other key is treated
        // as non-streaming.
        var isStream = isLive || isMundo || isPluto || isUltra || isAdultos;
        // En Fútbol sólo con partido en marcha.
        var footballWatching = key == "futbol" && _futbolView.Watching;
        _live.IsVisible = isLive;
        _mundo.IsVisible = isMundo;
        _pluto.IsVisible = isPluto;
        _ultra.IsVisible = isUltra;
        _adultos.IsVisible = isAdultos;
        // The adult tab shows both _adultos and _adultsView. EnsureLoaded runs on every selection
        // of the tab, not just the first.
        _adultsView.IsVisible = isAdultos;
        if (isAdultos)
        {
            _adultsView.EnsureLoaded();
        }

        // Over a playing stream or a running match the rail uses an 85% surface so the video shows
        // through; elsewhere it is solid.
        Rail.Background = isStream || footballWatching ? XtTheme.SurfaceAlpha(0.85) : XtTheme.SurfaceBrush;

        // The first matching key wins, and any key matched by nothing falls through to
        // Placeholder. The explore and favorites views reload on each selection, while section
        // views are reused as built.
        TabContent.Content = isLive ? _live
            : isMundo ? _mundo
            : isPluto ? _pluto
            : isUltra ? _ultra
            : isAdultos ? _adultsView
            : key == "inicio" ? _inicio
            : key == "futbol" ? _futbolView
            : VodSectionTitle(key) is { } title ? SectionView(title)
            : key == "explorar" ? ExploreView()
            : key == "favoritos" ? Favorites()
            : key == "config" ? BuildConfig()
            : Placeholder(key);

        // Salvo partido en marcha (Fútbol), el reproductor sólo es visible en los
        // tabs de streaming: fuera de ellos se apaga, si no seguía sonando sin verse.
        if (!isStream && !footballWatching && _vodTitle is null && _vlc.Player.Media is not null)
        {
            _vlc.Player.Stop();
            SetLoading(false);
            // Only a running football match is cleared. _current is dropped only when its PlayCode
            // starts with "futbol~", so a channel from another source stays as the resume target.
            if (_futbolView.Watching)
            {
                _futbolView.ClearNowPlaying();
                if (_current?.PlayCode.StartsWith("futbol~") == true)
                {
                    _current = null;
                }
            }
        }

        // Si no hay nada sonando, retoma el canal actual de esa fuente, el último
        // visto o el primero visible.
        if (isStream && autoPlay && !_vlc.Player.IsPlaying)
        {
            // Each source tries, in order: the current channel if it belongs to that source, the
            // last saved play code, the first visible channel, then the first loaded one. For the
            // live tab, _current is skipped when it is a Mundo, Pluto, Ultra or adult channel.
            // Example: opening Pluto while a live channel is current falls to
            // Resolve(LastPlutoPlayCode). The live chain ends in _channels.First(), which needs a
            // non-empty list.
            var target = isMundo
                ? (MundoGroups.IsMundoChannel(_current) ? _current : null)
                    ?? _mundo.Resolve(_config.LastMundoPlayCode)
                    ?? _mundo.VisibleChannels.FirstOrDefault()
                    ?? _mundoChannels.FirstOrDefault()
                : isPluto
                ? (PlutoSource.IsPlutoPlayCode(_current?.PlayCode ?? "") ? _current : null)
                    ?? _pluto.Resolve(_config.LastPlutoPlayCode)
                    ?? _pluto.VisibleChannels.FirstOrDefault()
                    ?? _plutoChannels.FirstOrDefault()
                : isAdultos
                ? _adultos.Resolve(_current?.PlayCode)
                    ?? _adultos.Resolve(_config.LastAdultPlayCode)
                    ?? _adultos.VisibleChannels.FirstOrDefault()
                : isUltra
                ? (UltraSource.IsUltraChannel(_current) ? _current : null)
                    ?? _ultra.Resolve(_config.LastUltraPlayCode)
                    ?? _ultra.VisibleChannels.FirstOrDefault()
                    ?? _ultraChannels.FirstOrDefault()
                : ((MundoGroups.IsMundoChannel(_current)
                    || PlutoSource.IsPlutoPlayCode(_current?.PlayCode ?? "")
                    || UltraSource.IsUltraChannel(_current)
                    || _adultos.Resolve(_current?.PlayCode) is not null)
                    ? null
                    : _current)                  // vuelve lo que se estaba viendo
                ?? _live.Resolve(_config.LastPlayCode)
                ?? _live.VisibleChannels.FirstOrDefault()
                ?? _channels.First();
            if (target is not null)
            {
                // Play is posted at Background priority instead of running inside the selection
                // handler.
                Dispatcher.UIThread.Post(() => Play(target), DispatcherPriority.Background);
            }
        }
    }

    // Sección de VOD a la que apunta cada pestaña de la barra, o null si no lo es.
    private static string? VodSectionTitle(string key) => key switch
    {
        "destacados" => "Destacados",
        "peliculas" => "Películas",
        "series" => "Series",
        "kids" => "Kids",
        "anime" => "Anime",
        _ => null,
    };

    private VodSectionView SectionView(string title)
    {
        // One view per title is kept. Handlers are attached only when the view is created, so they
        // never pile up on reuse.
        if (!_sectionViews.TryGetValue(title, out var view))
        {
            view = new VodSectionView(_vod, title);
            view.VodRequested += OpenVod;
            // A manual refresh always forces a catalog reload; the task is not awaited.
            view.RefreshRequested += () => _ = RefreshCatalogAsync(force: true);
            _sectionViews[title] = view;
        }
        return view;
    }

    // Re-lee el catálogo si envejeció (o siempre, si se pide a mano) y rehace la
    // sección que se está viendo.
    private async Task RefreshCatalogAsync(bool force)
    {
        // A false result means the catalog was not reloaded, so the cached views are left alone.
        var updated = force
            ? await _vod.RefreshNowAsync()
            : await _vod.RefreshIfStaleAsync();
        if (!updated)
        {
            return;
        }

        // All views are dropped so every section rebuilds from the new catalog when next entered.
        Dispatcher.UIThread.Post(() =>
        {
            // Las secciones se construyen de nuevo al entrar; la visible se rehace ya.
            _sectionViews.Clear();
            // The visible section is replaced only if a section tab is selected and the host still
            // shows a section view. With a detail open on top, nothing is swapped in.
            if ((TabList.SelectedItem as TabVm)?.Key is { } key
                && VodSectionTitle(key) is { } title && TabContent.Content is VodSectionView)
            {
                TabContent.Content = SectionView(title);
            }
        });
    }

    private VodSectionView ExploreView()
    {
        if (_exploreView is null)
        {
            // The lambda is evaluated on each load. It flattens all sections, drops the "Adultos"
            // section unless adult content is enabled, and keeps the first item per ContentId. A
            // config change therefore applies on the next Reload.
            _exploreView = new VodSectionView(
                _vod, "Explorar",
                () => _vod.Sections
                    .Where(sec => _config.AdultEnabled || sec.Title != "Adultos")
                    .SelectMany(sec => sec.Items)
                    .DistinctBy(i => i.ContentId)
                    .ToList(),
                true
            );
            _exploreView.VodRequested += OpenVod;
        }
        else
        {
            // Se rehace al volver al explorador.
            _exploreView.Reload();
        }
        return _exploreView;
    }

    private FavoritesView Favorites()
    {
        if (_favoritesView is null)
        {
            // Play codes are looked up first in the live, Mundo and Ultra views, then in their raw
            // lists. Pluto and adult lists are not searched.
            _favoritesView = new FavoritesView(
                _vod, _config,
                code => _live.Resolve(code)
                    ?? _mundo.Resolve(code)
                    ?? _ultra.Resolve(code)
                    ?? _channels.FirstOrDefault(c => c.PlayCode == code)
                    ?? _mundoChannels.FirstOrDefault(c => c.PlayCode == code)
                    ?? _ultraChannels.FirstOrDefault(c => c.PlayCode == code));
            _favoritesView.VodRequested += OpenVod;
            _favoritesView.ChannelRequested += ch =>
            {
                // autoPlay false stops SelectTab from picking its own target, so the requested
                // channel is the one that plays.
                GoToTab(MundoGroups.IsMundoChannel(ch) ? "mundo" : UltraSource.IsUltraChannel(ch) ? "ultra" : TabLive, autoPlay: false);
                Play(ch);
            };
        }
        else
        {
            _favoritesView.Reload();
        }
        return _favoritesView;
    }

    // Detalle del título superpuesto al contenido sin tocar la barra de secciones. El
    // historial guarda la vista anterior para reanudarla tal cual (misma instancia).
    private void OpenVod(string contentId)
    {
        Console.WriteLine($"[vod] ficha {contentId}");
        // A new detail view is built for every opening. Its own VodRequested recurses into
        // OpenVod, so related titles stack on _backStack.
        var detail = new VodDetailView(_vod, _config, contentId);
        detail.BackRequested += CloseVod;
        detail.VodRequested += OpenVod;
        detail.PlayRequested += (item, episodeId, number) =>
            _ = PlayVodContentAsync(item, episodeId, detail.ActiveSeasonId, detail.ActiveSeasonNumber, number, chained: false);
        // The current content is pushed before it is replaced, so CloseVod restores the same
        // instance with its state.
        _backStack.Push(TabContent.Content!);
        TabContent.Content = detail;
        detail.Focus();
    }

    private void CloseVod()
    {
        // An empty stack, as after SelectTab cleared it, falls back to the home view.
        TabContent.Content = _backStack.Count > 0 ? _backStack.Pop() : _inicio;
    }

    /// <summary>
    /// The index is clamped into SubSizes, and the size is 15 × (index + 1): index 0 gives 15,
    /// index 2 gives 45. The size is applied only when the subtitle TextBlock is first created.
    /// </summary>
    private double SubFontSize =>
        30 * (Math.Clamp(_config.SubtitleSize, 0, SubSizes.Length - 1) + 1) / 2d;

    // Nombre legible de un código de idioma (ISO 639 o etiqueta con región).
    private static string LangLabel(string code) =>
        (code.Length >= 3 ? code[..3] : code).ToLowerInvariant() switch
        {
            "spa" or "es-" or "lat" or "es" => "Español",
            "eng" or "en" => "Inglés",
            "por" or "pt-" or "pt" => "Portugués",
            "kor" or "ko" => "Coreano",
            "jpn" or "ja" => "Japonés",
            "fre" or "fra" or "fr" => "Francés",
            "ger" or "deu" or "de" => "Alemán",
            "ita" or "it" => "Italiano",
            "rus" or "ru" => "Ruso",
            "chi" or "zho" or "zh" => "Chino",
            "" => "",
            _ => code.ToUpperInvariant(),
        };

    // Pistas de audio con su nombre: el idioma del medio, el que trae la
    // descripción entre corchetes o, si no hay, su número.
    private List<(int Id, string Label)> AudioTracks()
    {
        // Languages of the media's audio tracks, in media order; empty when no media is loaded.
        var languages = (_vlc.Player.Media?.Tracks ?? Array.Empty<MediaTrack>())
            .Where(static t => t.TrackType == TrackType.Audio)
            .Select(t => LangLabel(t.Language ?? ""))
            .ToList();
        var tracks = new List<(int Id, string Label)>();
        var index = 0;
        // Descriptions with Id below zero are skipped, and the rest are paired with languages by
        // position. Example: second language empty and name "Pista [Latino]" gives "Español"; with
        // no bracket it becomes "Pista 2".
        foreach (var description in _vlc.Player.AudioTrackDescription.Where(static d => d.Id >= 0))
        {
            string label;
            if (index >= languages.Count || languages[index].Length <= 0)
            {
                var fromName = LangFromName(description.Name);
                label = fromName is { Length: > 0 } ? fromName : $"Pista {index + 1}";
            }
            else
            {
                label = languages[index];
            }
            tracks.Add((description.Id, label));
            index++;
        }
        return tracks;
    }

    private static string LangFromName(string? name)
    {
        // Only the first bracketed part of the name is used.
        var match = Regex.Match(name ?? "", @"\[([^\]]+)\]");
        if (!match.Success)
        {
            return "";
        }
        var raw = match.Groups[1].Value.Trim();
        var label = LangLabel(raw);
        // When LangLabel does not recognise the text, it returns it upper-cased, and the raw text
        // is kept instead. "[Commentary]" stays "Commentary", while "[es-MX]" maps to "Español".
        if (label.Length <= 0 || label == raw.ToUpperInvariant())
        {
            return raw;
        }
        return label;
    }

    private void RefreshTrackButtons()
    {
        var tracks = AudioTracks();
        var current = _vlc.Player.AudioTrack;
        // With no match the default tuple has a null Label, which falls back to "Audio".
        var label = tracks.FirstOrDefault(t => t.Id == current).Label ?? "Audio";
        FsAudioText.Text = "Audio · " + label;
        // && binds tighter than ||. Live playback shows the button only with two or more tracks, a
        // VOD with at least one.
        FsAudioButton.IsVisible = tracks.Count > 1 || _vodTitle is not null && tracks.Count > 0;
        var hasSpu = _vlc.Player.SpuDescription.Any(static d => d.Id >= 0);
        FsSubsText.Text = "Subtítulos · " + _subLabel;
        // Subtitles are offered only during a VOD, from external files or from the media's own
        // tracks.
        FsSubsButton.IsVisible = _vodTitle is not null && (_vodSubs.Count > 0 || hasSpu);
    }

    private void OnFsAudio(object? sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout();
        var current = _vlc.Player.AudioTrack;
        foreach (var (id, label) in AudioTracks())
        {
            // The check mark marks the current track id; the four spaces keep unchecked labels
            // aligned.
            var item = new MenuItem { Header = (id == current ? "✓  " : "    ") + label };
            item.Click += (_, _) =>
            {
                _vlc.Player.SetAudioTrack(id);
                // The button text is re-read after 400 ms instead of right away.
                DispatcherTimer.RunOnce(RefreshTrackButtons, TimeSpan.FromMilliseconds(400));
                ShowFsControls();
            };
            menu.Items.Add(item);
        }
        menu.ShowAt(FsAudioButton);
        // Stopping the hide timer keeps the controls up while the menu is open.
        _fsTimer.Stop();
    }

    // Subtítulos: apagados, los externos de la fuente (.srt pintado aquí) o los del propio medio.
    private void OnFsSubs(object? sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout();
        void Add(string label, Action pick)
        {
            // The current option is matched by label text, so two options with the same label both
            // get a check.
            var item = new MenuItem { Header = (label == _subLabel ? "✓  " : "    ") + label };
            item.Click += (_, _) =>
            {
                pick();
                _subLabel = label;
                RefreshTrackButtons();
                ShowFsControls();
            };
            menu.Items.Add(item);
        }
        // Each choice turns the other kind off: an external file sets the SPU to -1, and a media
        // track clears the external file.
        Add("Desactivados", () => { ClearExternalSub(); _vlc.Player.SetSpu(-1); });
        foreach (var (lang, url) in _vodSubs)
            Add(LangLabel(lang), () => { _vlc.Player.SetSpu(-1); LoadExternalSub(url); });
        foreach (var spu in _vlc.Player.SpuDescription.Where(static d => d.Id >= 0))
            Add(spu.Name, () => { ClearExternalSub(); _vlc.Player.SetSpu(spu.Id); });
        menu.ShowAt(FsSubsButton);
        _fsTimer.Stop();
    }

    // Subtítulo externo (.srt en disco) pintado sobre la capa de pantalla completa.
    private void LoadExternalSub(string url)
    {
        try
        {
            // The url is turned into a local path through Uri. Any parse or read failure is
            // logged, leaves no cues, and the timer is not started.
            _subCues = Srt.Parse(File.ReadAllText(new Uri(url).LocalPath));
        }
        catch (Exception ex)
        {
            Console.WriteLine("[vod] subtítulo ilegible: " + ex.Message);
            _subCues = null;
            return;
        }

        // The TextBlock and the Tick handler are created only once, so repeated loads reuse them
        // instead of adding more. Inserting at index 0 puts the text beneath the other overlay
        // children.
        if (_subText is null)
        {
            _subText = new TextBlock
            {
                FontSize = SubFontSize,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
                Padding = new Thickness(14, 4),
                MaxWidth = 1400,
                IsHitTestVisible = false,
                IsVisible = false,
            };
            FullscreenOverlay.Children.Insert(0, _subText);
            _subTimer.Tick += (_, _) => UpdateSubText();
        }
        _subTimer.Start();
    }

    private void ClearExternalSub()
    {
        // Cues are cleared and the timer is stopped, but the TextBlock stays in the overlay,
        // hidden.
        _subCues = null;
        _subTimer.Stop();
        if (_subText is not null)
        {
            _subText.IsVisible = false;
        }
    }

    private void UpdateSubText()
    {
        if (_subText is null)
        {
            return;
        }
        // The timer stops itself once the VOD has ended or the cues are gone.
        if (_vodTitle is null || _subCues is null)
        {
            ClearExternalSub();
            return;
        }
        // Looks up the cue for the player time in milliseconds; an empty string means no cue is
        // active.
        var text = Srt.At(_subCues, _vlc.Player.Time);
        _subText.IsVisible = text.Length > 0;
        if (text.Length == 0)
        {
            return;
        }
        _subText.Text = text;
        // Sube por encima de los controles cuando están a la vista.
        _subText.Margin = new Thickness(40, 0, 40, FsControls.IsVisible ? 190 : 48);
    }

    private void UpdateLiveQuality()
    {
        // The height comes from the first video track; a value of 0 leaves the label untouched.
        var height = (_vlc.Player.Media?.Tracks ?? Array.Empty<MediaTrack>())
            .FirstOrDefault(static t => t.TrackType == TrackType.Video).Data.Video.Height;
        if (_vodTitle is null && height > 0)
        {
            var view = ActiveChannelView;
            // Example: a view labelled "HD" playing 1080 lines shows "HD · 1080p". Only live
            // playback is labelled.
            view.SetQualityText($"{view.QualityLabel} · {height}p");
        }
    }

    private void SaveVodPosition()
    {
        if (_vodKey is null)
        {
            return;
        }
        var player = _vlc.Player;
        var time = player.Time;
        Console.WriteLine($"[vod] posición {_vodKey}: {time} / {player.Length} ms");
        if (time > 0)            // antes de arrancar de verdad no había nada que guardar
        {
            // VodLength is stored with the position, giving the full length that goes with the
            // saved time.
            _config.SavePosition(_vodKey, time, VodLength);
        }
    }
}
