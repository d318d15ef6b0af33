/*
 * Drives a signed-in HomeView built by StartupTests. The playing channel is read from HomeView's
 * private _current field, and OnRecentOpened is invoked, both by reflection, so renaming either
 * breaks these tests only at run time.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using LorvoLin.Core.Catalog;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Qué canal acaba sonando al abrir un reciente y al zapear con las flechas.</summary>
public sealed class HomeNavTests
{
    private static async Task<HomeView> StartAsync(string settings) =>
        StartupTests.Home(await StartupTests.StartAsync(signedIn: true, settings));

    // Tras lo que el dispatcher tenga encolado (el autoplay de la pestaña va en Background).
    private static async Task<string?> CurrentAsync(HomeView home)
    {
        // An empty invoke at SystemIdle runs only after higher priorities, Background included,
        // have been drained.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.SystemIdle);
        return ((Channel?)typeof(HomeView).GetField("_current", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(home))?.PlayCode;
    }

    [AvaloniaFact]
    public async Task UnCanalRecienteSuenaEnVezDelUltimoVisto()
    {
        // lastPlayCode points to a different channel, so the test can tell the opened recent apart
        // from the last-watched autoplay.
        var home = await StartAsync("""{"lastPlayCode":"pe_america"}""");
        typeof(HomeView).GetMethod("OnRecentOpened", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(home, [new RecentEntry("pe_panamericana", RecentKind.Live, "Panamericana", 5, null)]);
        Assert.Equal("pe_panamericana", await CurrentAsync(home));
    }

    [AvaloniaFact]
    public async Task LaFlechaZapeaEnLaListaDeLaFuenteQueSuena()
    {
        var home = await StartAsync("""{"lastUltraPlayCode":"ultra~1001"}""");
        home.FindControl<ListBox>("TabList")!.SelectedItem = ((List<TabVm>)home.FindControl<ListBox>("TabList")!.ItemsSource!).Single(t => t.Key == "ultra");
        Assert.Equal("ultra~1001", await CurrentAsync(home));
        // Down moves to the next entry in the Ultra list, ultra~1001 to ultra~1002, rather than in
        // the live list.
        home.HandleKey(Key.Down);
        Assert.Equal("ultra~1002", await CurrentAsync(home));
    }
}
