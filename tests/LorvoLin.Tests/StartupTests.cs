/*
 * Boots the real App on the headless Avalonia platform and checks what the user meets first: the
 * login window without a session, the main window and its tabs with one, live playback through the
 * relay, a VOD section and the resume prompt for a movie. StartAsync gives every call a new data
 * folder and writes account.json and the settings file there. It then initialises AccountSession
 * and optionally signs in, all before App starts, so App starts from that state. HomeNavTests
 * reuses StartAsync and Home. Private members of HomeView are reached by reflection, so renaming
 * them fails only at run time.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using LorvoLin.App;
using AppProgram = LorvoLin.App.Program;
using LorvoLinApp = LorvoLin.App.App;
using MainWindow = LorvoLin.App.MainWindow;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using LorvoLin.Relay;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>El arranque del programa como lo hace App: entrada o ventana principal, su barra de
/// pestañas, el en vivo por el relay, una sección VOD y la reanudación de una película.</summary>
public sealed class StartupTests
{
    // Carpeta de datos nueva (XDG_CONFIG_HOME) con la identidad del equipo de pruebas y los ajustes dados.
    internal static async Task<ClassicDesktopStyleApplicationLifetime> StartAsync(bool signedIn, string settings = "{}")
    {
        // Each call gets a new empty temporary directory, and DataDir is read only after the
        // variable is set.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var dir = AppProgram.DataDir();
        File.WriteAllText(Path.Combine(dir, "account.json"), """{"DeviceId":"pruebas-arranque"}""");
        File.WriteAllText(Path.Combine(dir, AppProgram.SettingsFile), settings);
        AccountSession.Init(dir);
        WarmDummyVlc();
        // LoginAsync returns null on success, so any message fails the test here.
        if (signedIn) Assert.Null(await AccountSession.LoginAsync("familia", "familia2024"));
        var life = new ClassicDesktopStyleApplicationLifetime();
        // Calling OnFrameworkInitializationCompleted directly makes App pick and create its first
        // window on this lifetime.
        new LorvoLinApp { ApplicationLifetime = life }.OnFrameworkInitializationCompleted();
        // Sin el reinicio al cerrar sesión que App engancha: aquí cerraría el proceso de los tests.
        typeof(AccountSession).GetField(nameof(AccountSession.SignedOut), BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        life.MainWindow!.Show();
        return life;
    }

    // Sin pantalla, VLC caería a su salida de texto, que cierra el proceso: salidas nulas.
    internal static void WarmDummyVlc()
    {
        // Warm is filled at most once per test process, and later calls return at once.
        if (VlcPlayer.Warm is not null) return;
        VlcPlayer.InitializeCore();
        // Warm is replaced by a completed task holding a LibVLC with dummy video and audio
        // outputs, so players get it without waiting.
        typeof(VlcPlayer).GetProperty(nameof(VlcPlayer.Warm))!.SetValue(null, Task.FromResult(new LibVLC("--vout=dummy", "--aout=dummy")));
    }

    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        // Tries up to 150 times, 100 ms apart (about 15 s), until probe returns something
        // non-null.
        for (var i = 0; i < 150; i++, await Task.Delay(100))
            if (probe() is { } found) return found;
        throw new TimeoutException();
    }

    internal static HomeView Home(ClassicDesktopStyleApplicationLifetime life) =>
        life.MainWindow!.GetVisualDescendants().OfType<HomeView>().Single();

    private static List<TabVm> Tabs(HomeView home) =>
        (List<TabVm>)home.FindControl<ListBox>("TabList")!.ItemsSource!;

    private static void Select(HomeView home, string key) =>
        home.FindControl<ListBox>("TabList")!.SelectedItem = Tabs(home).Single(t => t.Key == key);

    /// <summary>
    /// Matches only buttons whose Content is exactly that string.
    /// </summary>
    private static void Click(Control root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task SinSesionAbreElLoginYAlEntrarLaVentanaPrincipal()
    {
        var life = await StartAsync(signedIn: false);
        var login = Assert.IsType<LoginWindow>(life.MainWindow);
        var fields = login.GetVisualDescendants().OfType<TextBox>().ToList();
        fields[0].Text = "familia";
        fields[1].Text = "familia2024";
        Click(login, "Entrar");
        // Sign-in has worked once the lifetime's MainWindow becomes a MainWindow.
        await Until(() => life.MainWindow as MainWindow);
        Assert.True(AccountSession.HasSession);
    }

    [AvaloniaTheory]
    [InlineData("{}", false)]
    [InlineData("""{"adultEnabled":true}""", true)]
    public async Task ConSesionAbreLaVentanaPrincipalConSusPestanas(string settings, bool adultos)
    {
        var home = Home(await StartAsync(signedIn: true, settings));
        var keys = Tabs(home).Select(t => t.Key).ToList();
        Assert.Equal("inicio", keys[0]);
        Assert.Contains("live", keys);
        // The adult tab must appear exactly when adultEnabled is true in settings.
        Assert.Equal(adultos, keys.Contains("adultos"));
        Assert.IsType<InicioView>(home.FindControl<ContentControl>("TabContent")!.Content);
    }

    [AvaloniaFact]
    public async Task EnVivoReproduceElPrimerCanalPorElRelay()
    {
        var home = Home(await StartAsync(signedIn: true));
        Select(home, "live");
        // The relay is private to HomeView, and its BaseUrl is needed to prove that the player's
        // MRL goes through it.
        var relay = (RelayServer)typeof(HomeView).GetField("_relay", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(home)!;
        var player = home.FindControl<VideoView>("PlayerView")!.MediaPlayer!;
        var mrl = await Until(() => player.Media?.Mrl);
        Assert.StartsWith(relay.BaseUrl, mrl);
    }

    [AvaloniaFact]
    public async Task UnaSeccionVodMuestraLosTitulosDelCatalogo()
    {
        var home = Home(await StartAsync(signedIn: true));
        Select(home, "peliculas");
        var section = Assert.IsType<VodSectionView>(home.FindControl<ContentControl>("TabContent")!.Content);
        await Until(() => section.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "Años luz"));
    }

    [AvaloniaFact]
    public async Task UnaPeliculaConPosicionGuardadaOfreceReanudar()
    {
        // positions holds 60000 for 100127, the id opened below, so the detail view has a saved
        // position to offer.
        var home = Home(await StartAsync(signedIn: true, """{"positions":{"100127":60000}}"""));
        typeof(HomeView).GetMethod("OpenVod", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(home, ["100127"]);
        var detail = Assert.IsType<VodDetailView>(home.FindControl<ContentControl>("TabContent")!.Content);
        await Until(() => detail.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == "▶  Reproducir"));
        Click(detail, "▶  Reproducir");
        var resume = home.FindControl<Panel>("FsResumeHost")!;
        await Until(() => resume.IsVisible ? resume : null);

        // Salir sin elegir: pasada la cuenta atrás (8 s) la película no vuelve a arrancar sola.
        home.SetFullscreen(false);
        // 9 s covers the 8 s countdown with a second to spare.
        await Task.Delay(TimeSpan.FromSeconds(9));
        var position = (DispatcherTimer)typeof(HomeView).GetField("_positionTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(home)!;
        // The position timer runs only while the movie plays, so a disabled timer shows it did not
        // start.
        Assert.False(position.IsEnabled);
    }
}
