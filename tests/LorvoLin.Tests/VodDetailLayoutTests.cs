using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>La ficha en una ventana real: con el fondo ya cargado, el título sigue a la vista.</summary>
public sealed class VodDetailLayoutTests
{
    [AvaloniaFact]
    public async Task Ficha_deja_el_titulo_a_la_vista_con_el_fondo_cargado()
    {
        var catalog = new VodCatalog(new PortalClient(), Path.Combine(AppContext.BaseDirectory, "Data", "vod_seed.json"), () => false);
        var view = new VodDetailView(catalog, AppConfig.Load(Path.GetTempFileName()), "300120");
        var window = new Window { Width = 1100, Height = 720, Content = view };
        window.Show();
        TextBlock? title = null;
        // Se espera al título y luego a las imágenes (carátula y fondo del sustituto).
        for (int i = 0; i < 300 && title is null; i++, await Task.Delay(50))
            title = view.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "Frontera norte");
        for (int i = 0; i < 40; i++, await Task.Delay(50)) Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Assert.True(title!.TranslatePoint(default, window) is { Y: < 720 });
    }
}
