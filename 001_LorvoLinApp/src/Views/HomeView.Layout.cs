/*
 * Builds the whole view tree in code rather than markup: a VideoView hosts a root panel, and that
 * panel stacks the main rail-and-tabs grid, a hidden fullscreen overlay, a preloader and an update
 * card. Within an Avalonia panel, later children draw on top, so the update card sits above
 * everything and the PiP layer sits above the EPG and episode hosts inside the overlay. Every
 * element another method needs is named, registered in a NameScope and stored in a field, and its
 * events are wired to the On* handlers here.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LibVLCSharp.Avalonia;
using LorvoLin.App.Theme;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// These fields are assigned only inside InitializeComponent; `null!` just silences nullable
    /// warnings, so none may be read before that method has run.
    /// </summary>
    private VideoView PlayerView = null!;
    private Grid MainUi = null!;
    private Border Rail = null!;
    private ListBox TabList = null!;
    private ContentControl TabContent = null!;
    private Panel FullscreenOverlay = null!;
    private DockPanel FsControls = null!;
    private Button FsBackButton = null!;
    private Path FsBackIcon = null!;
    private TextBlock FsChannelName = null!;
    private Button FsEpisodesButton = null!;
    private Button FsPipButton = null!;
    private Button FsOsButton = null!;
    private Path FsOsIcon = null!;
    private Grid FsTransport = null!;
    private Button FsPrevEpisode = null!;
    private Button FsPlayPause = null!;
    private Path FsPlayIcon = null!;
    private Button FsNextEpisode = null!;
    private TextBlock FsTimeText = null!;
    private Slider FsSeekSlider = null!;
    private TextBlock FsDurationText = null!;
    private Button FsMuteButton = null!;
    private Slider FsVolumeSlider = null!;
    private Button FsScaleButton = null!;
    private Path FsScaleIcon = null!;
    private TextBlock FsScaleText = null!;
    private Button FsAudioButton = null!;
    private TextBlock FsAudioText = null!;
    private Button FsSubsButton = null!;
    private TextBlock FsSubsText = null!;
    private TextBlock FsLiveText = null!;
    private Button FsEpgButton = null!;
    private Panel FsResumeHost = null!;
    private Panel FsEpgHost = null!;
    private Panel FsEpisodesHost = null!;
    private Panel PipLayer = null!;
    private Panel PipButtons = null!;
    private Path PipPlayIcon = null!;
    private Border PipResizeGrip = null!;
    private StackPanel Preloader = null!;
    private Path PreloaderSpinner = null!;
    private TextBlock PreloaderText = null!;
    private Border UpdateCard = null!;
    private TextBlock UpdateTitle = null!;
    private TextBlock UpdateNotes = null!;
    private ProgressBar UpdateProgress = null!;
    private TextBlock UpdateStatus = null!;
    private StackPanel UpdateButtons = null!;
    private Button UpdateLater = null!;
    private Button UpdateNow = null!;

    /// <summary>
    /// Named sets Name and registers the element in a local scope. That scope is attached and
    /// completed only at the end, so name lookups work once the method returns. Icon with null data
    /// leaves Path.Data unset, so FsBackIcon, FsPlayIcon, FsScaleIcon and PipPlayIcon start empty.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

        static Path Icon(string? data, double size, uint fill)
        {
            var path = new Path
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Fill = Solid(fill),
            };
            if (data is not null) path.Data = Geometry.Parse(data);
            return path;
        }

        Background = Solid(0xFF0A0A0D);

        // ==================== Reproductor y contenedor ====================

        PlayerView = Named(new VideoView(), "PlayerView");
        Content = PlayerView;

        var root = new Panel { Background = Solid(0x01000000) };
        root.KeyDown += OnContentKey;
        root.PointerMoved += OnContentPointerMoved;
        PlayerView.Content = root;

        // ==================== Interfaz principal ====================

        MainUi = Named(new Grid { ColumnDefinitions = new ColumnDefinitions("190,*") }, "MainUi");
        root.Children.Add(MainUi);

        Rail = Named(new Border { Width = XtTheme.RailWidth, Background = Solid(0xFF14141A) }, "Rail");
        MainUi.Children.Add(Rail);

        var railDock = new DockPanel();
        Rail.Child = railDock;

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 16, 12, 18),
        };
        DockPanel.SetDock(brand, Dock.Top);
        railDock.Children.Add(brand);

        var markImage = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://LorvoLin/Assets/lorvolin_mark.png"))),
            Width = 40,
            Height = 40,
        };
        RenderOptions.SetBitmapInterpolationMode(markImage, BitmapInterpolationMode.HighQuality);
        brand.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            Width = 40,
            Height = 40,
            ClipToBounds = true,
            Child = markImage,
        });

        brand.Children.Add(new TextBlock
        {
            FontSize = 24,
            FontWeight = FontWeight.ExtraBold,
            LetterSpacing = -0.5,
            FontFamily = new FontFamily("avares://LorvoLin/Assets/Fonts/sora_extrabold.ttf#Sora"),
            VerticalAlignment = VerticalAlignment.Center,
            Inlines = new InlineCollection
            {
                new Run("Epic") { Foreground = Solid(0xFFF5F5F7) },
                new Run("TV") { Foreground = Solid(0xFFFF5B2E) },
            },
        });

        TabList = Named(new ListBox
        {
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4),
            ItemTemplate = TabItemTemplate,
        }, "TabList");
        TabList.SelectionChanged += OnTabChanged;
        railDock.Children.Add(TabList);

        TabContent = Named(new ContentControl(), "TabContent");
        Grid.SetColumn(TabContent, 1);
        MainUi.Children.Add(TabContent);

        // ==================== Pantalla completa ====================

        FullscreenOverlay = Named(new Panel { IsVisible = false, Background = Solid(0x00FFFFFF) }, "FullscreenOverlay");
        FullscreenOverlay.PointerPressed += OnFsSurfacePressed;
        root.Children.Add(FullscreenOverlay);

        FsControls = Named(new DockPanel(), "FsControls");
        FullscreenOverlay.Children.Add(FsControls);

        var topBar = new Border { Background = Solid(0x80000000), Padding = new Thickness(16) };
        DockPanel.SetDock(topBar, Dock.Top);
        FsControls.Children.Add(topBar);

        var topGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        topBar.Child = topGrid;

        FsBackIcon = Named(Icon(null, 22, 0xFFF5F5F7), "FsBackIcon");
        FsBackButton = Named(new Button
        {
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 14, 0),
            Content = FsBackIcon,
        }, "FsBackButton");
        FsBackButton.Click += OnFsBack;
        ToolTip.SetTip(FsBackButton, "Salir de pantalla completa");
        topGrid.Children.Add(FsBackButton);

        FsChannelName = Named(new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFF5F5F7),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "FsChannelName");
        Grid.SetColumn(FsChannelName, 1);
        topGrid.Children.Add(FsChannelName);

        var episodesContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        episodesContent.Children.Add(Icon("M4,6 H2 V20 C2,21.1 2.9,22 4,22 H18 V20 H4 Z M20,2 H8 C6.9,2 6,2.9 6,4 V16 C6,17.1 6.9,18 8,18 H20 C21.1,18 22,17.1 22,16 V4 C22,2.9 21.1,2 20,2 Z M12,14.5 V5.5 L18,10 Z", 18, 0xFFFFFFFF));
        episodesContent.Children.Add(new TextBlock
        {
            Text = "Episodios",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        });
        FsEpisodesButton = Named(new Button
        {
            IsVisible = false,
            Background = Solid(0x24FFFFFF),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 0),
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = episodesContent,
        }, "FsEpisodesButton");
        Grid.SetColumn(FsEpisodesButton, 2);
        FsEpisodesButton.Click += OnFsEpisodes;
        topGrid.Children.Add(FsEpisodesButton);

        FsPipButton = Named(new Button
        {
            Background = Solid(0x24FFFFFF),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(0),
            Width = 34,
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Icon("M19,11 H11 V17 H19 Z M23,19 V4.98 C23,3.88 22.1,3 21,3 H3 C1.9,3 1,3.88 1,4.98 V19 C1,20.1 1.9,21 3,21 H21 C22.1,21 23,20.1 23,19 Z M21,19.02 H3 V4.97 H21 Z", 18, 0xFFF5F5F7),
        }, "FsPipButton");
        Grid.SetColumn(FsPipButton, 3);
        FsPipButton.Click += OnFsPip;
        ToolTip.SetTip(FsPipButton, "Imagen en imagen");
        topGrid.Children.Add(FsPipButton);

        FsOsIcon = Named(Icon("M7,14 H5 V19 H10 V17 H7 Z M5,10 H7 V7 H10 V5 H5 Z M17,17 H14 V19 H19 V14 H17 Z M14,5 V7 H17 V10 H19 V5 Z", 18, 0xFFF5F5F7), "FsOsIcon");
        FsOsButton = Named(new Button
        {
            Background = Solid(0x24FFFFFF),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(0),
            Width = 34,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = FsOsIcon,
        }, "FsOsButton");
        Grid.SetColumn(FsOsButton, 4);
        FsOsButton.Click += OnFsOsToggle;
        ToolTip.SetTip(FsOsButton, "Pantalla completa (Ctrl+F)");
        topGrid.Children.Add(FsOsButton);

        var bottomBar = new Border { Background = Solid(0x80000000), Padding = new Thickness(16, 10) };
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        FsControls.Children.Add(bottomBar);

        var bottomStack = new StackPanel { Spacing = 6 };
        bottomBar.Child = bottomStack;

        FsTransport = Named(new Grid
        {
            IsVisible = false,
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*,Auto"),
        }, "FsTransport");
        bottomStack.Children.Add(FsTransport);

        FsPrevEpisode = Named(new Button
        {
            IsVisible = false,
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = Icon("M6,6 H8 V18 H6 Z M9.5,12 L18,6 V18 Z", 18, 0xFFF5F5F7),
        }, "FsPrevEpisode");
        FsPrevEpisode.Click += OnFsPrevEpisode;
        ToolTip.SetTip(FsPrevEpisode, "Episodio anterior");
        FsTransport.Children.Add(FsPrevEpisode);

        var back10 = new Button
        {
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "⟲ 10", FontSize = 15, Foreground = Solid(0xFFF5F5F7) },
        };
        Grid.SetColumn(back10, 1);
        back10.Click += OnFsBack10;
        FsTransport.Children.Add(back10);

        FsPlayIcon = Named(Icon(null, 18, 0xFFF5F5F7), "FsPlayIcon");
        FsPlayIcon.HorizontalAlignment = HorizontalAlignment.Center;
        FsPlayIcon.VerticalAlignment = VerticalAlignment.Center;
        FsPlayPause = Named(new Button
        {
            Background = Solid(0x24FFFFFF),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Width = 44,
            Height = 44,
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = FsPlayIcon,
        }, "FsPlayPause");
        Grid.SetColumn(FsPlayPause, 2);
        FsPlayPause.Click += OnFsPlayPause;
        FsTransport.Children.Add(FsPlayPause);

        var fwd10 = new Button
        {
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "10 ⟳", FontSize = 15, Foreground = Solid(0xFFF5F5F7) },
        };
        Grid.SetColumn(fwd10, 3);
        fwd10.Click += OnFsFwd10;
        FsTransport.Children.Add(fwd10);

        FsNextEpisode = Named(new Button
        {
            IsVisible = false,
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = Icon("M16,6 H18 V18 H16 Z M6,6 L14.5,12 L6,18 Z", 18, 0xFFF5F5F7),
        }, "FsNextEpisode");
        Grid.SetColumn(FsNextEpisode, 4);
        FsNextEpisode.Click += OnFsNextEpisode;
        ToolTip.SetTip(FsNextEpisode, "Episodio siguiente");
        FsTransport.Children.Add(FsNextEpisode);

        FsTimeText = Named(new TextBlock
        {
            Text = "0:00",
            FontSize = 13,
            Foreground = Solid(0xFFF5F5F7),
            Margin = new Thickness(16, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "FsTimeText");
        Grid.SetColumn(FsTimeText, 5);
        FsTransport.Children.Add(FsTimeText);

        FsSeekSlider = Named(new Slider
        {
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center,
        }, "FsSeekSlider");
        Grid.SetColumn(FsSeekSlider, 6);
        FsTransport.Children.Add(FsSeekSlider);

        FsDurationText = Named(new TextBlock
        {
            Text = "",
            FontSize = 13,
            Foreground = Solid(0xFFA6A6B3),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "FsDurationText");
        Grid.SetColumn(FsDurationText, 7);
        FsTransport.Children.Add(FsDurationText);

        var toolsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        bottomStack.Children.Add(toolsRow);

        FsMuteButton = Named(new Button
        {
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
        }, "FsMuteButton");
        FsMuteButton.Click += OnFsMute;
        toolsRow.Children.Add(FsMuteButton);

        FsVolumeSlider = Named(new Slider
        {
            Width = 140,
            Minimum = 0,
            Maximum = 100,
            VerticalAlignment = VerticalAlignment.Center,
        }, "FsVolumeSlider");
        FsVolumeSlider.ValueChanged += OnFsVolume;
        toolsRow.Children.Add(FsVolumeSlider);

        FsScaleIcon = Named(Icon(null, 18, 0xFFF5F5F7), "FsScaleIcon");
        FsScaleText = Named(new TextBlock { Text = "Ajustar", FontSize = 14, Foreground = Solid(0xFFF5F5F7) }, "FsScaleText");
        var scaleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        scaleContent.Children.Add(FsScaleIcon);
        scaleContent.Children.Add(FsScaleText);
        FsScaleButton = Named(new Button
        {
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = scaleContent,
        }, "FsScaleButton");
        FsScaleButton.Click += OnFsScale;
        toolsRow.Children.Add(FsScaleButton);

        FsAudioText = Named(new TextBlock { Text = "Audio", FontSize = 14, Foreground = Solid(0xFFF5F5F7) }, "FsAudioText");
        FsAudioButton = Named(new Button
        {
            IsVisible = false,
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = FsAudioText,
        }, "FsAudioButton");
        FsAudioButton.Click += OnFsAudio;
        toolsRow.Children.Add(FsAudioButton);

        FsSubsText = Named(new TextBlock { Text = "Subtítulos", FontSize = 14, Foreground = Solid(0xFFF5F5F7) }, "FsSubsText");
        FsSubsButton = Named(new Button
        {
            IsVisible = false,
            Background = Solid(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Content = FsSubsText,
        }, "FsSubsButton");
        FsSubsButton.Click += OnFsSubs;
        toolsRow.Children.Add(FsSubsButton);

        FsLiveText = Named(new TextBlock
        {
            FontSize = 14,
            Foreground = Solid(0xFFA6A6B3),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 520,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "FsLiveText");
        toolsRow.Children.Add(FsLiveText);

        var epgContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        epgContent.Children.Add(Icon("M3,13h2v-2H3V13z M3,17h2v-2H3V17z M3,9h2V7H3V9z M7,13h14v-2H7V13z M7,17h14v-2H7V17z M7,7v2h14V7H7z", 18, 0xFFFFFFFF));
        epgContent.Children.Add(new TextBlock
        {
            Text = "Programación",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        });
        FsEpgButton = Named(new Button
        {
            IsVisible = false,
            Background = Solid(0x24FFFFFF),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Content = epgContent,
        }, "FsEpgButton");
        FsEpgButton.Click += OnFsEpg;
        toolsRow.Children.Add(FsEpgButton);

        FsControls.Children.Add(new Panel());

        FsResumeHost = Named(new Panel { IsVisible = false, Background = Solid(0xE6000000) }, "FsResumeHost");
        FullscreenOverlay.Children.Add(FsResumeHost);

        FsEpgHost = Named(new Panel { IsVisible = false, Background = Solid(0x73000000) }, "FsEpgHost");
        FsEpgHost.PointerPressed += OnFsEpgBackdrop;
        FullscreenOverlay.Children.Add(FsEpgHost);

        FsEpisodesHost = Named(new Panel { IsVisible = false, Background = Solid(0x59000000) }, "FsEpisodesHost");
        FsEpisodesHost.PointerPressed += OnFsEpisodesBackdrop;
        FullscreenOverlay.Children.Add(FsEpisodesHost);

        // ==================== Imagen en imagen ====================

        PipLayer = Named(new Panel { IsVisible = false, Background = Solid(0x01000000) }, "PipLayer");
        PipLayer.PointerPressed += OnPipPressed;
        PipLayer.PointerMoved += OnPipMoved;
        PipLayer.PointerReleased += OnPipReleased;
        PipLayer.PointerExited += OnPipExited;
        FullscreenOverlay.Children.Add(PipLayer);

        PipButtons = Named(new Panel { IsVisible = false, Background = Solid(0x59000000) }, "PipButtons");
        PipLayer.Children.Add(PipButtons);

        var pipCorner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        PipButtons.Children.Add(pipCorner);

        var pipBack = new Button
        {
            Background = Solid(0x66000000),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(7),
            Content = Icon("M19,7 H11 V13 H19 Z M21,3 H3 C1.9,3 1,3.9 1,5 V19 C1,20.1 1.9,21 3,21 H21 C22.1,21 23,20.1 23,19 V5 C23,3.9 22.1,3 21,3 Z M21,19 H3 V5 H21 Z", 16, 0xFFFFFFFF),
        };
        pipBack.Click += OnPipBack;
        ToolTip.SetTip(pipBack, "Volver a la app");
        pipCorner.Children.Add(pipBack);

        var pipClose = new Button
        {
            Background = Solid(0x66000000),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(7),
            Content = Icon("M19,6.41 L17.59,5 L12,10.59 L6.41,5 L5,6.41 L10.59,12 L5,17.59 L6.41,19 L12,13.41 L17.59,19 L19,17.59 L13.41,12 Z", 16, 0xFFFFFFFF),
        };
        pipClose.Click += OnPipClose;
        ToolTip.SetTip(pipClose, "Cerrar");
        pipCorner.Children.Add(pipClose);

        PipPlayIcon = Named(Icon(null, 20, 0xFFFFFFFF), "PipPlayIcon");
        PipPlayIcon.HorizontalAlignment = HorizontalAlignment.Center;
        PipPlayIcon.VerticalAlignment = VerticalAlignment.Center;
        var pipPlayPause = new Button
        {
            Background = Solid(0x80000000),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(999),
            Width = 52,
            Height = 52,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = PipPlayIcon,
        };
        pipPlayPause.Click += OnPipPlayPause;
        PipButtons.Children.Add(pipPlayPause);

        var gripIcon = Icon("M22,22 H16 L22,16 Z M22,12 L12,22 H9 L22,9 Z", 12, 0xCCFFFFFF);
        gripIcon.HorizontalAlignment = HorizontalAlignment.Right;
        gripIcon.VerticalAlignment = VerticalAlignment.Bottom;
        gripIcon.Margin = new Thickness(4);
        PipResizeGrip = Named(new Border
        {
            Width = 22,
            Height = 22,
            Background = Solid(0x01000000),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            Child = gripIcon,
        }, "PipResizeGrip");
        PipResizeGrip.PointerPressed += OnPipPressed;
        PipResizeGrip.PointerMoved += OnPipMoved;
        PipResizeGrip.PointerReleased += OnPipReleased;
        PipButtons.Children.Add(PipResizeGrip);

        // ==================== Precarga ====================

        Preloader = Named(new StackPanel
        {
            IsVisible = false,
            IsHitTestVisible = false,
            Spacing = 12,
            Margin = new Thickness(XtTheme.RailWidth, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, "Preloader");
        root.Children.Add(Preloader);

        PreloaderSpinner = Named(new Path
        {
            Width = 44,
            Height = 44,
            Stretch = Stretch.None,
            Stroke = Solid(0xFFFF5B2E),
            StrokeThickness = 4,
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M 22,2 A 20,20 0 1 1 2,22"),
            HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new RotateTransform(),
        }, "PreloaderSpinner");
        Preloader.Children.Add(PreloaderSpinner);

        PreloaderText = Named(new TextBlock
        {
            Text = "Conectando…",
            FontSize = 16,
            Foreground = Solid(0xFFA6A6B3),
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "PreloaderText");
        Preloader.Children.Add(PreloaderText);

        // ==================== Actualizaciones ====================

        UpdateCard = Named(new Border
        {
            IsVisible = false,
            Width = 360,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Solid(0xFF1C1C24),
            BorderBrush = Solid(0x33FFFFFF),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            BoxShadow = BoxShadows.Parse("0 8 32 0 #80000000"),
        }, "UpdateCard");
        root.Children.Add(UpdateCard);

        var updateStack = new StackPanel { Spacing = 10 };
        UpdateCard.Child = updateStack;

        UpdateTitle = Named(new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            Foreground = Solid(0xFFF5F5F7),
            TextWrapping = TextWrapping.Wrap,
        }, "UpdateTitle");
        updateStack.Children.Add(UpdateTitle);

        UpdateNotes = Named(new TextBlock
        {
            FontSize = 13,
            Foreground = Solid(0xFFA6A6B3),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 120,
        }, "UpdateNotes");
        updateStack.Children.Add(UpdateNotes);

        UpdateProgress = Named(new ProgressBar
        {
            IsVisible = false,
            Minimum = 0,
            Maximum = 1,
            Height = 6,
            Foreground = Solid(0xFFFF5B2E),
        }, "UpdateProgress");
        updateStack.Children.Add(UpdateProgress);

        UpdateStatus = Named(new TextBlock
        {
            IsVisible = false,
            FontSize = 12,
            Foreground = Solid(0xFFA6A6B3),
            TextWrapping = TextWrapping.Wrap,
        }, "UpdateStatus");
        updateStack.Children.Add(UpdateStatus);

        UpdateButtons = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        }, "UpdateButtons");
        updateStack.Children.Add(UpdateButtons);

        UpdateLater = Named(new Button
        {
            Content = "Más tarde",
            Background = Solid(0x00FFFFFF),
            Foreground = Solid(0xFFA6A6B3),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8),
        }, "UpdateLater");
        UpdateLater.Click += OnUpdateLater;
        UpdateButtons.Children.Add(UpdateLater);

        UpdateNow = Named(new Button
        {
            Content = "Actualizar",
            Background = Solid(0xFFFF5B2E),
            Foreground = Solid(0xFFFFFFFF),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 8),
        }, "UpdateNow");
        UpdateNow.Classes.Add("accent");
        UpdateNow.Click += OnUpdateNow;
        UpdateButtons.Children.Add(UpdateNow);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
