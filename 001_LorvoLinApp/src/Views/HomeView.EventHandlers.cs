using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using LibVLCSharp.Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LorvoLin.Core;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Epg;
using LorvoLin.Core.Playback;
using LibVLCSharp.Shared;
using AvaloniaWindow = Avalonia.Controls.Window;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    void OnPipExited(object? sender, PointerEventArgs e)
    {
        if (_pip && _pipDrag == PipDrag.None && !OperatingSystem.IsMacOS())
            PipButtons.IsVisible = false;
    }

    static readonly string[] SubSizes = { "0.5x", "1x", "1.5x", "2x", "2.5x", "3x" };
    static readonly Geometry PlayGeo = Geometry.Parse("M8,5 L19,12 L8,19 Z");
    static readonly Geometry PauseGeo = Geometry.Parse("M6,5 H10 V19 H6 Z M14,5 H18 V19 H14 Z");
    static readonly HttpClient DurationHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly IBrush ProgressRed = new SolidColorBrush(Color.Parse("#E50914"));

    static readonly HttpClient SubsHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly Geometry BackArrow = Geometry.Parse("M20,11 L7.83,11 L13.42,5.41 L12,4 L4,12 L12,20 L13.41,18.59 L7.83,13 L20,13 Z");
    static readonly Cursor HiddenCursor = new(StandardCursorType.None);
    static readonly System.Reflection.FieldInfo PlatformHandleField =
        typeof(VideoView).GetField("_platformHandle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    static readonly System.Reflection.MethodInfo UpdateOverlayMethod =
        typeof(VideoView).GetMethod("UpdateOverlayPosition", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
    static readonly Geometry EnterFsGeo = Geometry.Parse("M7,14 H5 V19 H10 V17 H7 Z M5,10 H7 V7 H10 V5 H5 Z M17,17 H14 V19 H19 V14 H17 Z M14,5 V7 H17 V10 H19 V5 Z");
    static readonly Geometry ExitFsGeo = Geometry.Parse("M5,16 H8 V19 H10 V14 H5 Z M8,8 H5 V10 H10 V5 H8 Z M14,19 H16 V16 H19 V14 H14 Z M16,8 V5 H14 V10 H19 V8 Z");


    bool IsAdultEnabled() => _config.AdultEnabled;
    void OnVodPositionTimerTick(object? sender, EventArgs e) => SaveVodPosition();
    Session GetCurrentSession() => _sessions.Current;
    void OnAuthRejected(int status) => OnAuthRejectedAsync(status);
    void OnExternalChannelRejected(Channel ch) => OnExternalRejected();
    void OnMundoFullscreenRequested() => SetFullscreen(true, osFullscreen: true);
    void OnMundoVolumeChanged(int v) { _vlc.Player.Volume = v; _futbolView?.SetVolume(v); }
    void OnPlutoFullscreenRequested() => SetFullscreen(true, osFullscreen: true);
    void OnPlutoVolumeChanged(int v) { _vlc.Player.Volume = v; _futbolView?.SetVolume(v); }
    void OnUltraFullscreenRequested() => SetFullscreen(true, osFullscreen: true);
    void OnUltraVolumeChanged(int v) { _vlc.Player.Volume = v; _futbolView?.SetVolume(v); }
    void OnAdultosFullscreenRequested() => SetFullscreen(true, osFullscreen: true);
    void OnAdultosVolumeChanged(int v) { _vlc.Player.Volume = v; _futbolView?.SetVolume(v); }
    void OnFutbolFullscreenRequested() => SetFullscreen(true, osFullscreen: true);
    void OnFutbolVolumeChanged(int v) { _vlc.Player.Volume = v; _futbolView?.SetVolume(v); }
    void OnFsHideTimerTick(object? sender, EventArgs e) => HideFsControls();

    void OnMacMouseTimerTick(object? sender, EventArgs e)
    {
        if (!Fullscreen) return;
        var pos = MacCursor.Location();
        if (pos == _lastMacMouse) return;
        _lastMacMouse = pos;
        if (TopLevel.GetTopLevel(this) is Window w && MacCursor.OverWindow(w)) ShowFsControls();
    }

    void OnMacEscTimerTick(object? sender, EventArgs e)
    {
        var down = _osFullscreen && MacCursor.EscDown();
        if (down && !_macEscWasDown) OnEscape();  // flanco de subida
        _macEscWasDown = down;
    }

    IReadOnlyList<RecentEntry> GetRecents() => _config.Recents
        .Select(r =>
        {
            if (r.IsLive && (r.Name.Length == 0 || r.ImageUrl == null))
            {
                var live = _live.Resolve(r.Id) ?? _channels.FirstOrDefault(c => c.PlayCode == r.Id);
                if (live != null) return r with { Name = live.Name, Number = (int)live.Number, ImageUrl = live.LogoUrl };
            }
            return r;
        })
        .Where(r => r.Name.Length > 0)
        .ToList();

    void OnRecentOpened(RecentEntry r)
    {
        if (!r.IsLive) { OpenVod(r.Id); return; }
        var ch = _live.Resolve(r.Id) ?? _channels.FirstOrDefault(c => c.PlayCode == r.Id) ?? _futbol.OnAir.FirstOrDefault(c => c.PlayCode == r.Id);
        if (ch == null) return;
        GoToTab(TabLive, autoPlay: false);
        Play(ch);
    }

    void OnRecentRemoved(RecentEntry r) { _config.RemoveRecent(r); _config.Save(); _inicio.Refresh(); }
    void OnLiveSectionRequested(string name) => GoToTab(TabLive, autoPlay: true);

    void OnSectionRequested(string section)
    {
        var key = section switch
        {
            "Películas" => "peliculas", "Series" => "series", "Kids" => "kids", "Anime" => "anime",
            "Destacados" => "destacados", "Explorar" => "explorar", "Favoritos" => "favoritos", _ => "inicio",
        };
        GoToTab(key, autoPlay: true);
    }

    void OnLiveFullscreenRequested() => SetFullscreen(true, osFullscreen: true);
    void OnLiveVolumeChanged(int v) { _vlc.Player.Volume = v; _live.SetVolume(v); }

    void OnFutbolStopRequested()
    {
        _vlc.Player.Stop();
        SetLoading(false);
        _current = null;
        _futbolView.ClearNowPlaying();
        Rail.Background = XtTheme.SurfaceBrush;
    }

    void OnVideoHostPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != BoundsProperty) return;
        // En Mac, reencajar *en caliente* al redimensionar: manda PORTADO pero, si el padre
        // es más chico, el Grid encoge el VideoView manteniendo su AspectRatio y el marco
        // ARGB (absoluto, no estira) hace "zoom" con aire azul alrededor — desktop o app.
        Dispatcher.UIThread.Post(() =>
        {
            if (!OperatingSystem.IsMacOS()) { if (Fullscreen) ApplyScale(_scale); return; }
            FitMacVideoView(Fullscreen ? _scale : "Ajustar");
            FitFrameImage(Fullscreen ? _scale : "Ajustar");
            FitMacVideoWindow();
        }, DispatcherPriority.Render);
    }

    long GetVodLength() => _vodTitle == null ? 0 : VodLength;
    void OnRemoteSeek(long ms) => Dispatcher.UIThread.Post(() =>
    {
        if (_vodTitle == null) return;
        DoSeek(ms);
        DispatcherTimer.RunOnce(_nowPlaying.Refresh, TimeSpan.FromSeconds(1.5));
    });

    void OnRemoteStep(int delta) => Dispatcher.UIThread.Post(() => {
        if (_vodTitle != null) { if (delta > 0 && _nextEpisode != null) OnFsNextEpisode(null, new()); else if (delta < 0 && _prevEpisode != null) OnFsPrevEpisode(null, new()); }
        else if (_current != null) ActiveChannelView.StepChannel(delta);
    });

    void OnPlayerPlaying(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        _videoReady = true;
        SetLoading(false);

        if (OperatingSystem.IsMacOS())
        {
            for (var i = 0; i < 5; i++)
                DispatcherTimer.RunOnce(() => { SyncOverlay(); FitMacVideoWindow(); }, TimeSpan.FromMilliseconds(100 * (i + 1)));
        }

        // Diagnóstico con LORVOLIN_VID_DEBUG: guarda en disco un snapshot de lo que pinta VLC.
        if (OperatingSystem.IsMacOS())
        {
            var dbg = Environment.GetEnvironmentVariable("LORVOLIN_VID_DEBUG");
            if (dbg is { Length: > 0 })
                DispatcherTimer.RunOnce(() =>
                {
                    var path = Path.Combine(Path.GetTempPath(), $"lorvolin_snap_{DateTime.Now:HHmmss}.png");
                    var ok = _vlc != null && _vlc.Snapshot(path);
                    Console.WriteLine($"[vlc] snapshot={ok} → {path}");
                }, TimeSpan.FromMilliseconds(6000));
        }

        ActiveChannelView.SetQualityText(ActiveChannelView.QualityLabel + " · 1080p");

        // El evento del VLC a veces tarda o no llega en Mac — reintentar a mano: si llegó un vout y el
        // tiempo avanza, ya se ve video.
        var started = _vlc.Player.Time;
        foreach (var after in new[] { 2, 4, 6, 8, 12 })
            DispatcherTimer.RunOnce(() =>
            {
                if (_videoReady || _vlc.Player.VoutCount == 0 || _vlc.Player.Time <= Math.Max(started, 0)) return;
                _videoReady = true;
                SetLoading(false);
            }, TimeSpan.FromSeconds(after));
    });

    void OnPlayerEndReached(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (_vodTitle == null) ReconnectUltra("fin del stream");  // en vivo no debería acabar: reconectar
        else OnVodEnded();
    });

    void OnPlayerError(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        Console.WriteLine($"[vlc] error de reproducción (vod={_vodTitle ?? "-"}, t={_vlc.Player.Time} ms, len={_vlc.Player.Length} ms)");

        // En vivo, intentar reconectar y seguir.
        if (_vodTitle == null && ReconnectUltra("error")) return;

        // Si no se pudo, olvidar los orígenes externos del relay y enviar los logs.
        _relay.ForgetAllExternal();
        LogShipper.ShipSoon("error de reproducción");
        SetLoading(false);
        ActiveChannelView.SetQualityText("No se pudo reproducir — revisa la conexión");
    });

    void OnPlayerVout(object? sender, MediaPlayerVoutEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        Console.WriteLine($"[vlc] salidas de video: {e.Count}");
        if (e.Count > 0 && OperatingSystem.IsMacOS())
        {
            // Tras abrir el marco, sembrar el render (frame sin título: no cucarda, y el video solo lo
            // pinta el marco).
            if (TopLevel.GetTopLevel(this) is MainWindow mw) mw.NudgeSize();
        }
        if (e.Count > 0)
        {
            _videoReady = true;
            SetLoading(false);
            // Leer la qualité real ~1.5s después de que arranca el render (el códec/ancho se cargan
            // un instante tras aparecer el primer frame).
            DispatcherTimer.RunOnce(() =>
            {
                UpdateLiveQuality();
                RefreshTrackButtons();   // idiomas desconocidos sobre el stream que ya está sonando
            }, TimeSpan.FromSeconds(1.5));
        }
    });

    void OnPlayerBuffering(object? sender, MediaPlayerBufferingEventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        // Correr carrera con VideoOut es un clavo: a veces `Playing` llega antes de que haya salida
        // de video, y ahí el evento del vout se pierde y se queda en la animación. La prueba
        // confiable es que VLC tenga toda su cache — y si para entonces ya hay salida de video,
        // el video está andando.
        if (!_videoReady && e.Cache >= 100f && _vlc.Player.VoutCount > 0)
            _videoReady = true;

        if (_videoReady) SetLoading(e.Cache < 100f);
    });

    void OnSpeedTimerTick(object? sender, EventArgs e) => UpdateSpeed();

    void OnStallTimerTick(object? sender, EventArgs e) => CheckUltraStall();

    void OnFsInfoChanged() => Dispatcher.UIThread.Post(UpdateFsInfo);
    void OnFutbolRefreshTick(object? sender, EventArgs e) => RefreshFutbolAsync();
}
