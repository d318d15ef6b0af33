using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using LorvoLin.Core;

namespace LorvoLin.App;

/// <summary>Envuelve LibVLC/MediaPlayer: reproduce una URL en el view de vídeo dado.
/// Cambio de URL = STOP CONFIRMADO + PLAY (el "retune" fiable de VLC).</summary>
public sealed class VlcPlayer : IDisposable
{
    /// <summary>La instancia LibVLC pre-creada a nivel de proceso,
    /// lista cuando el usuario entra a ver: el player propio se crea al instante.</summary>
    public static Task<LibVLC>? Warm { get; private set; }
    private int _logCount; // Log llega en rachas en hilos de VLC: recortado

    public static void StartWarm() => Warm ??= Task.Run(CreateLibVlc);

    private static LibVLC CreateLibVlc()
    {
        InitializeCore();
        return new LibVLC();
    }

    // En macOS, si la app trae su propio libvlc en "lib", se usa ese junto con sus "plugins".
    public static void InitializeCore()
    {
        var libDir = Path.Combine(AppContext.BaseDirectory, "lib");
        if (OperatingSystem.IsMacOS() && File.Exists(Path.Combine(libDir, "libvlc.dylib")))
        {
            setenv("VLC_PLUGIN_PATH", Path.Combine(AppContext.BaseDirectory, "plugins"), 1);
            LibVLCSharp.Shared.Core.Initialize(libDir);
        }
        else
        {
            LibVLCSharp.Shared.Core.Initialize(null);
        }
    }

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libvlc", CharSet = CharSet.Ansi)]
    private static extern int libvlc_video_take_snapshot(nint player, uint num, string filepath, uint width, uint height);

    public LibVLC LibVlc { get; }
    public MediaPlayer Player { get; }
    public MacFramePlayer? Frames { get; } // solo en macOS

    public VlcPlayer()
    {
        LibVlc = (Warm ?? Task.Run(CreateLibVlc)).GetAwaiter().GetResult();
        var dbg = Environment.GetEnvironmentVariable("LORVOLIN_VLC_DEBUG");
        var debug = !string.IsNullOrEmpty(dbg);
        // VLC publica su log entero también en release:
        // a producción solo errores, con tope, para que un bucle de reintentos no peine el stdout
        LibVlc.Log += (_, e) =>
        {
            if (!debug && e.Level < LogLevel.Error) return;
            if (!debug && Interlocked.Increment(ref _logCount) > 300) return;
            Console.WriteLine($"[vlc] {e.Module}: {e.Message}");
        };
        Player = new(LibVlc) { EnableKeyInput = false, EnableMouseInput = false };
        if (OperatingSystem.IsMacOS()) Frames = new MacFramePlayer(Player);

        // STOP CONFIRMADO + PLAY: el siguiente medio se lanza solo cuando Stopped confirma
        // que la reproducción anterior terminó. Lo pendiente se toma al ejecutarse en el hilo de UI,
        // así un Play o PlayVod que llegue antes lo reemplaza.
        Player.Stopped += (_, _) =>
        {
            Console.WriteLine("[play] Stopped confirmado");
            Dispatcher.UIThread.Post(() =>
            {
                var vod = _pendingVod; _pendingVod = null;
                var next = _pendingUrl; _pendingUrl = null;
                if (vod is { } v) PlayVodNow(v.Url, v.StartMs);
                else if (next is not null) PlayNow(next);
            });
        };
    }

    private string? _pendingUrl;
    private (string Url, long StartMs)? _pendingVod;

    public void Play(string url)
    {
        // lo último pedido gana: lo que quedara pendiente ya no se lanza
        _pendingVod = null; _pendingUrl = null;
        // cambio de canal en caliente: Stop y, al confirmarse, Play (ver Stopped)
        if (Player.IsPlaying || Player.State is VLCState.Opening or VLCState.Buffering or VLCState.Paused)
        {
            _pendingUrl = url;
            var sw = Stopwatch.StartNew();
            Console.WriteLine($"[play] cambio de canal: Stop (estado {Player.State})");
            Player.Stop();
            Console.WriteLine($"[play] Stop() volvió en {sw.ElapsedMilliseconds} ms");
        }
        else PlayNow(url);
    }

    private void PlayNow(string url)
    {
        Console.WriteLine($"[play] abrir en vivo");
        using var media = new Media(LibVlc, Hosts.Url(url), FromType.FromLocation);
        media.AddOption(":network-caching=1500");
        Player.Play(media);
    }

    private void PlayVodNow(string url, long startMs)
    {
        using var media = new Media(LibVlc, Hosts.Url(url), FromType.FromLocation);
        media.AddOption(":network-caching=3000");
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            media.AddOption(":avcodec-hw=none"); // sin aceleración por hardware
        }
        // start-time en SEGUNDOS con decimales y punto como separador
        if (startMs > 0) media.AddOption($":start-time={startMs / 1000.0:0.###}".Replace(',', '.'));
        Player.Play(media);
    }

    public void PlayVod(string url, long startMs = 0)
    {
        _pendingVod = null; _pendingUrl = null;
        if (Player.IsPlaying || Player.State is VLCState.Opening or VLCState.Buffering or VLCState.Paused)
        {
            _pendingVod = (url, startMs);
            Player.Stop();
        }
        else PlayVodNow(url, startMs);
    }

    public bool Snapshot(string path)
    {
        try { return libvlc_video_take_snapshot(Player.NativeReference, 0, path, 0, 0) == 0; }
        catch (Exception e) { Console.WriteLine("[vlc] snapshot: " + e.Message); return false; }
    }

    public void Dispose()
    {
        Player.Stop();
        Player.Dispose();
        // La instancia pre-creada es del proceso: la siguen usando los players que vengan.
        if (Warm is not { IsCompletedSuccessfully: true } warm || warm.Result != LibVlc) LibVlc.Dispose();
    }
}
