using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Las vistas que abre HomeView, contra el catálogo del portal sustituto.</summary>
public sealed class ViewsTests
{
    private static VodCatalog Catalog() => new(new PortalClient(),
        Path.Combine(AppContext.BaseDirectory, "Data", "vod_seed.json"), () => false);

    private static AppConfig Config() => AppConfig.Load(Path.GetTempFileName());

    /// <summary>Textos visibles: TextBlocks y botones con texto.</summary>
    private static List<string> Texts(Control root) => root.GetLogicalDescendants()
        .Select(c => c switch { TextBlock t => t.Text, Button { Content: string s } => s, _ => null })
        .OfType<string>().ToList();

    private static void Click(Control root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content as string == text || ((Control)b).GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))
        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [AvaloniaFact]
    public void Favoritos_lista_titulo_y_canal_y_quita_el_desmarcado()
    {
        var config = Config();
        var item = new VodItem("fav1", "Título favorito", "7.5", "", "", "Drama", "2020", "movie");
        var ch = new Channel("Canal favorito", 5, "", "", 0, "pc5", "", "TDT");
        config.ToggleFavorite(item);
        config.ToggleFavorite(AppConfig.LiveId(ch));
        var view = new FavoritesView(Catalog(), config, code => code == ch.PlayCode ? ch : null);
        string? vod = null; Channel? played = null;
        view.VodRequested += id => vod = id;
        view.ChannelRequested += c => played = c;

        Click(view, "Título favorito");
        Click(view, "Canal favorito");
        Assert.Equal("fav1", vod);
        Assert.Same(ch, played);

        config.ToggleFavorite(item);
        view.Reload();
        Assert.DoesNotContain("Título favorito", Texts(view));
        Assert.Contains("Canal favorito", Texts(view));
    }
}
