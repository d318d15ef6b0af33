using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using LorvoLin.Core.Catalog;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Un canal de "Vistos recientemente" abre En vivo y suena ese canal, no el último visto.</summary>
public sealed class RecentsTests
{
    [AvaloniaFact]
    public async Task UnCanalRecienteSuenaEnVezDelUltimoVisto()
    {
        var start = typeof(StartupTests).GetMethod("StartAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        var life = await (Task<ClassicDesktopStyleApplicationLifetime>)start.Invoke(null, [true, """{"lastPlayCode":"pe_america"}"""])!;
        var home = life.MainWindow!.GetVisualDescendants().OfType<HomeView>().Single();
        typeof(HomeView).GetMethod("OnRecentOpened", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(home, [new RecentEntry("pe_panamericana", RecentKind.Live, "Panamericana", 5, null)]);
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.SystemIdle); // tras el autoplay encolado
        var current = (Channel?)typeof(HomeView).GetField("_current", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(home);
        Assert.Equal("pe_panamericana", current?.PlayCode);
    }
}
