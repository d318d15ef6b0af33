using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LorvoLin.App.Services;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Avalonia;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>Mac presentation options (hide the menu bar and the Dock) in fullscreen.</summary>
    private static void MacPresentation(bool hide)
    {
        try
        {
            // NSApplicationPresentationOption: HideDock 2 + HideMenuBar 8 = 10 in fullscreen, default 0 otherwise.
            MsgSendUlong(MsgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication")),
                         sel_registerName("setPresentationOptions:"), (ulong)(hide ? 10 : 0));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[nav] presentationOptions: {ex.Message}");
        }
    }

    private void SetOsFullscreen(Window window, bool on)
    {
        if (on == _osFullscreen)
        {
            return;
        }

        _osFullscreen = on;
        if (OperatingSystem.IsMacOS())
        {
            // Native fullscreen on its own Space. The very first time it animates for about 1 s plus a
            // about 500 ms grace pause; later ones are almost immediate, so no manual resizing is needed.
            MacFullscreen(window, on);
        }
        else
        {
            if (on)
            {
                _stateBeforeFullscreen = window.WindowState == WindowState.FullScreen ? WindowState.Normal : window.WindowState;
            }

            window.WindowState = on ? WindowState.FullScreen : _stateBeforeFullscreen;
        }

        FsOsIcon.Data = on ? ExitFsGeo : EnterFsGeo;
        ToolTip.SetTip(FsOsButton, on ? "Salir de pantalla completa (Esc)" : "Pantalla completa (Ctrl+F)");
        SyncOverlay();
        // Focus on a visible control (not the video surface) so the space bar and the arrows work
        // right away, and show the player bar (auto hides after a few seconds).
        ShowFsControls();
        int[] kicks = { 300, 700, 1200 };
        for (int i = 0; i < kicks.Length; i++)
        {
            int ms = kicks[i];
            DispatcherTimer.RunOnce(() =>
            {
                if (!on && ms == 300)
                {
                    // Second size change: after restoring from fullscreen Windows does not always
                    // redraw the player controls until the window is resized.
                    if (window is MainWindow mw)
                    {
                        mw.NudgeSize();
                    }
                }

                SyncOverlay();
                if (!OperatingSystem.IsMacOS())
                {
                    RefreshScale();
                }
                FocusPlayerControls();
            }, TimeSpan.FromMilliseconds(ms));
        }
    }

    /// <summary>Brings the fullscreen layer back on top of the main window.</summary>
    private void RaiseOverlay()
    {
        SyncOverlay();
        if (TopLevel.GetTopLevel(MainUi) is Window overlay && TopLevel.GetTopLevel(this) is Window main && overlay != main)
        {
            // Always bring it to the front, even if it was hidden "by mistake".
            if (!overlay.IsVisible)
            {
                overlay.Show(main);
            }

            if (OperatingSystem.IsMacOS())
            {
                AttachMacChild(main, overlay);
            }

            main.Activate();
            overlay.Activate();
        }
    }

    /// <summary>Gives focus to the player controls when in fullscreen (without stealing it from text inputs).</summary>
    private void FocusPlayerControls()
    {
        if (!_fullscreen)
        {
            return;
        }

        if (TopLevel.GetTopLevel(FsControls) is Window overlay)
        {
            overlay.Activate();
        }

        FsOsButton.Focus();
    }

    private void OnFsOsToggle(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        if (_pip)
        {
            ExitPip();
            return;
        }

        // Outside the VOD detail, leaving the OS fullscreen also leaves the in-app one.
        if (_vodTitle == null && _osFullscreen)
        {
            SetFullscreen(false, true);
            return;
        }

        SetOsFullscreen(window, !_osFullscreen);
    }

    /// <summary>Escape goes back one step: first the OS fullscreen, then the custom one.</summary>
    private void OnEscape()
    {
        long now = Environment.TickCount64;
        if (now - _lastEscAt < 400)
        {
            return; // dedup: the window hook and the layer handler can both fire
        }
        _lastEscAt = now;
        if (_pip)
        {
            ExitPip();
            return;
        }

        if (_episodesOpen)
        {
            CloseEpisodesPanel(true);
            return;
        }

        if (!LeaveOsFullscreenOnly())
        {
            SetFullscreen(false, true);
        }
    }

    /// <summary>Leaves only the OS fullscreen and shows the VOD cover again; false when it does not apply.</summary>
    private bool LeaveOsFullscreenOnly()
    {
        if (_vodTitle == null || !_osFullscreen || TopLevel.GetTopLevel(this) is not Window window)
        {
            return false;
        }

        SetOsFullscreen(window, false);
        return true;
    }

    /// <summary>
    /// macOS native fullscreen: animates on its own Space (about 1 s plus a grace pause the first
    /// time, later ones are almost immediate) and then resizes everything by itself. On exit it
    /// restores the size and position it had before.
    /// </summary>
    private void MacFullscreen(Window window, bool on)
    {
        if (on)
        {
            _macPos = window.Position;
            _macSize = new Size(window.Width, window.Height);
            _macState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : window.WindowState;
            Screen? screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
            if (screen == null)
            {
                return;
            }

            double scale = screen.Scaling;
            // ORDER: hide the Dock and menu bar BEFORE entering, so that native fullscreen takes
            // the physical screen height and there is no black band at the top where the menu bar was.
            MacPresentation(true);
            window.WindowState = WindowState.Normal;
            window.SystemDecorations = SystemDecorations.None;
            bool toggled = false;
            Apply();
            DispatcherTimer.RunOnce(Apply, TimeSpan.FromMilliseconds(250));
            window.Activate();

            void Apply()
            {
                // IMPORTANT: never activate the app. Tahoe cancels a fullscreen transition that
                // starts while another application is focused ("already completed" error); clicking
                // the player is what makes the button work.
                IntPtr ns = NsWindowOf(window);
                IntPtr styleSel = sel_registerName("setStyleMask:");
                IntPtr frameSel = sel_registerName("setFrame:display:");
                IntPtr toggleSel = sel_registerName("toggleFullScreen:");
                MsgSendLong(ns, styleSel, 1 << 14);     // borderless
                MsgSendLong(ns, styleSel, (1 << 14) | (1 << 0));  // back to titled so the Space keeps its rounded corners
                MsgSendSetRectDisplay(ns, frameSel, new CGRect { X = screen.Bounds.X / scale, Y = screen.Bounds.Y / scale,
                                                     W = screen.Bounds.Width / scale, H = screen.Bounds.Height / scale }, true);
                // toggleFullScreen: alterna; solo la primera pasada lo envía, la segunda no lo deshace.
                if (!toggled) { toggled = true; MsgSendUlong(ns, toggleSel, (ulong)ns); }
            }
        }
        else
        {
            MacPresentation(false);  // bring the menu bar and the Dock back right away
            window.SystemDecorations = SystemDecorations.Full;
            window.WindowState = WindowState.Normal;
            window.Width = _macSize.Width;
            window.Height = _macSize.Height;
            window.Position = _macPos;
            if (_macState != WindowState.Normal)
            {
                WindowState state = _macState;
                DispatcherTimer.RunOnce(() => window.WindowState = state, TimeSpan.FromMilliseconds(200));
            }
        }

        DispatcherTimer.RunOnce(SyncOverlay, TimeSpan.FromMilliseconds(600));
    }

    /// <summary>
    /// In-app fullscreen only: NEVER touches the window. On macOS leaving the native OS fullscreen
    /// restores the window AFTER this event, so the customary "fix" (WindowState=FullScreen) was
    /// toggling the native fullscreen again and leaving a newly opened window in the 0,0 corner,
    /// black and frozen.
    /// </summary>
    public void OnWindowStateChanged(WindowState state)
    {
        Console.WriteLine($"[nav] window state {state} (fs={_fullscreen})");
        if (_osFullscreen && state != WindowState.FullScreen && !OperatingSystem.IsMacOS())
        {
            // On Windows the frame was already removed and nothing restores the window: leave the
            // in-app fullscreen from the MAIN window so the two layers can never end up temporarily
            // inverted.
            if (_vodTitle != null)
            {
                _osFullscreen = false;
                FsOsIcon.Data = EnterFsGeo;
            }
            else
            {
                SetFullscreen(false, true);
            }
        }

        SyncOverlay();
    }

    /// <summary>Escape goes back one step (the window key is HandledEventsToo): first the fullscreen.</summary>
    private void HookEscape(TopLevel? top)
    {
        if (top == null || !_escHooked.Add(top))
        {
            return;
        }

        // Two hooks with different strategies: the Esc one in the tunnel and bubble phases and the space/arrows one
        // in the tunnel phase, always HandledEventsToo. The main window never hosts the VideoView, so shortcuts were lost.
        top.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || !_fullscreen)
            {
                return;
            }

            e.Handled = true;
            OnEscape();
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);

        top.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (!_fullscreen || IsTyping(e))
            {
                return;
            }

            Key key = e.Key;
            if (key != Key.Space && key != Key.Left && key != Key.Up && key != Key.Right && key != Key.Down)
            {
                return;
            }

            // Space and the arrows: swallow them, and ignore auto repeat of the space (a held key fired playpause
            // repeatedly and after releasing the free running channel the channel remembered as paused,
            // with VLC still playing).
            e.Handled = true;
            if (e.Key == Key.Space && _spaceDown)
            {
                return;
            }
            if (e.Key == Key.Space)
            {
                _spaceDown = true;
            }

            HandleKey(e.Key);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        top.AddHandler(InputElement.KeyUpEvent, (_, e) =>
        {
            if (e.Key != Key.Space)
            {
                return;
            }

            _spaceDown = false;
            if (_fullscreen && !IsTyping(e))
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void StartUpdateChecks()
    {
        _updateTimer.Tick += (_, _) => _ = CheckUpdateAsync(false);
        _updateTimer.Start();
        DispatcherTimer.RunOnce(() => _ = CheckUpdateAsync(true), TimeSpan.FromSeconds(5));
    }

    /// <summary>On the UI thread: shows the update banner if the server has a version newer than this one.</summary>
    private async Task CheckUpdateAsync(bool force)
    {
        if (_pendingRelease != null)
        {
            return;
        }

        Updater.Release? release = await _updater.CheckAsync(force);
        if (release == null)
        {
            return;
        }

        Console.WriteLine($"[update] disponible {release.VersionName} (instalada {Updater.Installed})");
        Dispatcher.UIThread.Post(() => ShowUpdate(release));
    }

    private void ShowUpdate(Updater.Release release)
    {
        _pendingRelease = release;
        UpdateTitle.Text = "Nueva versión " + release.VersionName + " disponible";
        UpdateNotes.Text = release.Notes;
        UpdateNotes.IsVisible = release.Notes.Length > 0;
        UpdateLater.IsVisible = !release.Mandatory;
        UpdateProgress.IsVisible = false;
        UpdateStatus.IsVisible = Updater.InstallRoot == null;
        UpdateStatus.Text = "Copia de desarrollo: descarga la nueva versión manualmente.";
        UpdateNow.IsEnabled = Updater.InstallRoot != null;
        UpdateButtons.IsVisible = true;
        UpdateCard.IsVisible = true;
    }

    private void OnUpdateLater(object? sender, RoutedEventArgs e)
    {
        UpdateCard.IsVisible = false;
        _pendingRelease = null;
    }

    private async void OnUpdateNow(object? sender, RoutedEventArgs e)
    {
        Updater.Release? release = _pendingRelease;
        if (release == null)
        {
            return;
        }

        UpdateButtons.IsVisible = false;
        UpdateProgress.IsVisible = true;
        UpdateProgress.Value = 0;
        UpdateStatus.IsVisible = true;
        UpdateStatus.Text = "Descargando…";
        try
        {
            var progress = new Progress<double>(v =>
            {
                UpdateProgress.Value = v;
                UpdateStatus.Text = $"Descargando… {v:P0}";
            });
            await _updater.InstallAsync(release, progress);
            UpdateStatus.Text = "Instalando: LorvoLin se cerrará y volverá a abrirse.";
            SaveVodPosition();
            _config.Save();
            await Task.Delay(800);
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[update] falló: {ex}");
            UpdateProgress.IsVisible = false;
            UpdateStatus.Text = "No se pudo actualizar: " + ex.Message;
            UpdateButtons.IsVisible = true;
            UpdateNow.Content = "Reintentar";
        }
    }

    public void OnWindowOpened()
    {
        StartUpdateChecks();
        StartAccountWatch();
        if (OperatingSystem.IsWindows())
        {
            // Lower priority than audio and video: it keeps Windows from pausing the app,
            // but does not compete with playback.
            Dispatcher.UIThread.Post(UpdateShield, DispatcherPriority.Background);
        }

        // Re-raise the fullscreen layer at the start, when the window already exists (above the main window).
        foreach (int ms in new[] { 300, 900, 1800 })
        {
            DispatcherTimer.RunOnce(RaiseOverlay, TimeSpan.FromMilliseconds(ms));
        }

        HookEscape(TopLevel.GetTopLevel(this));

        VideoView? videoView = null;
        DispatcherTimer.RunOnce(() => LogSurface(videoView), TimeSpan.FromSeconds(1));
        videoView = this.FindControl<VideoView>("PlayerView");
        Dispatcher.UIThread.Post(() => LogSurface(videoView), DispatcherPriority.Background);

        if (OperatingSystem.IsMacOS())
        {
            MacFramePlayer? frames = _vlc.Frames;
            if (frames != null)
            {
                StartFramePaint(frames);
            }
        }

        // DEBUG (LORVOLIN_VID_DEBUG): zaps through live channels every 12 s and logs what playback
        // does, to catch the hidden video while the app looks fine. Via env code, not a CLI arg (CLI breaks the bundle).
        if (Environment.GetEnvironmentVariable("LORVOLIN_VID_DEBUG") is { Length: > 0 })
        {
            DispatcherTimer.RunOnce(ZapDebug, TimeSpan.FromSeconds(3.5));
            int zap = 0;
            var zapTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            zapTimer.Tick += (_, _) =>
            {
                var live = _channels.Take(20).ToArray();
                if (live.Length == 0 || ++zap > 40)
                {
                    zapTimer.Stop();
                    return;
                }

                Play(live[zap % live.Length]);
            };
            zapTimer.Start();
        }
    }

    /// <summary>Diagnostic: size and native handle of the video surface, and VLC's video outputs.</summary>
    private void LogSurface(VideoView? view)
    {
        if (view == null)
        {
            Console.WriteLine("[vid] sin superficie de video");
            return;
        }

        var handle = PlatformHandleField?.GetValue(view) as IPlatformHandle;
        Console.WriteLine($"[vid] superficie {view.Bounds.Width:0}×{view.Bounds.Height:0} " +
                          $"handle={handle?.HandleDescriptor ?? "-"} vout={_vlc.Player.VoutCount}");
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Windows: while something plays, the system neither sleeps nor turns the display off; checked every minute.</summary>
    private void UpdateShield()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;
        SetThreadExecutionState(_vlc.Player.IsPlaying ? Continuous | SystemRequired | DisplayRequired : Continuous);
        DispatcherTimer.RunOnce(UpdateShield, TimeSpan.FromMinutes(1));
    }

    /// <summary>LORVOLIN_VID_DEBUG: logs the player state every few seconds while the zap runs.</summary>
    private void ZapDebug()
    {
        MediaPlayer p = _vlc.Player;
        Console.WriteLine($"[zap] {_current?.PlayCode ?? "-"} estado={p.State} vout={p.VoutCount} t={p.Time} ms video={_videoReady}");
        DispatcherTimer.RunOnce(ZapDebug, TimeSpan.FromSeconds(3.5));
    }

    /// <summary>
    /// A dormant player must not keep a stale frame from another channel visible: stops the player
    /// and hides the CPU frame image with its source reset.
    /// </summary>
    private void ClearStaleVideo()
    {
        try
        {
            _vlc.Player.Stop();
        }
        catch
        {
            // Nothing to clear if the player was already disposed.
        }
        if (_frameImage != null)
        {
            _frameImage.IsVisible = false;
            _frameImage.Source = null;
        }
    }

    /// <summary>macOS: paints the CPU frames delivered by the frame player.</summary>
    private void StartFramePaint(MacFramePlayer frames)
    {
        if (PlayerView.Content is not Panel panel)
        {
            return;
        }

        var img = new Image { Stretch = Stretch.Uniform, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Insert(0, img);
        _frameImage = img;

        var bmps = new WriteableBitmap?[2];
        int cur = 0, pending = 0;
        long painted = 0;
        byte[]? latest = null;
        int lw = 0, lh = 0, ls = 0;
        var gate = new object();
        frames.FrameReady += (ptr, w, h, stride) =>
        {
            // LibVLC recycles its decode buffers, so copy the frame out before anything else.
            lock (gate)
            {
                int needed = stride * h;
                if (latest == null || latest.Length != needed)
                {
                    latest = new byte[needed];
                }

                Marshal.Copy(ptr, latest, 0, needed);
                lw = w;
                lh = h;
                ls = stride;
            }

            if (Interlocked.Exchange(ref pending, 1) == 1)
            {
                // A paint is already queued; it picks up this frame without taking the 4K copy again.
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    int back;
                    WriteableBitmap? bmp;
                    lock (gate)
                    {
                        Volatile.Write(ref pending, 0);
                        if (latest == null)
                        {
                            return;
                        }

                        back = cur ^ 1;
                        bmp = bmps[back];
                        if (bmp == null || bmp.PixelSize.Width != lw || bmp.PixelSize.Height != lh)
                        {
                            bmp?.Dispose();
                            bmp = bmps[back] = new WriteableBitmap(new PixelSize(lw, lh), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
                            if (!img.IsVisible)
                            {
                                Console.WriteLine($"[vid] pintando frames CPU {lw}x{lh}");
                            }

                            img.IsVisible = true;
                        }

                        using (ILockedFramebuffer fb = bmp.Lock())
                        {
                            // When the row strides differ, copy row by row so the image is not skewed.
                            if (fb.RowBytes == ls)
                            {
                                Marshal.Copy(latest, 0, fb.Address, ls * lh);
                            }
                            else
                            {
                                for (int row = 0; row < lh; row++)
                                {
                                    Marshal.Copy(latest, row * ls, fb.Address + row * fb.RowBytes, Math.Min(ls, fb.RowBytes));
                                }
                            }
                        }

                        cur = back;
                        img.Source = bmp;
                    }
                    img.InvalidateVisual();
                    if (++painted % 300 == 0)
                    {
                        Console.WriteLine($"[vid] pintados={painted} (recibidos {frames.Frames})");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[vid] pintar: " + ex.Message);
                }
            }, DispatcherPriority.Render);
        };
    }

    /// <summary>Whether the picture in picture mode is active.</summary>
    public bool IsPip => _pip;

    private void OnFsPip(object? sender, RoutedEventArgs e)
    {
        EnterPip();
    }

    /// <summary>
    /// Enters picture in picture: leaves any fullscreen (native or frame) and shrinks the window to a small
    /// corner. Always on top and headerless, dragging moves it and the edge or corner resizes it
    /// (macOS, Linux and Windows).
    /// </summary>
    private void EnterPip()
    {
        if (_pip || !_fullscreen || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        if (_osFullscreen)
        {
            SetOsFullscreen(window, false);
            // The switch animates (a second or more); once out, close the PiP over the restored window.
            DispatcherTimer.RunOnce(EnterPip, TimeSpan.FromMilliseconds(800));
            return;
        }

        Console.WriteLine("[nav] PiP: entra");
        _pip = true;
        CloseEpisodesPanel(false);
        FsEpgHost.IsVisible = false;
        _pipPos = window.Position;
        _pipSize = new Size(window.Width, window.Height);
        _pipState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : window.WindowState;
        _pipMinW = window.MinWidth;
        _pipMinH = window.MinHeight;

        window.WindowState = WindowState.Normal;
        window.MinWidth = PipMinWidth;
        window.MinHeight = PipMinWidth * 9.0 / 16.0;
        window.SystemDecorations = SystemDecorations.None;
        // The decorations and chrome image go away over the next moments: re-measure the window and
        // the image and re-place the drag strip until they settle.
        PipSync();
        DispatcherTimer.RunOnce(PipSync, TimeSpan.FromMilliseconds(300));

        _fsTimer.Stop();
        FsControls.IsVisible = false;
        SetFsCursor(Cursor.Default);
        PipLayer.IsVisible = true;
        ShowFsControls();
    }

    /// <summary>Fits the PiP window (16:9, PipWidth wide) into the bottom right corner, always on top, and resyncs the video.</summary>
    private void PipSync()
    {
        if (!_pip || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        window.Width = PipWidth;
        window.Height = PipWidth * 9.0 / 16.0;
        if ((window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary) is { } screen)
        {
            PixelRect area = screen.WorkingArea;
            double s = screen.Scaling;
            window.Position = new PixelPoint(area.Right - (int)((window.Width + PipMargin) * s),
                                             area.Bottom - (int)((window.Height + PipMargin) * s));
        }

        SetPipOnTop(window, true);
        SyncOverlay();
    }

    /// <summary>Back to the normal window with the frame, sizes and position it had before.</summary>
    private void ExitPip()
    {
        if (!_pip || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        Console.WriteLine("[nav] PiP: sale");
        _pip = false;
        _pipDrag = PipDrag.None;
        PipLayer.IsVisible = false;
        SetPipOnTop(window, false);
        window.SystemDecorations = SystemDecorations.Full;
        window.MinWidth = _pipMinW;
        window.MinHeight = _pipMinH;
        window.Width = _pipSize.Width;
        window.Height = _pipSize.Height;
        window.Position = _pipPos;
        if (_pipState != WindowState.Normal)
        {
            WindowState state = _pipState;
            DispatcherTimer.RunOnce(() =>
            {
                window.WindowState = state;
                SyncOverlay();
            }, TimeSpan.FromMilliseconds(200));
        }

        SyncOverlay();
        // Decorations and sizes animate a moment: a second size change makes Windows redraw the controls.
        if (window is MainWindow mw)
        {
            mw.NudgeSize();
        }

        window.Activate();
        if (_fullscreen)
        {
            ShowFsControls();
            DispatcherTimer.RunOnce(FocusPlayerControls, TimeSpan.FromMilliseconds(400));
        }
    }

    /// <summary>
    /// Sets the window and the fullscreen layer to be always on top. On macOS this uses the native NSWindow level, which works
    /// after a native fullscreen exit, where AlwaysOnTop and PiP were failing.
    /// </summary>
    private void SetPipOnTop(Window window, bool on)
    {
        var overlay = TopLevel.GetTopLevel(FullscreenOverlay) as Window;
        if (!OperatingSystem.IsMacOS())
        {
            window.Topmost = on;
            if (overlay != null && overlay != window)
            {
                overlay.Topmost = on;
            }

            return;
        }

        try
        {
            IntPtr ns = NsWindowOf(window);
            IntPtr ov = overlay != null && overlay != window ? NsWindowOf(overlay) : IntPtr.Zero;
            if (ns == IntPtr.Zero)
            {
                return;
            }

            IntPtr setLevel = sel_registerName("setLevel:");
            IntPtr setBehavior = sel_registerName("setCollectionBehavior:");
            if (on)
            {
                if (_pipLevel == 0 && _pipBehavior == 0)
                {
                    _pipLevel = MsgSend(ns, sel_registerName("level"));
                    _pipBehavior = (ulong)MsgSend(ns, sel_registerName("collectionBehavior"));
                }

                MsgSendLong(ns, setLevel, 3);        // floating window level
                MsgSendUlong(ns, setBehavior, 257);  // all Spaces + fullscreen auxiliary
                if (ov != IntPtr.Zero)
                {
                    MsgSendLong(ov, setLevel, 4);
                    MsgSendUlong(ov, setBehavior, 257);
                }
            }
            else
            {
                MsgSendLong(ns, setLevel, _pipLevel);
                MsgSendUlong(ns, setBehavior, _pipBehavior);
                if (ov != IntPtr.Zero)
                {
                    MsgSendLong(ov, setLevel, _pipLevel);
                    MsgSendUlong(ov, setBehavior, _pipBehavior);
                }

                _pipLevel = 0;
                _pipBehavior = 0;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[nav] PiP nivel de ventana: " + ex.Message);
        }
    }

    private void OnPipBack(object? sender, RoutedEventArgs e)
    {
        ExitPip();
    }

    private void OnPipClose(object? sender, RoutedEventArgs e)
    {
        ExitPip();
        SetFullscreen(false, true);
    }

    private void OnPipPlayPause(object? sender, RoutedEventArgs e)
    {
        TogglePlayPause();
        DispatcherTimer.RunOnce(UpdatePipPlayIcon, TimeSpan.FromMilliseconds(200));
        ShowFsControls();
    }

    private void UpdatePipPlayIcon()
    {
        PipPlayIcon.Data = _vlc.Player.IsPlaying ? PauseGeo : PlayGeo;
    }

    /// <summary>
    /// The live and VOD progress bar is for fullscreen and the detail page; in PiP only the buttons show.
    /// </summary>
    private void ShowPipControls()
    {
        UpdatePipPlayIcon();
        PipButtons.IsVisible = true;
        _fsTimer.Stop();
        _fsTimer.Start();
    }

    /// <summary>Screen coordinates (in pixels) of a pointer event.</summary>
    private PixelPoint ScreenPoint(PointerEventArgs e)
    {
        TopLevel? top = TopLevel.GetTopLevel(PipLayer);
        return (top!).PointToScreen(e.GetPosition(top));
    }

    private void OnPipPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_pip || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        // A press on a button (expand or close) does not start a move or resize.
        if (e.Source is Visual src && src.FindAncestorOfType<Button>(true) != null)
        {
            return;
        }

        // The ResizeGrip is the little triangle at the bottom right: it resizes instead of moving.
        _pipDrag = sender == PipResizeGrip ? PipDrag.Resize : PipDrag.Move;
        _pipDragStart = ScreenPoint(e);
        _pipDragWindowPos = window.Position;
        _pipDragWidth = window.Width;
        _pipDragMoved = false;
        e.Pointer.Capture(sender as IInputElement);
        e.Handled = true;
        // A double click in the middle returns to the normal window.
        if (e.ClickCount == 2 && _pipDrag == PipDrag.Move)
        {
            _pipDrag = PipDrag.None;
            ExitPip();
        }
    }

    private void OnPipMoved(object? sender, PointerEventArgs e)
    {
        if (!_pip)
        {
            return;
        }

        ShowFsControls();
        if (_pipDrag == PipDrag.None || TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        PixelPoint now = ScreenPoint(e);
        int dx = now.X - _pipDragStart.X;
        int dy = now.Y - _pipDragStart.Y;
        // A tiny movement is a normal click: it must not move or resize by a pixel.
        if (!_pipDragMoved && Math.Abs(dx) + Math.Abs(dy) < 3)
        {
            return;
        }
        _pipDragMoved = true;
        if (_pipDrag == PipDrag.Move)
        {
            window.Position = new PixelPoint(_pipDragWindowPos.X + dx, _pipDragWindowPos.Y + dy);
        }
        else
        {
            // The cursor offset comes in pixels: divide it by the screen scale.
            double scale = window.RenderScaling;
            double w = Math.Clamp(_pipDragWidth + dx / scale, PipMinWidth, 960);
            window.Width = w;
            window.Height = w * 9.0 / 16.0;
        }
        // Repaint the video overlay on the move: after a native window drag it does not refresh by itself.
        if (this.FindControl<VideoView>("PlayerView") is { } video)
        {
            UpdateOverlayMethod?.Invoke(video, null);
        }
    }

    private void OnPipReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_pipDrag == PipDrag.None)
        {
            return;
        }

        bool wasResizing = _pipDrag == PipDrag.Resize && _pipDragMoved;
        _pipDrag = PipDrag.None;
        e.Pointer.Capture(null);
        if (wasResizing)
        {
            // A fresh sync right after the resize, when the scale has settled after the left button came back up.
            SyncOverlay();
        }
    }

}
