/*
 * Drives the app's Avalonia views headlessly against the stub portal's catalog. Each test builds a
 * view, reads visible texts or finds buttons in its logical tree, and raises Click events directly
 * instead of simulating input. Asynchronous loads are awaited by polling with Until, while queued
 * UI work is flushed with Dispatcher.UIThread.RunJobs. Every test loads AppConfig from a new temp
 * file, so favorites and recents do not carry over between tests.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LorvoLin.App.Services;
using LorvoLin.App.Views;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Epg;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Las vistas que abre HomeView, contra el catálogo del portal sustituto.</summary>
public sealed class ViewsTests
{
    /// <summary>
    /// Reads the shipped seed in place, unlike VodCatalogTests.NewCatalog which copies it, with
    /// adult content off.
    /// </summary>
    private static VodCatalog Catalog() => new(new PortalClient(),
        Path.Combine(AppContext.BaseDirectory, "Data", "vod_seed.json"), () => false);

    private static AppConfig Config() => AppConfig.Load(Path.GetTempFileName());

    /// <summary>Textos visibles: TextBlocks y botones con texto.</summary>
    private static List<string> Texts(Control root) => root.GetLogicalDescendants()
        .Select(c => c switch { TextBlock t => t.Text, Button { Content: string s } => s, _ => null })
        .OfType<string>().ToList();

    /// <summary>
    /// Clicks the first button whose string content, or any TextBlock inside it, equals text. First
    /// throws when nothing matches, which fails the test.
    /// </summary>
    private static void Click(Control root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content as string == text || ((Control)b).GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))
        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 300 times at 50 ms intervals, about 15 seconds, then asserts, so a timeout
        // fails as an assertion.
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
        // The resolver turns a stored play code back into a channel. Only ch's code resolves here.
        var view = new FavoritesView(Catalog(), config, code => code == ch.PlayCode ? ch : null);
        string? vod = null; Channel? played = null;
        view.VodRequested += id => vod = id;
        view.ChannelRequested += c => played = c;

        // Clicking each favorite raises its event: the title reports its content id, and the
        // channel reports the same Channel instance.
        Click(view, "Título favorito");
        Click(view, "Canal favorito");
        Assert.Equal("fav1", vod);
        Assert.Same(ch, played);

        // Toggling again removes the title. Reload is what makes the view drop it, and the channel
        // stays listed.
        config.ToggleFavorite(item);
        view.Reload();
        Assert.DoesNotContain("Título favorito", Texts(view));
        Assert.Contains("Canal favorito", Texts(view));
    }

    [AvaloniaFact]
    public async Task Inicio_pinta_hero_y_filas_al_cambiar_el_catalogo_y_abre_y_quita_recientes()
    {
        var catalog = Catalog();
        var config = Config();
        config.AddRecent(new RecentEntry("pc7", RecentKind.Live, "Canal siete", 7, null));
        // Starts as null! because the remove callback below captures view to refresh it after
        // deleting the recent.
        InicioView view = null!;
        RecentEntry? opened = null;
        string? vod = null;
        view = new InicioView(catalog, () => config.Recents, r => opened = r,
            r => { config.RemoveRecent(r); view.Refresh(); }, _ => { }, _ => { });
        view.VodRequested += id => vod = id;
        // Before the catalog loads there is no hero, so there is no "Ver ficha" button.
        Assert.DoesNotContain("Ver ficha", Texts(view));

        await catalog.LoadAsync();
        // The hero and curated rows appear only after load-driven catalog updates, so the test
        // polls instead of checking once.
        await Until(() => Texts(view).Contains("Ver ficha") && Texts(view).Contains("Top 15 películas"));
        Assert.Contains("Películas", Texts(view));
        Click(view, "Ver ficha");
        Assert.Equal(catalog.Hero[0].ContentId, vod);

        Click(view, "Canal siete");
        Assert.Equal("pc7", opened?.Id);
        // The remove button is found by its tooltip. Its callback deletes the entry from config
        // and refreshes the view.
        view.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is "Quitar de recientes")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.DoesNotContain("Canal siete", Texts(view));

        // Lo visto mientras Inicio no se muestra aparece al volver a él.
        var window = new Window { Content = view };
        // A recent added while the view is detached must show once the view is attached again,
        // without an explicit Refresh.
        window.Show();
        window.Content = null;
        config.AddRecent(new RecentEntry("pc9", RecentKind.Live, "Canal nueve", 9, null));
        window.Content = view;
        Assert.Contains("Canal nueve", Texts(view));
    }

    [AvaloniaFact]
    public async Task Elegir_en_el_menu_de_un_chip_deja_una_sola_fila_de_chips()
    {
        var view = new VodSectionView(Catalog(), "Películas");
        new Window { Content = view }.Show();
        await Until(() => Texts(view).Contains("Años luz"));
        Click(view, "Más recientes");
        // The open flyout lives in a private field, so reflection reads it to click the indented
        // menu entry.
        var menu = (Flyout)typeof(VodSectionView).GetField("_openFlyout", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        Click((Control)menu.Content!, "    Mejor valorados");
        // Exactly one visible text may read "Mejor valorados", meaning a single chip row rather
        // than a duplicated one.
        Assert.Single(Texts(view), "Mejor valorados");
    }

    [AvaloniaFact]
    public void Ver_todo_tras_buscar_cierra_todos_los_grupos()
    {
        var latina = new Channel("Latina", 2, "m2", "", 0, "pe2", "", "Perú", 1);
        var view = new LiveView(Config(), [latina, new Channel("Canal N", 8, "m8", "", 0, "pe8", "", "Noticias", 2)],
            new EpgRepository(Path.GetTempFileName()));
        var list = view.FindControl<ListBox>("ChannelList")!;
        // Sin canal sonando, la búsqueda también filtra.
        view.FindControl<TextBox>("SearchBox")!.Text = "canal";
        // RunJobs applies the queued search. "canal" matches "Canal N" regardless of case, but not
        // "Latina".
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Canal N"], list.Items.OfType<ChannelRowVm>().Select(r => r.Name));
        view.SetCurrent(latina);
        view.FindControl<TextBox>("SearchBox")!.Text = "na";
        Dispatcher.UIThread.RunJobs();
        Click(view, "Ver todo ›");
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(list.Items, r => r is ChannelRowVm);
    }

    [AvaloniaFact]
    public void Explorar_pinta_una_tarjeta_por_id_y_llena_cada_fila()
    {
        var items = Enumerable.Range(1, 10).Select(i => new VodItem($"t{i}", $"Título {i}", "7.0", "", "", "Drama", "2020", "movie")).ToList();
        // The source returns ten items plus a repeat of the first, which must not produce an
        // eleventh card.
        var view = new VodSectionView(Catalog(), "Explorar", () => [.. items, items[0]], true);
        new Window { Content = view, Width = 800, Height = 600 }.Show();
        Dispatcher.UIThread.RunJobs();
        var cards = view.GetLogicalDescendants().OfType<WrapPanel>().First().Children;
        Assert.Equal(10, cards.Count);
        // 744 px de ancho útil: caben 5 columnas de 120 px con su separación, y la fila las lleva todas.
        Assert.Equal(5, cards.Count(c => c.Bounds.Y == cards[0].Bounds.Y));
    }

    [AvaloniaFact]
    public async Task Ficha_de_serie_cambia_de_temporada_y_reproduce_el_episodio()
    {
        var view = new VodDetailView(Catalog(), Config(), "300101");
        (VodItem Item, string Id, int? Number)? play = null;
        view.PlayRequested += (item, id, n) => play = (item, id, n);
        await Until(() => Texts(view).Contains("Temporada 2"));
        Assert.Contains("Capítulo 6", Texts(view));

        Click(view, "Temporada 2");
        // The season switch loads asynchronously, so the test waits for ActiveSeasonNumber. Season
        // 2 has no sixth episode.
        await Until(() => view.ActiveSeasonNumber == 2);
        Assert.Equal("300102", view.ActiveSeasonId);
        Assert.DoesNotContain("Capítulo 6", Texts(view));
        Click(view, "Capítulo 3");
        // PlayRequested carries the item the view opened (300101), the chosen episode's id from
        // season 2 and its number.
        Assert.Equal(("300101", "30010203", 3), (play?.Item.ContentId, play?.Id, play?.Number));
    }

    [AvaloniaTheory]
    [InlineData("e", "27 resultados")]
    [InlineData("zzz", "Sin resultados para \"zzz\".")]
    public async Task Busqueda_en_seccion_pagina_con_VodSearchPager(string query, string expected)
    {
        var view = new VodSectionView(Catalog(), "Películas");
        view.GetLogicalDescendants().OfType<TextBox>().First().Text = query;
        await Until(() => Texts(view).Contains(expected));
        // For "e", the label shows 27 and cards keep arriving over two result pages until all 27
        // are shown. For "zzz", only the empty-result message is awaited.
        if (query == "e") await Until(() => view.GetLogicalDescendants().OfType<WrapPanel>().First().Children.Count == 27);
    }
}
