using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LorvoLin.Core;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;
using LorvoLin.Core.Playback;
using LorvoLin.Core.Vod;
using LibVLCSharp.Shared;

namespace LorvoLin.App.Views;

/// <summary>Shell principal: título + barra de navegación + contenido + reproductor.</summary>
public sealed partial class HomeView : UserControl
{
    // ------ siguiente episodio ------
    private void ShowNextEpisode(NextEpisode next)
    {
        if (_nextCard == null)
        {
            _nextTitle = new TextBlock { FontSize = 18, Foreground = XtTheme.TextBrush, TextWrapping = TextWrapping.Wrap };
            var label = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = XtTheme.AccentBrush };
            var play = new Button
            {
                Content = "Siguiente episodio",
                Background = XtTheme.AccentBrush, Foreground = Brushes.White,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 8), Classes = { "accent" }
            };
            var cancel = new Button
            {
                Content = "Cancelar",
                Background = Brushes.Transparent, Foreground = XtTheme.TextSecondaryBrush,
                BorderThickness = new Thickness(0), Padding = new Thickness(12, 8)
            };
            play.Click += (_, _) => PlayNextEpisode();
            cancel.Click += (_, _) => { _nextCancelled = true; HideNextEpisode(); };
            _nextCard = new Border
            {
                Width = 400, Margin = new Thickness(0, 0, 32, 130), Padding = new Thickness(22),
                CornerRadius = new CornerRadius(16), Background = XtTheme.SurfaceBrush,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        label, _nextTitle,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { play, cancel } }
                    }
                }
            };
            FullscreenOverlay.Children.Add(_nextCard);
        }
        _nextTitle.Text = next.Label;
        UpdateNextCounter();
        _nextCard.IsVisible = true;
        ShowFsControls();
    }

    /// <summary>Actualiza el "en X:XX" de la tarjeta (falta del final del episodio).</summary>
    private void UpdateNextCounter()
    {
        var panel = _nextCard?.Child as StackPanel;
        if (panel?.Children[0] is not TextBlock label) return;
        long leftMs = Math.Max(0, VodLength - _vlc.Player.Time);
        long sec = (leftMs + 999) / 1000;
        label.Text = $"Siguiente episodio en {sec / 60}:{sec % 60:00}";
    }

    private void HideNextEpisode()
    {
        if (_nextCard != null) _nextCard.IsVisible = false;
    }

    private void PlayNextEpisode()
    {
        HideNextEpisode();
        if (_nextEpisode is { } ep) PlayEpisode(ep, "siguiente");
    }

    /// <summary>Navega a un episodio: reproduce
    /// y actualiza el bloque (el de arriba pasa a «anterior»).</summary>
    private void PlayEpisode(NextEpisode ep, string which)
    {
        if (_vodItem == null) return;
        HideNextEpisode();
        _nextEpisode = null;
        _prevEpisode = null;
        UpdateEpisodeButtons();
        Console.WriteLine($"[vod] {which} episodio → {ep.ContentId} (T{ep.Season} E{ep.Number})");
        _ = PlayVodContentAsync(_vodItem, ep.ContentId, ep.SeasonId,
            _vodSeasonNumber > 0 || ep.Season > 1 ? ep.Season : 0, ep.Number, chained: true);
    }

    /// <summary>Título para el control nativo: «Serie - Ep. N (T2)».</summary>
    private static string VodPlayerTitle(string name, string episodeId, int? episode, int season)
    {
        if (episodeId is "" or "_" || episode is not > 0) return name;
        name = System.Text.RegularExpressions.Regex.Replace(name, @"\s*\((19|20)\d{2}\)\s*$", "");
        if (season <= 0) return $"{name} - Ep. {episode:00}";
        // Algunos portales ya traen la temporada pegada al nombre («Esposa mía T2»):
        // así queda una sola, que es lo que busca el metadata
        var baseName = System.Text.RegularExpressions.Regex.Replace(name,
            @"\s*(T|Temporada\s*|Season\s*)\d+\s*$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return $"{baseName} · T{season} - Ep. {episode:00}";
    }

    /// <summary>Si hay retorno pendiente, salta ahí.</summary>
    private void ApplyPendingResume()
    {
        if (_resumeTarget <= 0) return;
        var p = _vlc.Player;
        if (!p.IsPlaying || p.Time <= 500 || VodLength <= 0) return;
        if (Math.Abs(p.Time - _resumeTarget) > 15_000)
        {
            Console.WriteLine($"[vod] retomando en {_resumeTarget} ms (VLC estaba en {p.Time})");
            SeekToMs(_resumeTarget);
        }
        _resumeTarget = 0;
    }

    /// <summary>Guarda la posición para el próximo seek y (re)arma el disparo: solo el
    /// último seek se aplica, y luego un tiempo para que VLC termine de reabrir.</summary>
    private void SeekToMs(long target)
    {
        _pendingSeek = target;
        _freezeChecks = 0;
        SetLoading(true);
        if (_seekDebounce.IsEnabled) _seekDebounce.Stop();
        else _seekDebounce.Tick += OnSeekDebounce;
        _seekDebounce.Start();
    }

    private void OnSeekDebounce(object? sender, EventArgs e)
    {
        _seekDebounce.Stop();
        _seekDebounce.Tick -= OnSeekDebounce;
        long target = _pendingSeek;
        _pendingSeek = -1;
        if (target >= 0 && _vodTitle != null) DoSeek(target);
    }

    /// <summary>Reposiciona por fracción sobre la duración. Si aun así el
    /// tiempo queda lejos, recoloca la fracción.</summary>
    private void DoSeek(long target)
    {
        var p = _vlc.Player;
        long len = VodLength;
        Console.WriteLine($"[vod] seek a {target} ms (VLC t={p.Time} len={p.Length} · medido={_vodMeasuredMs} · portal={_vodDurationMs} · seekable={p.IsSeekable})");
        if (len <= 0)
        {
            p.Time = target;
            return;
        }
        float percent = Math.Clamp((float)target / len, 0f, 0.999f);
        p.Position = percent;
        SetLoading(true);
        var gen = ++_seekGen;
        DispatcherTimer.RunOnce(() =>
        {
            if (gen != _seekGen || _vodTitle == null) return; // otro seek/reproducción: no tocar el nuevo
            var t = p.Time;
            Console.WriteLine($"[vod] tras seek: t={t} ms (objetivo {target}) len={p.Length} estado={p.State}");
            if (t > 0 && Math.Abs(t - target) >= 20_000)
                p.Position = Math.Clamp(percent * target / t, 0f, 0.999f);
        }, TimeSpan.FromMilliseconds(2500));
    }

    /// <summary>Vigilante de congelada: si el tiempo avanza pero los cuadros decodificados
    /// no, recarga la película en el mismo punto.</summary>
    private void StartFreezeWatch()
    {
        _freezeChecks = 0;
        _lastPictures = -1;
        _freezeReloads = 0;
        if (_freezeTimer.IsEnabled) return;
        _freezeTimer.Tick += (_, _) => CheckFreeze();
        _freezeTimer.Start();
    }

    private void CheckFreeze()
    {
        var p = _vlc.Player;
        if (_vodTitle == null || _vodUrl == null || !p.IsPlaying || _pendingSeek >= 0)
        {
            _freezeChecks = 0;
            return;
        }
        var media = p.Media;
        if (media == null) return;
        int pictures = media.Statistics.DisplayedPictures;
        long time = p.Time;
        bool advancing = time > _lastFreezeTime + 500;
        if (_lastPictures >= 0 && pictures == _lastPictures && advancing)
            _freezeChecks++;
        else
            _freezeChecks = 0;
        _lastPictures = pictures;
        _lastFreezeTime = time;
        if (_freezeChecks < 4) return;
        _freezeChecks = 0;
        if (++_freezeReloads > 3)
        {
            Console.WriteLine("[vod] imagen congelada otra vez: no se recarga más");
            return;
        }
        Console.WriteLine($"[vod] imagen congelada en {time} ms (cuadros={pictures}): se recarga en ese punto");
        LogShipper.ShipSoon("imagen congelada");
        SetLoading(true);
        _lastPictures = -1;
        _vlc.PlayVod(_vodUrl, time);
        _resumeTarget = time;
        if (_vodSpanishAudio) SelectSpanishAudio();
    }

    /// <summary>Salto con las flechas (±10 s). Las pulsaciones seguidas acumulan objetivo.</summary>
    private void SeekVod(long deltaMs)
    {
        var p = _vlc.Player;
        if (!p.IsSeekable) return;
        long now = Environment.TickCount64;
        // tras una racha de seeks VLC puede tardar en reportar el tiempo nuevo: se parte del objetivo en falta
        long from = now - _lastSeekAt < 1500 ? _seekTarget : p.Time;
        long target = Math.Max(0, from + deltaMs);
        if (VodLength > 0) target = Math.Min(target, VodLength - 1000); // no dejar caer al final
        _seekTarget = target;
        _lastSeekAt = now;
        SeekToMs(target);
        FsTimeText.Text = Clock(target);
        ShowFsControls();
    }

    private static async Task<IReadOnlyList<(string Lang, string Url)>> DownloadSubsAsync(
        IReadOnlyList<(string Lang, string Url)> subs)
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorvolin-subs");
        Directory.CreateDirectory(dir);
        var result = new List<(string Lang, string Url)>();
        foreach (var (lang, url) in subs)
        {
            try
            {
                var file = Path.Combine(dir,
                    Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                        System.Text.Encoding.UTF8.GetBytes(url))).Substring(0, 16)
                    + Path.GetExtension(new Uri(url).AbsolutePath));
                if (!File.Exists(file))
                    await File.WriteAllBytesAsync(file, await SubsHttp.GetByteArrayAsync(url));
                result.Add((lang, new Uri(file).AbsoluteUri));
            }
            catch (Exception ex) { Console.WriteLine("[vod] subtítulo " + lang + " no se pudo bajar: " + ex.Message); }
        }
        return result;
    }

    /// <summary>Pone el audio en español. Las pistas a veces aparecen recién después de
    /// abrir, así que se reintenta a los 3 y 8 segundos.</summary>
    private void SelectSpanishAudio()
    {
        void Pick()
        {
            var es = AudioTracks().FirstOrDefault(t => t.Label == "Español");
            if (es.Label != null && _vlc.Player.AudioTrack != es.Id) _vlc.Player.SetAudioTrack(es.Id);
            RefreshTrackButtons();
        }
        DispatcherTimer.RunOnce(Pick, TimeSpan.FromSeconds(3));
        DispatcherTimer.RunOnce(Pick, TimeSpan.FromSeconds(8));
    }

    private void GoToTab(string key, bool autoPlay = true)
    {
        var tabs = (List<TabVm>)TabList.ItemsSource!;
        var tab = tabs.FirstOrDefault(t => t.Key == key);
        if (tab != null)
        {
            _syncingTabs = true;
            TabList.SelectedItem = tab;
            foreach (var t in tabs) t.Selected = (t == tab);
            _syncingTabs = false;
        }
        SelectTab(key, autoPlay);
    }

    private Control BuildConfig()
    {
        var view = new ConfigView(_config, $"Expira en {MinutesLeft()} min · relay {_relay.BaseUrl}")
        {
            CheckUpdateRequested = async () =>
            {
                var r = await _updater.CheckAsync(true);
                if (r != null) ShowUpdate(r);
                return r != null;
            },
            RefreshCatalogRequested = () => RefreshCatalogAsync(force: true)
        };
        view.AdultChanged += () =>
        {
            _live.ReloadGroups();
            _ultra.ReloadGroups();
            _adultos.ReloadGroups();
            _adultsView.Reload();
            var selected = (TabList.SelectedItem as TabVm)?.Key;
            BuildTabs();
            var tab = ((List<TabVm>)TabList.ItemsSource!).FirstOrDefault(t => t.Key == selected);
            if (tab != null)
            {
                _syncingTabs = true;
                TabList.SelectedItem = tab;
                tab.Selected = true;
                _syncingTabs = false;
            }
        };
        return view;
    }

    private Control Placeholder(string key) => new Border
    {
        Background = XtTheme.BackgroundBrush,
        Child = new StackPanel
        {
            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = key == "config" ? "Configuración" : "Próximamente", FontSize = 32, FontWeight = FontWeight.Bold, Foreground = XtTheme.TextBrush },
                new TextBlock { Text = key == "config" ? $"Sesión expira en {MinutesLeft()} min · relay {_relay.BaseUrl}" : "Esta sección llega en la fase 2 (VOD).", FontSize = 14, Foreground = XtTheme.TextSecondaryBrush }
            }
        }
    };

    private int MinutesLeft()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var s = _sessions.Current;
        return s.IsExpired(now) ? 0 : (int)TimeSpan.FromSeconds(s.ExpiredEpochSec - now).TotalMinutes;
    }

    // ------ Fútbol en vivo: un canal del partido ------

    private void PlayFutbolChannel(MatchEvent match, MatchChannel canal)
    {
        var code = "futbol~" + canal.StreamId;
        // Usa el canal ya registrado; si todavía no aparece
        // en la cartelera, se arma uno mínimo con el stream id.
        var channel = _futbol.OnAir.FirstOrDefault(c => c.PlayCode == code)
            ?? new Channel(canal.Name.Length > 0 ? canal.Name : canal.StreamId, 0, canal.StreamId, "",
                0, code, null, "Fútbol", ChannelGroups.FutbolId, 0);
        // el canal debe estar en el catálogo del relay
        _relay.RegisterChannels(new[] { channel });
        Play(channel);
        _futbolView.SetNowPlaying(match, canal);
        _futbolView.SetVolume(_vlc.Player.Volume); // la pastilla parte la reproducción al volumen actual
        _futbolView.SetMuted(_vlc.Player.Mute);
        Rail.Background = XtTheme.SurfaceAlpha(0.85);
    }

    private async Task RefreshFutbolAsync()
    {
        if (!await _futbol.RefreshAsync()) return;
        var onAir = _futbol.OnAir;
        _relay.RegisterChannels(onAir); // antes de mostrarlos: el relay debe poder resolverlos
        Dispatcher.UIThread.Post(() => _live.SetDynamicChannels(onAir));
    }

    // ------ reproducción ------

    /// <summary>El relay rechazó la sesión: renueva la sesión y reintenta lo que se
    /// estaba viendo.</summary>
    private async Task OnAuthRejectedAsync(int status)
    {
        if (!await _sessions.OnAuthRejectedAsync(status)) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (_current != null) Play(_current);
        });
    }

    // ------ fuentes externas ------

    /// <summary>Golpe duro del relay: invalida la sesión externa y reproduce de cero.</summary>
    private void OnExternalRejected()
    {
        // como mucho una recuperación cada 20 s
        if (DateTimeOffset.UtcNow - _lastExternalRecovery < TimeSpan.FromSeconds(20)) return;
        _lastExternalRecovery = DateTimeOffset.UtcNow;
        _external.InvalidateSession();
        var epoch = Volatile.Read(ref _playEpoch);
        Dispatcher.UIThread.Post(() =>
        {
            if (epoch != Volatile.Read(ref _playEpoch)) return; // ya se disparó un play nuevo
            if (_current != null && ExternalSources.IsExternal(_current)) Play(_current);
        });
    }

    private LiveView ActiveChannelView =>
        _adultos.IsVisible && _adultos.Resolve(_current?.PlayCode) != null ? _adultos :
        _current != null && PlutoSource.IsPlutoPlayCode(_current.PlayCode) ? _pluto :
        UltraSource.IsUltraChannel(_current) ? _ultra :
        MundoGroups.IsMundoChannel(_current) ? _mundo : _live;

    private void Play(Channel channel)
    {
        Console.WriteLine("[nav] play " + channel.PlayCode + " " + channel.Name);
        _vodSubs.Clear();
        FsAudioButton.IsVisible = false;
        FsSubsButton.IsVisible = false;
        _current = channel;
        if (!channel.PlayCode.StartsWith("futbol~"))
            _futbolView.ClearNowPlaying(); // un directo normal: el panel de partido desaparece
        // se recuerda el último canal de cada lista
        if (_adultos.IsVisible && _adultos.Resolve(channel.PlayCode) != null) _config.LastAdultPlayCode = channel.PlayCode;
        else if (PlutoSource.IsPlutoPlayCode(channel.PlayCode)) _config.LastPlutoPlayCode = channel.PlayCode;
        else if (UltraSource.IsUltraChannel(channel)) _config.LastUltraPlayCode = channel.PlayCode;
        else if (MundoGroups.IsMundoChannel(channel))
        {
            // se recuerda el grupo (país) y el canal, pero el canal no entra a los recientes
            _config.LastMundoGroup = channel.Group;
            _config.LastMundoPlayCode = channel.PlayCode;
        }
        else
        {
            _config.LastGroup = channel.Group;
            _config.LastPlayCode = channel.PlayCode;
            _config.AddRecentLive(channel);
        }
        _config.Save();
        var view = ActiveChannelView;
        view.SetCurrent(channel);
        PublishNowPlayingChannel(channel);
        UpdateFsInfo();
        view.SetQualityText("Conectando…");
        _videoReady = false;
        SetLoading(true);
        Interlocked.Increment(ref _playEpoch);
        _ = PlayAsync(channel);
    }

    /// <summary>Tarjeta de la película o episodio en Now Playing del sistema.</summary>
    private void PublishNowPlayingVod(VodItem item, string? episodeId, int? episodeNumber, int seasonNumber)
    {
        if (!OperatingSystem.IsMacOS()) return;
        string title, subtitle;
        if (episodeId is not ("" or "_") && episodeNumber is > 0)
        {
            var series = System.Text.RegularExpressions.Regex.Replace(item.Name, @"\s*(T|Temporada\s*|Season\s*)\d+\s*$", "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            title = $"Episodio {episodeNumber}";
            subtitle = seasonNumber > 0 ? $"Serie · {series} · T{seasonNumber}E{episodeNumber}" : $"Serie · {series} · E{episodeNumber}";
        }
        else
        {
            title = item.Name;
            var kind = item.IsSeries ? "Serie" : "Película";
            subtitle = string.IsNullOrWhiteSpace(item.Year) ? kind : kind + " · " + item.Year.Trim();
        }
        byte[]? artwork = null;
        try
        {
            var bmp = ImageLoader.TryGetCached(item.PosterUrl, 260)
                   ?? ImageLoader.TryGetCached(item.PosterUrl, 240)
                   ?? ImageLoader.TryGetCached(item.PosterUrl); // el sin redimensionar, por si está
            if (bmp != null)
            {
                using var ms = new MemoryStream();
                bmp.Save(ms);
                artwork = ms.ToArray();
            }
        }
        catch (Exception ex) { Console.WriteLine("[nowplaying] póster: " + ex.Message); }
        _nowPlaying.SetItem(title, subtitle, artwork, vod: true);
    }

    private void PublishNowPlayingChannel(Channel channel)
    {
        if (!OperatingSystem.IsMacOS()) return;
        byte[]? artwork = null;
        try
        {
            var bmp = ImageLoader.TryGetCached(channel.LogoUrl, 120);
            if (bmp != null)
            {
                using var ms = new MemoryStream();
                bmp.Save(ms);
                artwork = ms.ToArray();
            }
        }
        catch (Exception ex) { Console.WriteLine("[nowplaying] logo: " + ex.Message); }
        // Programa en emisión → subtítulo; si no hay, se queda la categoría.
        string? program = null;
        try { program = _epg.NowTitle(channel.Name); } catch { }
        _nowPlaying.SetItem(channel.Name, string.IsNullOrWhiteSpace(program) ? channel.Group : program,
            artwork, vod: false);
    }

    /// <summary>Ultra: reabre la sesión cuando cae (error de VLC o video congelado).
    /// Máximo 12 en un minuto; al llegar al tope se queda donde está.</summary>
    private bool ReconnectUltra(string why)
    {
        Channel? ch;
        if (_vodTitle != null || (ch = _current) == null || !UltraSource.IsUltraChannel(ch)) return false;
        var now = DateTime.UtcNow;
        while (_ultraReconnects.Count > 0 && now - _ultraReconnects.Peek() > TimeSpan.FromMinutes(1))
            _ultraReconnects.Dequeue();
        if (_ultraReconnects.Count >= 12)
        {
            Console.WriteLine("[ultra] " + why + ": tope de reaperturas para " + ch.PlayCode);
            return false;
        }
        _ultraReconnects.Enqueue(now);
        Console.WriteLine($"[ultra] {why}: reabro {ch.PlayCode} ({_ultraReconnects.Count}/min)");
        _ultraLastTime = -1;
        _ultraStallTicks = 0;
        Interlocked.Increment(ref _playEpoch);
        _ = PlayAsync(ch);
        return true;
    }

    /// <summary>Ultra: si el reloj de VLC no avanza mientras reproduce,
    /// la sesión murió en silencio: se abre otra.</summary>
    private void CheckUltraStall()
    {
        if (_vodTitle != null || !UltraSource.IsUltraChannel(_current) || !_videoReady
            || !_vlc.Player.IsPlaying)
        {
            _ultraLastTime = -1;
            _ultraStallTicks = 0;
            return;
        }
        long t = _vlc.Player.Time;
        if (t != _ultraLastTime)
        {
            _ultraLastTime = t;
            _ultraStallTicks = 0;
            return;
        }
        if (++_ultraStallTicks >= 3) ReconnectUltra("video congelado");
    }

    private async Task PlayAsync(Channel channel)
    {
        // El epoch de esta reproducción se captura ANTES del trabajo async:
        // si durante la resolución llega un play nuevo, este resultado es viejo y no se usa.
        var epoch = Volatile.Read(ref _playEpoch);

        // Las fuentes externas se resuelven en el relay: se olvida lo que tenía
        // guardado y se invalida la sesión externa.
        bool external = ExternalSources.IsExternal(channel);
        if (external)
        {
            _relay.ForgetExternal(channel,
                RusiaSource.IsRusiaPlayCode(channel.PlayCode) ? TimeSpan.FromMinutes(10) : TimeSpan.Zero);
            _external.InvalidateSession();
        }
        else if (!StreamSpec.IsDirect(channel) && !UltraSource.IsUltraChannel(channel))
            await _sessions.EnsureFreshAsync();

        // La Ultra resuelve su URL; si no es .m3u8, se pasa por el relay.
        var ultraUrl = UltraSource.IsUltraChannel(channel)
            ? await _ultraSource.ResolveUrlAsync(channel)
            : null;
        if (ultraUrl != null && !ultraUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase))
            ultraUrl = _relay.UltraUrl(channel);

        if (!ReferenceEquals(_current, channel)) return;               // cambió de canal
        if (epoch != Volatile.Read(ref _playEpoch)) return;            // llegó un play más nuevo

        try
        {
            _vlc.Play(ultraUrl ?? (external
                ? _relay.ExternalUrl(channel)
                : StreamSpec.PlaybackUrl(channel, _relay.BaseUrl)));
        }
        catch (Exception ex)
        {
            ActiveChannelView.SetQualityText(ex.Message);
        }
    }
}
