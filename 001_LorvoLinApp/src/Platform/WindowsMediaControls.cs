/*
 * Mirrors player state into the Windows System Media Transport Controls and turns their button and
 * seek events into integer commands for a callback: 0 play, 1 pause, 4 next, 5 previous, 100 seek
 * in seconds. Init binds the controls to a window handle. Update and Clear post their work to the
 * Avalonia UI thread, where the work re-checks state before touching the controls. WinRT
 * exceptions in these paths go to Fail, which latches a flag, logs once and tries to disable the
 * controls. After that, Init, Update and Clear return early.
 */
using Avalonia.Threading;
using Windows.Foundation;
using Windows.Media;
using Windows.Storage.Streams;

namespace LorvoLin.App.Platform;

/// <summary>
/// Windows System Media Transport Controls. Everything runs on the UI
/// thread (SMTC is STA); the WinRT event handlers and the Update/Clear
/// entry points all post there. A failed WinRT call disables the surface
/// once instead of crashing the player.
/// </summary>
internal sealed class WindowsMediaControls
{
    /// <summary>
    /// Receives (command, value) pairs. The owner decides what each code does.
    /// </summary>
    private readonly Action<int, double> _onCommand;
    private SystemMediaTransportControls? _smtc;
    /// <summary>
    /// Compared by reference, not content, so passing the same array again skips rebuilding the
    /// thumbnail stream.
    /// </summary>
    private byte[]? _lastArt;
    /// <summary>
    /// Never reset, so once Fail runs this instance stays off for good.
    /// </summary>
    private bool _failed;

    // commands match the libNowPlayingShim.dylib contract (NowPlaying.OnCommand)
    public WindowsMediaControls(Action<int, double> onCommand) => _onCommand = onCommand;

    /// <summary>
    /// Init assigns _smtc only after every setup step succeeds, so true means setup completed and
    /// nothing has failed since.
    /// </summary>
    public bool Active => _smtc != null && !_failed;

    private void Fail(string where, Exception ex)
    {
        // Only the first failure logs and disables. Later failures return here.
        if (_failed) return;
        _failed = true;
        Console.WriteLine("[nowplaying] SMTC desactivado (" + where + "): " + ex.Message);
        // Disabling may throw too. That is ignored because the surface is already marked failed.
        try { if (_smtc != null) _smtc.IsEnabled = false; } catch { }
    }

    public void Init(IntPtr hwnd)
    {
        // Repeated calls, calls after a failure, and a zero handle are all ignored.
        if (_smtc != null || _failed || hwnd == IntPtr.Zero) return;
        try
        {
            var smtc = SystemMediaTransportControlsInterop.GetForWindow(hwnd);
            smtc.IsPlayEnabled = true;
            smtc.IsPauseEnabled = true;
            smtc.IsNextEnabled = true;
            smtc.IsPreviousEnabled = true;
            // OnButton never produces the stop code, so Stop is not offered.
            smtc.IsStopEnabled = false;
            smtc.ButtonPressed += OnButton;
            smtc.PlaybackPositionChangeRequested += OnSeek;
            // Stays Closed until the first UpdateCore sets Playing or Paused.
            smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
            smtc.IsEnabled = true;
            // Assigned last, so an exception partway through leaves _smtc null and Active false.
            _smtc = smtc;
        }
        catch (Exception ex) { Fail("init", ex); }
    }

    // Raised off the UI thread; commands are posted to it.
    private void OnButton(SystemMediaTransportControls sender, SystemMediaTransportControlsButtonPressedEventArgs args)
    {
        int cmd;
        try
        {
            // Stop and any other button map to -1 and are dropped without a command.
            cmd = args.Button switch
            {
                SystemMediaTransportControlsButton.Play => 0,
                SystemMediaTransportControlsButton.Pause => 1,
                SystemMediaTransportControlsButton.Next => 4,
                SystemMediaTransportControlsButton.Previous => 5,
                _ => -1
            };
            if (cmd >= 0) Dispatcher.UIThread.Post(() => Dispatch(cmd, 0));
        }
        catch (Exception ex) { Fail("button", ex); }
    }

