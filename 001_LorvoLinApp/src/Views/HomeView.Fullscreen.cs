/*
 * Runs the home view's player mode: a loading overlay shows a smoothed download speed read from
 * the relay's byte counter, and SetFullscreen swaps the main UI for a fullscreen overlay, then on
 * exit tears down VOD playback or returns to the tab that was open. The overlay controls hide on
 * their own through _fsTimer, which ShowFsControls restarts and HideFsControls stops, with
 * exceptions while the episodes panel, program guide, scale menu or picture-in-picture are active.
 * Scale modes go either to VLC's crop and aspect settings or, on macOS with a frame image, to the
 * Image's stretch and size. Keyboard and pointer input arrive through OnContentKey, HandleKey and
 * the pointer handlers. On macOS, Objective-C messages size VLC's native subview or window to
 * match the layout. SetFullscreen writes _fullscreen before it calls the helpers that read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using LorvoLin.Relay;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorvoLin.App.Controls;
using LorvoLin.App.Theme;
using LorvoLin.Core;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;
using LibVLCSharp.Shared;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using LorvoLin.App;
using LibVLCSharp.Avalonia;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    private void SetLoading(bool loading)
    {
        // The early return keeps repeated calls from resetting the speed average and the byte
        // baseline while the preloader is already showing.
        if (loading == Preloader.IsVisible)
            return;
        Preloader.IsVisible = loading;
        if (loading)
        {
            _bps = 0;
            // The baseline is the relay's current total, so the first speed sample counts only
            // bytes served after loading began.
            _lastBytes = _relay.BytesServed;
            PreloaderText.Text = "Conectando…";
            _speedTimer.Start();
        }
        else
        {
            _speedTimer.Stop();
        }
    }

    /// <summary>
    /// The rate is computed as if this runs once per _speedTimer interval. The spinner turns 36
    /// degrees per call, so ten calls make one full turn.
    /// </summary>
    private void UpdateSpeed()
    {
        if (PreloaderSpinner.RenderTransform is RotateTransform spin)
            spin.Angle = (spin.Angle + 36) % 360;
        long total = _relay.BytesServed;
        long delta = total - _lastBytes;
        _lastBytes = total;
        // When no new bytes arrived, the average is kept rather than decayed, so the text keeps
        // the last speed instead of dropping.
        if (delta > 0)
        {
            double inst = delta / _speedTimer.Interval.TotalSeconds;
            // This is an exponential average. The first nonzero sample is taken as is, and later
            // ones weigh 30%. For example, with a 0.5 s interval and 512000 new bytes, inst is
            // 1024000; if _bps was 2000000 it becomes 1400000 + 307200 = 1707200.
            _bps = _bps == 0 ? inst : _bps * 0.7 + inst * 0.3;
        }
        PreloaderText.Text = _bps == 0 ? "Conectando…" : FormatSpeed((long)_bps);
    }

    /// <summary>
    /// The threshold is checked on whole kilobytes. For example, 1707200 gives kb 1667, so the
    /// result is 1707200 / 1048576 ≈ 1.63, shown as "1.6MB/S". 500000 gives "488KB/S".
    /// </summary>
    private static string FormatSpeed(long bps)
    {
        long kb = bps / 1024;
        return kb >= 1024 ? (bps / (1024.0 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "MB/S" : $"{kb}KB/S";
    }

    private void ToggleMute()
    {
        // The new mute state is read back from the player and pushed to the live and football
        // views, so all three show the same state.
        _vlc.Player.Mute = !_vlc.Player.Mute;
        _live.SetMuted(_vlc.Player.Mute);
        _futbolView.SetMuted(_vlc.Player.Mute);
    }

    private bool Fullscreen => _fullscreen;

    public bool IsPlayerMode => _fullscreen;

    /// <summary>
    /// osFullscreen lets player mode open inside the window without making the OS window
    /// fullscreen.
    /// </summary>
    public void SetFullscreen(bool on, bool osFullscreen = true)
    {
        Console.WriteLine($"[nav] fullscreen {on} os={osFullscreen} (antes {_fullscreen}, return={_returnTab})");
        if (TopLevel.GetTopLevel(this) is not Window window)
            return;
        // Turning on needs a current channel or a VOD title. Turning off always goes ahead.
        bool hasMedia = _current != null || _vodTitle != null;
        if (on && !hasMedia)
            return; // primero hay que elegir algo

        if (!on)
            ExitPip();

        // The football tab is remembered only on an off-to-on change during live playback, so
        // leaving fullscreen can return to it.
        if (on && !_fullscreen && _vodTitle == null && (TabList.SelectedItem as TabVm)?.Key == "futbol")
            _returnTab = "futbol";
        // The flag is set before the helpers below run, because ApplyScale and ShowFsControls
        // branch on Fullscreen.
        _fullscreen = on;

        SetOsFullscreen(window, on && osFullscreen);
        SyncOverlay();

        if (on)
        {
            // Focus moves to the player controls after a 400 ms delay.
            DispatcherTimer.RunOnce(FocusPlayerControls, TimeSpan.FromMilliseconds(400));
        }

        if (!on && window is MainWindow main)
            main.NudgeSize();
        MainUi.IsVisible = !on;
        FullscreenOverlay.IsVisible = on;
        // In player mode the preloader covers the whole window. Otherwise it starts after the
        // rail, so the rail stays visible.
        Preloader.Margin = on ? new Thickness(0) : new Thickness(XtTheme.RailWidth, 0, 0, 0);

        if (!on)
        {
            // The "__vod__" marker means VOD playback started from a detail view. Leaving stops
            // the position timer, saves the position before _vodKey is cleared, stops the player
            // and hides the preloader.
            if (_returnTab == "__vod__")
            {
                _returnTab = null;
                _vodTitle = null;
                CloseEpisodesPanel(false);
                UpdateEpisodeButtons();
                _positionTimer.Stop();
                SaveVodPosition();
                _vodKey = null;
                FsResumeHost.IsVisible = false;
                _resumeTimer?.Stop();
                _vlc.Player.Stop();
                SetLoading(false);
                // Returns to the previous view on the back stack, or to _inicio when the stack is
                // empty. A detail view is refreshed before it is shown again.
                object back = _backStack.Count > 0 ? _backStack.Pop() : _inicio;
                (back as VodDetailView)?.Refresh();
                // The rail key is copied now, so the posted callback uses the value from the
                // moment of exit.
                string railKey = _vodReturnKey;
                // The view swap and rail selection are posted at Background priority, after the
                // current work. _syncingTabs is raised while the selection is set in code, and
                // each tab's Selected mirrors the match.
                Dispatcher.UIThread.Post(() =>
                {
                    Rail.Background = XtTheme.SurfaceBrush;
                    _live.IsVisible = false;
                    TabContent.Content = back;
                    var items = (List<TabVm>)TabList.ItemsSource!;
                    var found = items.FirstOrDefault(t => t.Key == railKey);
                    if (found != null)
                    {
                        _syncingTabs = true;
                        TabList.SelectedItem = found;
                        foreach (var t in items)
                            t.Selected = t == found;
                        _syncingTabs = false;
                    }
                }, DispatcherPriority.Background);
            }
            else if (_returnTab is { } back)
            {
                _returnTab = null;
                // Navigation back to the remembered tab is likewise deferred until after the
                // overlay is gone.
                Dispatcher.UIThread.Post(() => GoToTab(back, true), DispatcherPriority.Background);
            }
            _fsTimer.Stop();
            SetFsCursor(Cursor.Default);
            // _fullscreen is already false here, so ApplyScale shows "Ajustar" but leaves _scale
            // alone, and the chosen mode comes back on the next fullscreen.
            ApplyScale("Ajustar");
            return;
        }

        UpdateFsInfo();
        // Entering fullscreen copies the player's current volume and mute state into the overlay
        // controls.
        FsVolumeSlider.Value = _vlc.Player.Volume;
        FsMuteButton.Content = XtIcons.New(_vlc.Player.Mute ? XtIcons.Mute : XtIcons.Volume, XtTheme.TextBrush, 22);
        FsBackIcon.Data = BackArrow;
        FsScaleIcon.Data = XtIcons.Fullscreen;
        ApplyScale(_scale);
        ShowFsControls();
        HookEscape(TopLevel.GetTopLevel(FullscreenOverlay));
        // Activation and focus are posted so they run after the overlay becomes visible.
        Dispatcher.UIThread.Post(() =>
        {
            if (TopLevel.GetTopLevel(FullscreenOverlay) is Window w) w.Activate();
            FsBackButton.Focus(NavigationMethod.Unspecified);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// For a VOD, the title and transport are shown and the live-only text and guide button are
    /// hidden. For live, transport and episodes are hidden and the channel line is built. For
    /// example, number 7 with current show "Noticias" gives "En vivo · 7  ·  Ahora: Noticias". With
    /// no channel, only the hiding happens.
    /// </summary>
    private void UpdateFsInfo()
    {
        if (_vodTitle != null)
        {
            StartTransport();
            FsChannelName.Text = _vodTitle;
            FsLiveText.Text = "";
            FsEpgButton.IsVisible = false;
            return;
        }

        FsTransport.IsVisible = false;
        FsEpisodesButton.IsVisible = false;
        if (_current == null)
            return;
        FsChannelName.Text = _current.Name;
        string? now = _epg.NowTitle(_current.Name);
        FsLiveText.Text = $"En vivo · {_current.Number}" + (now == null ? "" : "  ·  Ahora: " + now);
        FsEpgButton.IsVisible = _epg.HasGuide(_current.Name);
        FsEpgHost.IsVisible = false;
    }

    private void ShowFsControls()
    {
        // Outside fullscreen this does nothing. In picture-in-picture only the pip buttons are
        // handled.
        if (!Fullscreen)
            return;
        if (_pip)
        {
            ShowPipControls();
            return;
        }
        FsControls.IsVisible = true;
        FsControls.InvalidateMeasure();
        SetFsCursor(Cursor.Default);
        // The timer is restarted, so every call begins a new hide countdown. It stays stopped
        // while the episodes panel is open, so the controls remain.
        _fsTimer.Stop();
        if (!_episodesOpen)
            _fsTimer.Start();
    }

    private void HideFsControls()
    {
        // The countdown stops first in every case, including when the controls end up staying
        // visible.
        _fsTimer.Stop();
        if (_pip)
        {
            PipButtons.IsVisible = false;
            return;
        }
        // Controls stay up while the episodes panel or the scale menu is open. Otherwise they hide
        // and the pointer disappears.
        if (!Fullscreen || _episodesOpen || (FsScaleButton.Flyout?.IsOpen ?? false))
            return;
        FsControls.IsVisible = false;
        SetFsCursor(HiddenCursor);
    }

    private void SetFsCursor(Cursor c)
    {
        // The cursor is set on the view, the overlay and the top level, so it applies whichever
        // element is under the pointer.
        Cursor = c;
        FullscreenOverlay.Cursor = c;
        if (TopLevel.GetTopLevel(FullscreenOverlay) is { } top)
            top.Cursor = c;
    }

    private void OnFsSurfacePressed(object? sender, PointerPressedEventArgs e)
    {
        // Buttons attach their own handler: do not double-toggle.
        if (e.Source is Visual v && v.FindAncestorOfType<Button>(includeSelf: true) != null)
            return;
        // A double click also toggles OS fullscreen through the same handler as the toggle button.
        if (e.ClickCount == 2)
        {
            // The first click of the double click already toggled the controls: toggle them back.
            if (FsControls.IsVisible) HideFsControls();
            else ShowFsControls();
            OnFsOsToggle(null, new RoutedEventArgs());
            return;
        }
        // A single press toggles the controls.
        if (FsControls.IsVisible)
        {
            HideFsControls();
            return;
        }
        ShowFsControls();
    }

    private void OnFsBack(object? sender, RoutedEventArgs e)
    {
        SetFullscreen(false);
    }

    private void OnFsEpg(object? sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        // A new guide card is built on each open. Its close callback only hides the host.
        FsEpgHost.Children.Clear();
        FsEpgHost.Children.Add(_live.BuildEpgCard(_current, () => FsEpgHost.IsVisible = false));
        FsEpgHost.IsVisible = true;
        // While the program guide is open, the controls stay visible: _fsTimer is stopped.
        _fsTimer.Stop();
    }

    private void OnFsEpgBackdrop(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source == FsEpgHost) // click outside the card
        {
            FsEpgHost.IsVisible = false;
            ShowFsControls();
        }
        // The press is always marked handled, including presses on the card.
        e.Handled = true;
    }

    private void OnFsScale(object? sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each open, so the check mark follows the current _scale.
        // Unchecked entries are padded with spaces to line up with it.
        var flyout = new MenuFlyout();
        foreach (var option in new[] { "Ajustar", "Zoom", "Estirar", "16:9", "4:3" })
        {
            var item = new MenuItem { Header = option == _scale ? "✓  " + option : "    " + option };
            item.Click += (_, _) => { ApplyScale(option); ShowFsControls(); };
            flyout.Items.Add(item);
        }
        // The menu is kept in Flyout, so HideFsControls can tell it is open and keep the controls
        // up.
        FsScaleButton.Flyout = flyout;
        flyout.ShowAt(FsScaleButton);
        ShowFsControls();
    }

    private void ApplyScale(string scale)
    {
        // The chosen mode is stored only in fullscreen, so outside it "Ajustar" is applied without
        // losing the user's choice. The label always shows the stored _scale.
        if (Fullscreen)
            _scale = scale;
        FsScaleText.Text = _scale;
        MediaPlayer player = _vlc.Player;
        // On macOS with a frame image, VLC's crop and aspect are cleared and the Image alone does
        // the scaling.
        if (OperatingSystem.IsMacOS() && _frameImage != null)
        {
            player.CropGeometry = null;
            player.AspectRatio = null;
            FitFrameImage(scale);
        }
        else
        {
            // The ratio comes from the player view's size, else the window's client size, else
            // 16:9. For example, a 1280×720 view gives "1280:720". Zoom crops the video to that
            // ratio to fill it, Estirar forces that ratio and distorts, and Ajustar or any unknown
            // mode clears both.
            var bounds = PlayerView.Bounds.Size;
            Size pixel = bounds.Width > 0 && bounds.Height > 0
                ? bounds
                : TopLevel.GetTopLevel(this)?.ClientSize ?? new Size(16, 9);
            string dims = $"{(int)pixel.Width}:{(int)pixel.Height}";
            switch (scale)
            {
                case "Zoom":
                    player.AspectRatio = null;
                    player.CropGeometry = dims;
                    break;
                case "Estirar":
                    player.CropGeometry = null;
                    player.AspectRatio = dims;
                    break;
                case "16:9":
                    player.CropGeometry = null;
                    player.AspectRatio = "16:9";
                    break;
                case "4:3":
                    player.CropGeometry = null;
                    player.AspectRatio = "4:3";
                    break;
                default:
                    player.CropGeometry = null;
                    player.AspectRatio = null;
                    break;
            }
            // On macOS the native video subview is then framed as well.
            if (OperatingSystem.IsMacOS())
                FitMacVideoView(scale);
        }
    }

    private void FitFrameImage(string scale)
    {
        // Width and height go back to NaN first, so only the fixed-ratio modes keep an explicit
        // size.
        Image? img = _frameImage;
        if (img == null)
            return;
        Control? surface = img.Parent as Control;
        Size box = surface?.Bounds.Size ?? default;
        double target = scale switch { "16:9" => 16.0 / 9, "4:3" => 4.0 / 3, _ => 0 };
        img.Width = double.NaN;
        img.Height = double.NaN;
        switch (scale)
        {
            case "Zoom":
                img.Stretch = Stretch.UniformToFill;
                break;
            case "Estirar":
                img.Stretch = Stretch.Fill;
                break;
            case "16:9":
            case "4:3":
                img.Stretch = Stretch.Fill;
                // The largest box of the target ratio that fits in the parent is used. For
                // example, a 1920×1080 parent with 4:3 is wider than 1.333, so the image becomes
                // 1440×1080. If the parent has no size yet, only the Fill stretch is set.
                if (box.Width > 0 && box.Height > 0)
                {
                    if (box.Width / box.Height > target)
                    {
                        img.Height = box.Height;
                        img.Width = box.Height * target;
                    }
                    else
                    {
                        img.Width = box.Width;
                        img.Height = box.Width / target;
                    }
                }
                break;
            default:
                img.Stretch = Stretch.Uniform;
                break;
        }
    }

    private void RefreshScale()
    {
        // This returns when the VLC wrapper is not set yet. Outside fullscreen it always applies
        // "Ajustar".
        if (_vlc == null)
            return;
        ApplyScale(Fullscreen ? _scale : "Ajustar");
    }

    /// <summary>On macOS, sizes VLC's video subview inside the player view to the chosen aspect ratio, centered.</summary>
    private void FitMacVideoView(string scale)
    {
        var control = this.FindControl<VideoView>("PlayerView");
        // The native handle is read by reflection through PlatformHandleField. It stops when there
        // is no handle or when it is zero.
        if (control == null || PlatformHandleField?.GetValue(control) is not IPlatformHandle handle || handle.Handle == IntPtr.Zero)
            return;
        try
        {
            IntPtr subviews = MsgSend(handle.Handle, sel_registerName("subviews"));
            if (MsgSendLong(subviews, sel_registerName("count")) == 0)
                return;
            // The first subview of the native view is the one that gets resized.
            IntPtr videoSubview = MsgSendIndex(subviews, sel_registerName("objectAtIndex:"), 0);
            CGRect bounds = RectOf(handle.Handle, "bounds");
            CGRect frame = bounds;
            double aspect = scale switch
            {
                "16:9" => 16.0 / 9,
                "4:3" => 4.0 / 3,
                "Ajustar" => VideoAspect(),
                _ => 0
            };
            // The frame is centered with bars on the long side. For example, 1600×900 bounds with
            // 4:3 give W = 1200 and X = 200. When aspect is 0 (Zoom, Estirar, or an unknown video
            // size), the frame stays equal to the full bounds.
            if (aspect > 0 && bounds.W > 0 && bounds.H > 0)
            {
                if (bounds.W / bounds.H > aspect)
                {
                    frame.W = bounds.H * aspect;
                    frame.X = (bounds.W - frame.W) / 2;
                }
                else
                {
                    frame.H = bounds.W / aspect;
                    frame.Y = (bounds.H - frame.H) / 2;
                }
            }
            MsgSendUlong(videoSubview, sel_registerName("setAutoresizingMask:"), 63);
            MsgSendSetRect(videoSubview, sel_registerName("setFrame:"), frame);
        }
        catch (Exception e)
        {
            Console.WriteLine("[vlc] encuadre mac: " + e.Message);
        }
    }

    /// <summary>Places VLC's own video window over the player area of the main window.</summary>
    private void FitMacVideoWindow()
    {
        var control = this.FindControl<VideoView>("PlayerView");
        // This uses the same reflection lookup and null or zero checks as FitMacVideoView.
        if (control == null || PlatformHandleField?.GetValue(control) is not IPlatformHandle handle || handle.Handle == IntPtr.Zero)
            return;
        try
        {
            IntPtr videoWindow = handle.HandleDescriptor == "NSWindow"
                ? handle.Handle
                : MsgSend(handle.Handle, sel_registerName("window"));
            if (videoWindow == IntPtr.Zero || TopLevel.GetTopLevel(control) is not Window win)
                return;
            // The move and resize hook is installed here, before the check for the same window, so
            // it is in place even when that check returns.
            HookUiWindowMoves(win);
            IntPtr uiWindow = NsWindowOf(win);
            if (videoWindow == uiWindow)
                return;
            CGRect frameOnUi = RectOf(uiWindow, "frame");
            var origin = control.PointToScreen(new Point(0, 0));
            var corner = control.PointToScreen(new Point(control.Bounds.Width, control.Bounds.Height));
            // Avalonia screen points are divided by RenderScaling to get AppKit points. A player
            // area under 80×60 is left alone.
            double s = win.RenderScaling;
            double dx = (origin.X - win.Position.X) / s;
            double dyDown = (origin.Y - win.Position.Y) / s;
            double vw = (corner.X - origin.X) / s;
            double vh = (corner.Y - origin.Y) / s;
            if (vw < 80 || vh < 60)
                return;
            double chromeH = Math.Max(0, frameOnUi.H - win.ClientSize.Height); // 0 in fullscreen
            // AppKit's Y grows upward from the bottom, so the target Y is the top of the content
            // area minus the offset and the height. For example, a frame with Y 100 and H 900 and
            // a client height of 872 gives chrome 28 and a top at 972; with dyDown 50 and vh 600,
            // Y = 322.
            double yOfUiTop = frameOnUi.Y + frameOnUi.H - chromeH;
            var target = new CGRect
            {
                X = frameOnUi.X + dx,
                Y = yOfUiTop - dyDown - vh,
                W = vw,
                H = vh
            };
            MsgSendUlong(videoWindow, sel_registerName("setAutoresizingMask:"), 18); // widthSizable | heightSizable
            MsgSendSetRect(videoWindow, sel_registerName("setFrame:display:"), target);
            Console.WriteLine($"[vlc] ventana de video → ({target.X:0},{target.Y:0}) {target.W:0}×{target.H:0} (ui marco {frameOnUi.X:0},{frameOnUi.Y:0} {frameOnUi.W:0}×{frameOnUi.H:0}, chrome {chromeH:0}, dx {dx:0} dy {dyDown:0})");
        }
        catch (Exception e)
        {
            Console.WriteLine("[vlc] ventana de video: " + e.Message);
        }
    }

    /// <summary>Aspect ratio of the video with the sample aspect ratio applied (if VLC reports it); 0 when the size is unknown.</summary>
    private double VideoAspect()
    {
        MediaPlayer player = _vlc.Player;
        uint width = 0, height = 0;
        // This returns 0 when VLC reports no size or a zero dimension.
        if (!player.Size(0, ref width, ref height) || width == 0 || height == 0)
            return 0;
        double pixelAspect = 1;
        var track = player.Media?.Tracks.FirstOrDefault(t => t.TrackType == TrackType.Video);
        // The pixel shape is applied only when both SAR parts are positive. For example, 720×576
        // with SAR 16:15 gives 720·16/15/576 ≈ 1.333.
        if (track is { } videoTrack && videoTrack.Data.Video.SarNum > 0 && videoTrack.Data.Video.SarDen > 0)
            pixelAspect = (double)videoTrack.Data.Video.SarNum / videoTrack.Data.Video.SarDen;
        return width * pixelAspect / height;
    }

    private static CGRect RectOf(IntPtr obj, string sel)
    {
        // x64 returns the rectangle through the stret variant; arm64 uses the regular call.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            MsgSendRectStret(out CGRect rect, obj, sel_registerName(sel));
            return rect;
        }
        return MsgSendRect(obj, sel_registerName(sel));
    }

    private void OnFsMute(object? sender, RoutedEventArgs e)
    {
        ToggleMute();
        FsMuteButton.Content = XtIcons.New(_vlc.Player.Mute ? XtIcons.Mute : XtIcons.Volume, XtTheme.TextSecondaryBrush, 20);
        ShowFsControls();
    }

    /// <summary>One change from the slider updates the VLC player, the live view and the football view.</summary>
    private void OnFsVolume(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_vlc == null)
            return;
        // The slider value is truncated to an int and sent to the player, the live view and the
        // football view.
        _vlc.Player.Volume = (int)e.NewValue;
        _live.SetVolume((int)e.NewValue);
        _futbolView.SetVolume((int)e.NewValue);
        ShowFsControls();
    }

    /// <summary>
    /// When the user types in a box (search, PIN), player keys must not toggle playback or change channels.
    /// Escape and the fullscreen shortcut (Control/Command+F) still pass.
    /// </summary>
    public static bool IsTyping(KeyEventArgs e)
    {
        if (e.Key is Key.Escape || IsFullscreenShortcut(e))
            return false;
        return (e.Source as Visual)?.FindAncestorOfType<TextBox>(includeSelf: true) != null;
    }

    public static bool IsFullscreenShortcut(KeyEventArgs e)
        => e.Key == Key.F && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta));

    /// <summary>Player keys while the focus is inside the main view.</summary>
    private void OnContentKey(object? sender, KeyEventArgs e)
    {
        if (IsTyping(e))
            return;
        // A plain F is ignored. Only Control+F or Command+F reaches HandleKey.
        if (e.Key == Key.F && !IsFullscreenShortcut(e))
            return;
        switch (e.Key)
        {
            case Key.Escape or Key.F or Key.M:
                HandleKey(e.Key);
                e.Handled = true;
                break;
            case Key.Space or Key.Left or Key.Up or Key.Right or Key.Down:
                // Outside fullscreen, Space and the arrows are left unhandled, so they keep
                // routing to other handlers.
                if (!Fullscreen)
                    return;
                HandleKey(e.Key);
                e.Handled = true;
                break;
        }
    }

    private void OnContentPointerMoved(object? sender, PointerEventArgs e)
    {
        ShowFsControls();
    }

    public void HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Escape:
                if (Fullscreen)
                    OnEscape();
                break;
            case Key.Space:
                TogglePlayPause();
                break;
            case Key.Left:
                // Left and Right only seek, and only during VOD. For live they return before the
                // controls are shown.
                if (_vodTitle == null)
                    return;
                SeekVod(-10_000);
                break;
            case Key.Right:
                if (_vodTitle == null)
                    return;
                SeekVod(+10_000);
                break;
            case Key.Up:
                // During VOD, Up seeks forward and Down seeks back. For live, Up steps the channel
                // by -1 and Down by +1.
                if (_vodTitle != null)
                    SeekVod(+10_000);
                else
                    ActiveChannelView.StepChannel(-1);
                break;
            case Key.Down:
                if (_vodTitle != null)
                    SeekVod(-10_000);
                else
                    ActiveChannelView.StepChannel(1);
                break;
            case Key.F:
                // In VOD fullscreen, F toggles OS fullscreen only. Otherwise it switches player
                // mode on or off.
                if (_vodTitle != null && Fullscreen)
                    OnFsOsToggle(null, new RoutedEventArgs());
                else
                    SetFullscreen(!Fullscreen);
                break;
            case Key.M:
                ToggleMute();
                break;
            default:
                // Unlisted keys return without showing the controls.
                return;
        }
        ShowFsControls();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Outside fullscreen, ShowFsControls returns at once, so this is harmless there.
        ShowFsControls();
    }

    /// <summary>
    /// Asks the video view to refresh its native overlay now and again shortly after a layout change; on macOS the view is also nudged.
    /// </summary>
    public void SyncOverlay()
    {
        var videoView = this.FindControl<VideoView>("PlayerView");
        // UpdateOverlayMethod is a reflected method. Without it nothing is synced.
        if (videoView == null || UpdateOverlayMethod == null)
            return;
        Dispatcher.UIThread.Post(() => UpdateOverlayMethod.Invoke(videoView, null), DispatcherPriority.Background);
        // The overlay update is invoked twice, once right after current work and once 300 ms
        // later, to catch layout that settles late.
        DispatcherTimer.RunOnce(() => UpdateOverlayMethod.Invoke(videoView, null), TimeSpan.FromMilliseconds(300));
        if (OperatingSystem.IsMacOS())
            NudgeVideoView(videoView);
    }

    /// <summary>
    /// Changes the video view's size by one pixel and back so VLC lays out its surface again; then refreshes the overlay and the scaling.
    /// </summary>
    private void NudgeVideoView(Control videoView)
    {
        // _nudging blocks overlapping nudges. The margin grows after 450 ms and returns 80 ms
        // later, then the overlay is refreshed and the scale is reapplied after another 150 ms.
        if (_nudging)
            return;
        _nudging = true;
        DispatcherTimer.RunOnce(() =>
        {
            videoView.Margin = new Thickness(0, 0, 1, 0);
            DispatcherTimer.RunOnce(() =>
            {
                videoView.Margin = default;
                UpdateOverlayMethod?.Invoke(videoView, null);
                _nudging = false;
                DispatcherTimer.RunOnce(RefreshScale, TimeSpan.FromMilliseconds(150));
            }, TimeSpan.FromMilliseconds(80));
        }, TimeSpan.FromMilliseconds(450));
    }

    /// <summary>When the main window moves or resizes, the video window is fitted to it again (hooked once).</summary>
    private void HookUiWindowMoves(Window uiWin)
    {
        // _videoWinHooked is set on the first call and is never cleared here, so the handlers are
        // added only once.
        if (_videoWinHooked)
            return;
        _videoWinHooked = true;
        uiWin.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                Dispatcher.UIThread.Post(FitMacVideoWindow, DispatcherPriority.Background);
        };
        // Moverla no cambia sus Bounds: la posición llega por PositionChanged.
        uiWin.PositionChanged += (_, _) => Dispatcher.UIThread.Post(FitMacVideoWindow, DispatcherPriority.Background);
    }

    private static IntPtr NsWindowOf(Window w)
    {
        var handle = w.TryGetPlatformHandle();
        // This returns IntPtr.Zero when there is no handle, and callers check for that.
        if (handle == null || handle.Handle == IntPtr.Zero)
            return IntPtr.Zero;
        // The handle may be the view rather than the NSWindow: then its window is asked for.
        return handle.HandleDescriptor == "NSWindow"
            ? handle.Handle
            : MsgSend(handle.Handle, sel_registerName("window"));
    }

    /// <summary>Attaches the overlay window to the main window as a child window (it then moves and orders with it); once.</summary>
    private void AttachMacChild(Window main, Window overlay)
    {
        // The flag is set only after a successful call, so a failed or skipped attach is tried
        // again on the next call.
        if (_macChildAttached)
            return;
        try
        {
            IntPtr winM = NsWindowOf(main), winO = NsWindowOf(overlay);
            if (winM == IntPtr.Zero || winO == IntPtr.Zero)
                return;
            MsgSendPtrLong(winM, sel_registerName("addChildWindow:ordered:"), winO, 1);
            _macChildAttached = true;
            Console.WriteLine("[nav] overlay pegada a la ventana principal (childWindow)");
        }
        catch (Exception error)
        {
            Console.WriteLine("[nav] addChildWindow: " + error.Message);
        }
    }
}
