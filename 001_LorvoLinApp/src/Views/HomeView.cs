/*
 * HomeView is the main screen control. Its constructor loads the settings and the bundled channel
 * lists, then splits the channels into regular, Mundo, Ultra and Pluto sets. It builds the portal,
 * session, license, relay, VOD and guide services and one LiveView per channel set, plus the
 * adult, football and home views, and ties their events to shared handlers such as Play and
 * ToggleMute. It then creates the timers, selects the "inicio" tab and starts background loads
 * without awaiting them. A separate account watch polls the VLC player to report what is playing
 * or idle, and it stops playback and shows a notice when AccountSession raises an interruption.
 * The file also declares raw Objective-C runtime entry points for macOS window work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using LorvoLin.App.Views;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Media.Transformation;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using LorvoLin;
using LorvoLin.Core;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Epg;
using LorvoLin.Core.Playback;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;
using LorvoLin.App.Services;
using LorvoLin.App.Platform;
using LorvoLin.App.Theme;
using LorvoLin.Core.External;
using LorvoLin.Relay;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Stays null until StartAccountWatch creates it; it then ticks every 15 seconds.
    /// </summary>
    private DispatcherTimer? _accountTimer;
    /// <summary>
    /// Counts consecutive account ticks where the player was not playing; AccountTick resets it to
    /// zero whenever playback is seen.
    /// </summary>
    private int _accountIdle;
    /// <summary>
    /// Serves two roles: the key of the main live tab and the kind string reported to
    /// AccountSession for live or unknown playback.
    /// </summary>
    private const string TabLive = "live";
    private readonly SessionManager _sessions;
    private readonly PortalClient _portal;
    private readonly VodStreamResolver _vodResolver;
    private readonly VodCatalog _vod;
    private readonly InicioView _inicio;
    private readonly FutbolView _futbolView;
    private string? _returnTab;
    private readonly EpgRepository _epg;
    private readonly DispatcherTimer _epgTimer;
    private readonly ExternalSources _external;
    private readonly FutbolCatalog _futbol;
    private readonly DispatcherTimer _futbolTimer;
    /// <summary>
    /// Bundled channels that are neither Mundo nor Ultra; the constructor derives it from the
    /// combined list.
    /// </summary>
    private readonly IReadOnlyList<Channel> _channels;
    private readonly RelayServer _relay;
    private readonly LicenseStore _licenses;
    private readonly VlcPlayer _vlc;
    private readonly NowPlaying _nowPlaying;
    private readonly AppConfig _config;
    private readonly LiveView _live;
    private readonly LiveView _mundo;
    /// <summary>
    /// A channel that matches both the Mundo and the Ultra tests lands in this list and in
    /// _ultraChannels, but never in _channels.
    /// </summary>
    private readonly IReadOnlyList<Channel> _mundoChannels;
    private readonly LiveView _pluto;
    /// <summary>
    /// Built from the Pluto catalog entries, which are mapped into Channel records rather than
    /// loaded as channels directly.
    /// </summary>
    private readonly IReadOnlyList<Channel> _plutoChannels;
    private readonly PlutoEpg _plutoEpg;
    private readonly LiveView _ultra;
    private readonly IReadOnlyList<Channel> _ultraChannels;
    private readonly UltraSource _ultraSource;
    private readonly LiveView _adultos;
    private readonly AdultsView _adultsView;
    private readonly DispatcherTimer _fsTimer;
    private Channel? _current;
    private readonly DispatcherTimer _speedTimer;
    private bool _videoReady;
    private long _lastBytes;
    private double _bps;
    private readonly Dictionary<string, VodSectionView> _sectionViews;
    private VodSectionView? _exploreView;
    private FavoritesView? _favoritesView;
    private readonly Stack<object> _backStack;
    private string? _vodTitle;
    private string? _vodReturnKey;
    private List<(string, string)>? _vodSubs;
    private string? _subLabel;
    private IReadOnlyList<SubCue>? _subCues;
    private TextBlock? _subText;
    private readonly DispatcherTimer _subTimer;
    private string? _vodKey;
    private readonly DispatcherTimer _positionTimer;
    // Cuenta atrás del panel de reanudar abierto (ShowResumePrompt).
    private DispatcherTimer? _resumeTimer;
    private readonly DispatcherTimer _transportTimer;
    private bool _seekDragging;
    private bool _transportWired;
    private long _pausedAt;
    private long _vodDurationMs;
    private long _vodMeasuredMs;
    private VodItem? _vodItem;
    private string? _vodEpisodeId;
    private string? _vodSeasonId;
    private int _vodSeasonNumber;
    private int _vodEpisodeNumber;
    private NextEpisode? _nextEpisode;
    private NextEpisode? _prevEpisode;
    private bool _nextCancelled;
    private Border? _nextCard;
    private TextBlock? _nextTitle;
    private const double EpisodeThumbWidth = 176d;
    private bool _episodesOpen;
    private string? _panelSeriesKey;
    private List<SeasonRef>? _panelSeasons;
    private int _panelSeason;
    private readonly Dictionary<int, List<EpisodeItem>> _panelCache;
    private StackPanel? _panelChips;
    private StackPanel? _panelList;
    private Border? _panelLiveBar;
    private long _resumeTarget;
    private int _seekGen;
    private readonly DispatcherTimer _seekDebounce;
    private long _pendingSeek;
    private string? _vodUrl;
    private bool _vodSpanishAudio;
    private readonly DispatcherTimer _freezeTimer;
    private int _freezeChecks;
    private int _lastPictures;
    private long _lastFreezeTime;
    private int _freezeReloads;
    private long _seekTarget;
    private long _lastSeekAt;
    private bool _syncingTabs;
    private DateTimeOffset _lastExternalRecovery;
    private int _playEpoch;
    private readonly DispatcherTimer _ultraStallTimer;
    private readonly Queue<DateTime> _ultraReconnects;
    private long _ultraLastTime;
    private int _ultraStallTicks;
    private bool _fullscreen;
    private WindowState _stateBeforeFullscreen;
    private string? _scale;
    private readonly DispatcherTimer _macMouseTimer;
    private (double, double) _lastMacMouse;
    private readonly DispatcherTimer _macEscTimer;
    private bool _macEscWasDown;
    private bool _spaceDown;
    private bool _nudging;
    private bool _macChildAttached;
    private bool _videoWinHooked;
    private bool _osFullscreen;
    private long _lastEscAt;
    private PixelPoint _macPos;
    private Size _macSize;
    private WindowState _macState;
    private readonly HashSet<TopLevel> _escHooked;
    private readonly Updater _updater;
    private readonly DispatcherTimer _updateTimer;
    private Updater.Release? _pendingRelease;
    private Image? _frameImage;
    private bool _pip;
    private PixelPoint _pipPos;
    private Size _pipSize;
    private WindowState _pipState;
    private double _pipMinW;
    private double _pipMinH;
    private long _pipLevel;
    private ulong _pipBehavior;
    private const double PipWidth = 400d;
    private const double PipMinWidth = 260d;
    private const double PipMargin = 24d;
    private PipDrag _pipDrag;
    private PixelPoint _pipDragStart;
    private PixelPoint _pipDragWindowPos;
    private double _pipDragWidth;
    private bool _pipDragMoved;
    private static Action<object>? _uiAction;

    /// <summary>Crea y conecta todas las piezas: datos, fuentes, relay, reproductor, vistas y
    /// temporizadores; deja elegida la primera pestaña y lanza el trabajo de fondo.</summary>
    public HomeView()
    {
        // Loads the control's markup; PlayerView, used a few lines below, is a control from it.
        InitializeComponent();
        var dataDir = Program.DataDir();
        _config = AppConfig.Load(System.IO.Path.Combine(dataDir, Program.SettingsFile));

        _vlc = new VlcPlayer();
        // Binds the on-screen video surface to the single VLC player shared by every tab.
        PlayerView.MediaPlayer = _vlc.Player;
        PlayerView.PropertyChanged += OnVideoHostPropertyChanged;
        _vlc.Player.Playing += OnPlayerPlaying;
        _vlc.Player.EndReached += OnPlayerEndReached;
        _vlc.Player.EncounteredError += OnPlayerError;
        _vlc.Player.Vout += OnPlayerVout;
        _vlc.Player.Buffering += OnPlayerBuffering;
        // GetVodLength is passed as a delegate, so the VOD duration is read when NowPlaying asks
        // for it, not fixed at construction.
        _nowPlaying = new NowPlaying(_vlc.Player) { VodDurationMs = GetVodLength };
        _nowPlaying.SeekRequested += OnRemoteSeek;
        _nowPlaying.Skip += OnRemoteStep;
        // Runs on every attach to the visual tree, and only on Windows when a native handle is
        // available; on other systems NowPlaying never receives a window.
        AttachedToVisualTree += (_, _) =>
        {
            if (OperatingSystem.IsWindows() && TopLevel.GetTopLevel(this)?.TryGetPlatformHandle() is { } hwnd)
                _nowPlaying.AttachWindow(hwnd.Handle);
        };
        _updater = new Updater();

        // Listas de canales que trae el programa.
        static string Data(string name) => System.IO.Path.Combine(AppContext.BaseDirectory, "Data", name);
        // Both lists start empty, so a missing or unreadable file leaves empty channel sets and
        // the constructor carries on. Because one try covers both loads, a failure in LoadAll also
        // leaves the Pluto list empty.
        IReadOnlyList<Channel> all = [];
        IReadOnlyList<PlutoChannel> pluto = [];
        try
        {
            all = ChannelCatalog.LoadAll(Data("channels.json"), Data("mundo_channels.json"),
                Data("ultra_channels.json"), Data("rusia_channels.json"));
            pluto = PlutoCatalog.Load(Data("pluto_channels.json"));
        }
        catch (Exception ex) { Console.WriteLine("[canales] lista ilegible: " + ex.Message); }
        // Example: a list of 10 channels with 3 Mundo and 2 Ultra entries, none in both, gives 5
        // regular channels here.
        _channels = all.Where(c => !MundoGroups.IsMundoChannel(c) && !UltraSource.IsUltraChannel(c)).ToList();
        _mundoChannels = all.Where(MundoGroups.IsMundoChannel).ToList();
        _ultraChannels = all.Where(UltraSource.IsUltraChannel).ToList();
        // Each Pluto entry becomes a Channel with an empty string and a zero in the fourth and
        // fifth arguments, and an empty logo when LogoUrl is null.
        _plutoChannels = pluto.Select(p => new Channel(p.Name, p.Number, p.StreamUrl, "", 0, p.PlayCode,
            p.LogoUrl ?? "", p.Category)).ToList();

        // Portal, sesión, licencias, fuentes externas y relay local.
        _portal = new PortalClient();
        _sessions = new SessionManager(_portal);
        _licenses = new LicenseStore(_channels);
        // One FutbolSource instance is shared by ExternalSources, FutbolCatalog and FutbolView.
        var futbolSource = new FutbolSource();
        _external = new ExternalSources(new RusiaSource(), futbolSource);
        _futbol = new FutbolCatalog(futbolSource);
        _ultraSource = new UltraSource();
        // The relay gets GetCurrentSession as a callback rather than a session value. It registers
        // the full combined list, Mundo and Ultra included, but not the Pluto channels.
        _relay = new RelayServer(GetCurrentSession, _licenses, _external, _ultraSource);
        _relay.AuthRejected += OnAuthRejected;
        _relay.ExternalRejected += OnExternalChannelRejected;
        _relay.RegisterChannels(all);
        _vodResolver = new VodStreamResolver(_portal, _sessions);

        // Catálogo VOD: el seed se copia a la carpeta de datos, donde se bajan los otros dos.
        var seed = System.IO.Path.Combine(dataDir, "vod_seed.json");
        // The bundled seed is copied only when the data folder has none, so an existing copy there
        // is never overwritten by this line.
        if (!File.Exists(seed) && File.Exists(Data("vod_seed.json"))) File.Copy(Data("vod_seed.json"), seed);
        // IsAdultEnabled is handed over as a method group, so the catalog can query the current
        // setting each time instead of a snapshot.
        _vod = new VodCatalog(_portal, seed, IsAdultEnabled);
        _vod.Log += Console.WriteLine;

        _epg = new EpgRepository(System.IO.Path.Combine(dataDir, "epg_cache.json"));
        _epg.Log += Console.WriteLine;
        _plutoEpg = new PlutoEpg(new PlutoSource(), _epg);
        _plutoEpg.Log += Console.WriteLine;

        // Vistas de canales: cada una con su agrupación.
        _live = new LiveView(_config, _channels, _epg, TabLive, "En vivo", ChannelGroups.Build);
        _mundo = new LiveView(_config, _mundoChannels, _epg, "mundo", "MundoTV", MundoGroups.Build);
        _pluto = new LiveView(_config, _plutoChannels, _epg, "pluto", "PlutoTV");
        _ultra = new LiveView(_config, _ultraChannels, _epg, "ultra", "UltraTV", UltraGroups.Build);
        // The adult view works on regular plus Ultra channels, grouped by BuildAdultGroups. Pluto
        // gets no grouping function.
        _adultos = new LiveView(_config, _channels.Concat(_ultraChannels).ToList(), _epg, "adultos", "Adultos",
            BuildAdultGroups);
        // Play and mute are shared by all five views, while fullscreen and volume below get one
        // handler per view.
        foreach (var view in new[] { _live, _mundo, _pluto, _ultra, _adultos })
        {
            view.PlayRequested += Play;
            view.MuteRequested += ToggleMute;
        }
        _live.FullscreenRequested += OnLiveFullscreenRequested;
        _live.VolumeRequested += OnLiveVolumeChanged;
        _mundo.FullscreenRequested += OnMundoFullscreenRequested;
        _mundo.VolumeRequested += OnMundoVolumeChanged;
        _pluto.FullscreenRequested += OnPlutoFullscreenRequested;
        _pluto.VolumeRequested += OnPlutoVolumeChanged;
        _ultra.FullscreenRequested += OnUltraFullscreenRequested;
        _ultra.VolumeRequested += OnUltraVolumeChanged;
        _adultos.FullscreenRequested += OnAdultosFullscreenRequested;
        _adultos.VolumeRequested += OnAdultosVolumeChanged;
        _adultsView = new AdultsView(_vod, _adultos);
        _adultsView.VodRequested += OpenVod;

        _futbolView = new FutbolView(futbolSource);
        _futbolView.PlayRequested += PlayFutbolChannel;
        _futbolView.MuteRequested += ToggleMute;
        _futbolView.CloseRequested += OnFutbolStopRequested;
        _futbolView.FullscreenRequested += OnFutbolFullscreenRequested;
        _futbolView.VolumeRequested += OnFutbolVolumeChanged;

        _inicio = new InicioView(_vod, GetRecents, OnRecentOpened, OnRecentRemoved, OnLiveSectionRequested,
            OnSectionRequested);
        _inicio.VodRequested += OpenVod;

        // Collections start empty; _scale starts at "Ajustar".
        _sectionViews = new();
        _backStack = new();
        _panelCache = new();
        _panelSeasons = new();
        _vodSubs = new();
        _ultraReconnects = new();
        _escHooked = new();
        _scale = "Ajustar";

        // Creates a timer with the interval in milliseconds and an optional tick handler; nothing
        // starts until Start is called. The last five are created here without a handler.
        DispatcherTimer Timer(double ms, EventHandler? tick = null)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            if (tick != null) timer.Tick += tick;
            return timer;
        }
        // Intervals: 3 s, 250 ms, 10 s, 4 s, 2 min (120,000 ms), 30 min (1,800,000 ms), 150 ms and
        // 100 ms; the update timer below is one hour (3,600,000 ms).
        _fsTimer = Timer(3000, OnFsHideTimerTick);
        _speedTimer = Timer(250, OnSpeedTimerTick);
        _positionTimer = Timer(10_000, OnVodPositionTimerTick);
        _ultraStallTimer = Timer(4000, OnStallTimerTick);
        _futbolTimer = Timer(120_000, OnFutbolRefreshTick);
        _epgTimer = Timer(1_800_000, (_, _) => RefreshGuides());
        _macMouseTimer = Timer(150, OnMacMouseTimerTick);
        _macEscTimer = Timer(100, OnMacEscTimerTick);
        _subTimer = Timer(200);
        _transportTimer = Timer(500);
        _seekDebounce = Timer(350);
        _freezeTimer = Timer(1000);
        _updateTimer = Timer(3_600_000);

        // Tabs are built before "inicio" is selected.
        BuildTabs();
        GoToTab("inicio");

        // Trabajo de fondo.
        _ = _vod.LoadAsync();
        _ = SyncSeedsAsync(dataDir);
        _ = PlatformIndex.EnsureAsync(dataDir);
        RefreshGuides();
        _ = RefreshLicensesLoopAsync();
        _ = RefreshFutbolAsync();
        // Only the stall, football and guide timers start here; the two mouse and Escape polling
        // timers run only on macOS.
        StartFreezeWatch();
        _ultraStallTimer.Start();
        _futbolTimer.Start();
        _epgTimer.Start();
        if (OperatingSystem.IsMacOS())
        {
            _macMouseTimer.Start();
            _macEscTimer.Start();
        }
    }

    // Guía general y la de Pluto (cada una se salta la red mientras su copia es reciente).
    private void RefreshGuides()
    {
        // Both refreshes start together and are not awaited, so a slow Pluto guide does not hold
        // back the general one.
        _ = _epg.RefreshAsync();
        _ = _plutoEpg.RefreshAsync(_plutoChannels);
    }

    // Seeds de LaMovie y Pocket junto al del catálogo; si llegó uno nuevo, se recarga.
    private async Task SyncSeedsAsync(string dir)
    {
        // The seeds are checked one after the other, so the Pocket check waits for LaMovie. Each
        // catalog reloads only when its EnsureAsync reports true.
        if (await LaMovieSeedSync.EnsureAsync(dir)) _vod.ReloadLaMovie();
        if (await PocketSeedSync.EnsureAsync(dir)) _vod.ReloadPocket();
    }

    /// <summary>
    /// The _stret entry point is the x86-64 form for Objective-C messages that return a struct such
    /// as CGRect through an out buffer. MsgSendRect below calls plain objc_msgSend for the same
    /// kind of result.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend_stret")]
    private static extern void MsgSendRectStret(out CGRect r, nint receiver, nint selector);

    /// <summary>
    /// Every objc_msgSend import fixes its own argument and return types; the native function is
    /// one, and the declared signature must match the selector it is called with.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern CGRect MsgSendRect(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgSendSetRect(nint receiver, nint selector, CGRect rect);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgSendSetRectDisplay(nint receiver, nint selector, CGRect rect, bool display);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern long MsgSendLong(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSendIndex(nint receiver, nint selector, ulong index);

    /// <summary>
    /// Returns an Objective-C class by name; sel_registerName below returns the selector for a
    /// method name, and both feed the msgSend imports.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgSendUlong(nint receiver, nint selector, ulong arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgSendPtrLong(nint receiver, nint selector, nint arg, long arg2);

    /// <summary>
    /// A second MsgSendLong overload: this one passes a long argument and returns nothing, while
    /// the earlier one reads a long result.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgSendLong(nint receiver, nint selector, long arg);

/// <summary>
/// Subscribes to interruptions and starts the 15 s poll. The one-shot call after 5 s gives a first
/// report without waiting a full interval.
/// </summary>
private void StartAccountWatch()
    {
        AccountSession.Interrupted += OnAccountInterrupted;
        _accountTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _accountTimer.Tick += (_, _) => AccountTick();
        _accountTimer.Start();
        DispatcherTimer.RunOnce(AccountTick, TimeSpan.FromSeconds(5));
    }

    /// <summary>Si está sonando reportamos lo último abierto y su tipo; si lleva
    /// dos ticks seguidos detenido, reportamos En vivo sin título.</summary>
    private void AccountTick()
    {
        // If reading IsPlaying throws, the tick ends without touching the idle counter or
        // reporting anything.
        bool playing;
        try { playing = _vlc.Player.IsPlaying; } catch { return; }
        // While an interruption is pending, playback that has resumed is stopped again and nothing
        // is reported.
        if (playing && AccountSession.IsInterrupted)
        {
            _vlc.Player.Stop();
            return;
        }
        if (playing)
        {
            _accountIdle = 0;
            // Kind mapping: Series gives "series", Live or no recent entry gives the live key, and
            // any other kind gives "movie". Example: an empty recents list reports "En vivo" as
            // live.
            var current = _config.Recents.FirstOrDefault();
            var name = current?.Name ?? "En vivo";
            var kind = current?.Kind switch
            {
                RecentKind.Series => "series",
                null or RecentKind.Live => TabLive,
                _ => "movie",
            };
            AccountSession.OnPlayback(name, kind);
        }
        else if (++_accountIdle >= 2)
        {
            AccountSession.OnPlayback(null, TabLive);
        }
    }

    private void OnAccountInterrupted(string message)
    {
        // Stop errors are swallowed so the notice is still shown; the loading indicator is cleared
        // either way.
        try { _vlc.Player.Stop(); } catch { }
        SetLoading(false);
        // Owner is null when the top level is missing or is not a Window; the notice then opens
        // without an owner.
        var owner = TopLevel.GetTopLevel(this) as Window;
        var ok = new Button
        {
            Content = "Entendido",
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(28, 10),
            Background = XtTheme.AccentBrush,
            Foreground = new SolidColorBrush(Color.Parse("#1A0802"), 1),
            FontWeight = FontWeight.ExtraBold,
            FontSize = 16,
            CornerRadius = XtTheme.RadiusPill,
        };
        // Fixed 460-pixel width, height sized to content, not resizable, centered on the owner
        // when there is one.
        var dlg = new Window
        {
            Title = "LorvoLin",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#121217"), 1),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(28),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Se detuvo la reproducción", FontSize = 22, FontWeight = FontWeight.ExtraBold, Foreground = XtTheme.TextBrush, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = message, FontSize = 15, Foreground = XtTheme.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
                    ok,
                },
            },
        };
        ok.Click += (_, _) => dlg.Close();
        // Dismissal is tied to Closed rather than to the button, so closing the window any other
        // way also clears the interruption.
        dlg.Closed += (_, _) => AccountSession.DismissInterruption();
        // Show is not modal: the method returns at once and the dialog outlives this call.
        if (owner is not null)
        {
            dlg.Show(owner);
            return;
        }
        dlg.Show();
    }
}