    private void OnSeek(SystemMediaTransportControls sender, PlaybackPositionChangeRequestedEventArgs args)
    {
        double sec;
        try
        {
            // The seconds are read on the event thread and captured by the posted lambda. For
            // example, a request for 1:30.5 becomes Dispatch(100, 90.5).
            sec = args.RequestedPlaybackPosition.TotalSeconds;
            Dispatcher.UIThread.Post(() => Dispatch(100, sec));
        }
        catch (Exception ex) { Fail("seek", ex); }
    }

    private void Dispatch(int cmd, double value)
    {
        // Callback exceptions are only logged. Unlike WinRT errors, they do not disable the
        // surface.
        try { _onCommand(cmd, value); }
        catch (Exception ex) { Console.WriteLine($"[nowplaying] SMTC comando {cmd}: {ex.Message}"); }
    }

    // live streams get no timeline
    public void Update(string title, string? artist, string? album, bool live,
                       bool playing, double durationSec, double elapsedSec,
                       byte[]? artwork)
    {
        // Active is checked again in UpdateCore on the UI thread, because Fail may run between
        // posting and executing.
        if (!Active) return;
        Dispatcher.UIThread.Post(() => UpdateCore(title, artist, album, live, playing, durationSec, elapsedSec, artwork));
    }

    private void UpdateCore(string title, string? artist, string? album, bool live,
                            bool playing, double durationSec, double elapsedSec,
                            byte[]? artwork)
    {
        var smtc = _smtc;
        if (smtc == null || _failed) return;
        try
        {
            var du = smtc.DisplayUpdater;
            du.Type = MediaPlaybackType.Music;
            du.MusicProperties.Title = title;
            du.MusicProperties.Artist = artist ?? "";
            du.MusicProperties.AlbumTitle = album;
            // Only rebuild the thumbnail stream when the artwork changes.
            if (!ReferenceEquals(artwork, _lastArt))
            {
                _lastArt = artwork;
                // A null or empty array clears the thumbnail.
                du.Thumbnail = artwork is { Length: > 0 }
                    ? RandomAccessStreamReference.CreateFromStream(new MemoryStream(artwork).AsRandomAccessStream())
                    : null;
            }
            du.Update();

            // A live item, or a duration of 0 or less, gets no timeline.
            bool hasDuration = !live && durationSec > 0;
            // Next/previous stay available for live streams too.
            smtc.IsNextEnabled = true;
            smtc.IsPreviousEnabled = true;
            smtc.PlaybackStatus = playing ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;

            // A new object is sent on every call, so without a duration the previous end and
            // position are replaced by empty values.
            var tl = new SystemMediaTransportControlsTimelineProperties();
            if (hasDuration)
            {
                var dur = TimeSpan.FromSeconds(durationSec);
                tl.StartTime = TimeSpan.Zero;
                tl.MinSeekTime = TimeSpan.Zero;
                tl.EndTime = dur;
                tl.MaxSeekTime = dur;
                // Keeps the position within range. For example, an elapsed time of 130 s with a
                // duration of 120 s is sent as 120 s.
                tl.Position = TimeSpan.FromSeconds(Math.Clamp(elapsedSec, 0, durationSec));
            }
            smtc.UpdateTimelineProperties(tl);
        }
        catch (Exception ex) { Fail("update", ex); }
    }

    public void Clear()
    {
        if (!Active) return;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var smtc = _smtc;
                if (smtc == null || _failed) return;
                smtc.PlaybackStatus = MediaPlaybackStatus.Stopped;
                smtc.DisplayUpdater.ClearAll();
                smtc.DisplayUpdater.Update();
                // Forgetting the artwork makes the next UpdateCore set the thumbnail again, even
                // for the same array.
                _lastArt = null;
            }
            catch (Exception ex) { Fail("clear", ex); }
        });
    }
}
