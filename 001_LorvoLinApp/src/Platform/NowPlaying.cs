using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace LorvoLin.App.Platform;

/// <summary>
/// System now-playing / media keys for the desktop app:
///  - macOS: MPNowPlayingInfoCenter + MPRemoteCommandCenter through the
///    libNowPlayingShim.dylib C bridge.
///  - Windows: System Media Transport Controls (SMTC) — the native panel
///    with art/title/play-pause/next/prev and media keys. SMTC must be
///    driven from the UI thread, so the first window calls AttachWindow
///    once the HWND exists.
/// Driven by VLC's player state both ways. The command callback delegate is
/// kept in a field so the native side never calls a collected delegate.
/// </summary>
public sealed class NowPlaying : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CommandCallback(int command, double value);

    private const string Lib = "libNowPlayingShim.dylib";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void np_update(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string title,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? artist,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? album,
        double duration, double elapsed, double rate, int isLive,
        byte[]? artwork, int artworkLength);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void np_clear();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void np_register(CommandCallback callback);

    private readonly MediaPlayer _player;
    private readonly CommandCallback _callback;
    private readonly bool _enabled;
    private string? _subtitle;
    private byte[]? _artwork;
    private bool _vod;

    /// <summary>VOD duration fallback (ms) used when VLC reports no length.</summary>
    public Func<long>? VodDurationMs { get; set; }

    /// <summary>Remote seek request, in ms. Raised only for VODs.</summary>
    public event Action<long>? SeekRequested;

    /// <summary>Next (+1) / previous (-1) requested from the system controls.</summary>
    public event Action<int>? Skip;

#if WINDOWS
    private WindowsMediaControls? _win;
#endif

    /// <summary>Nothing is published until a title is set.</summary>
    private string _title = "";

    public NowPlaying(MediaPlayer player)
    {
        _player = player;
        _callback = OnCommand;
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                np_register(_callback);
                _enabled = true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Console.WriteLine("[nowplaying] desactivado: " + ex.Message);
                return;
            }
        }
        else if (!OperatingSystem.IsWindows())
        {
            return;
        }

        _player.Playing += (_, _) => Publish();
        _player.Paused += (_, _) => Publish();
        _player.LengthChanged += (_, _) => Publish();
        _player.SeekableChanged += (_, _) => Publish();
        _player.Stopped += (_, _) => Clear();
        _player.EndReached += (_, _) => Clear();
    }

    /// <summary>Attaches the Windows surface to the main HWND (no-op on
    /// other platforms / repeated calls).</summary>
    public void AttachWindow(IntPtr hwnd)
    {
        try
        {
#if WINDOWS
            if (!OperatingSystem.IsWindows() || _win != null || hwnd == IntPtr.Zero) return;
            var win = new WindowsMediaControls(OnCommand);
            win.Init(hwnd);
            if (win.Active)
            {
                _win = win;
                Refresh();
            }
#endif
        }
        catch (Exception ex)
        {
            Console.WriteLine("[nowplaying] SMTC: " + ex.Message);
        }
    }

    private void Clear()
    {
        if (_enabled) np_clear();
#if WINDOWS
        try { _win?.Clear(); } catch { }
#endif
    }

    public void SetItem(string title, string? subtitle = null, byte[]? artwork = null,
                        bool vod = false)
    {
        _vod = vod;
        _title = title;
        _subtitle = subtitle;
        _artwork = artwork;
        if (_player.State is VLCState.Playing or VLCState.Paused) Publish();
    }

    /// <summary>Re-publish the current image/duration (art decode can land
    /// after play start, and Length arrives asynchronously).</summary>
    public void Refresh()
    {
        if (_player.State is VLCState.Playing or VLCState.Paused) Publish();
    }

    private void Publish()
    {
        bool winActive = false;
#if WINDOWS
        winActive = _win != null; // written from the UI thread, read here
#endif
        if (!_enabled && !winActive) return;
        var title = _title;           // snapshot
        if (string.IsNullOrEmpty(title)) return;
        try
        {
            long len = _player.Length;
            if (_vod && len <= 0 && VodDurationMs is { } f)
                len = f();
            long time = _player.Time;
            double duration = len > 0 ? len / 1000.0 : 0;
            double elapsed = time > 0 ? time / 1000.0 : 0;
            double rate = _player.IsPlaying ? _player.Rate : 0;
            byte[]? art = _artwork;
            if (_enabled)
                np_update(title, _subtitle, "LorvoLin", duration, elapsed, rate,
                          _vod ? 0 : 1, art, art?.Length ?? 0);
#if WINDOWS
            _win?.Update(title, _subtitle, "LorvoLin", !_vod, _player.IsPlaying, duration, elapsed, art);
#endif
        }
        catch (Exception ex)
        {
            Console.WriteLine("[nowplaying] publish: " + ex.Message);
        }
    }

    // Invoked from the native shim or the SMTC surface.
    private void OnCommand(int command, double value)
    {
        try
        {
            switch (command)
            {
                case 0: // Play
                    // Resume a paused player instead of restarting it.
                    if (_player.State == VLCState.Paused) _player.SetPause(false);
                    else if (!_player.IsPlaying) _player.Play();
                    break;
                case 1: // Pause
                    _player.SetPause(true);
                    break;
                case 2: // Toggle
                    _player.Pause();
                    break;
                case 4: Skip?.Invoke(+1); break;
                case 5: Skip?.Invoke(-1); break;
                case 100 when _vod:
                    // Seek when the player says it can, or when a fallback
                    // duration is known.
                    if (_player.IsSeekable || (VodDurationMs?.Invoke() ?? 0) > 0)
                        SeekRequested?.Invoke((long)(value * 1000));
                    break;
                case 3: // Stop
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[nowplaying] comando {command}: {ex.Message}");
        }
    }

    public void Dispose() => Clear();
}
