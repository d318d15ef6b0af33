/*
 * Tests VodCatalog and the pager, search, detail and episode helpers built on it, against the stub
 * portal and shipped seed. LoadedCatalog loads one catalog for the whole class and records the
 * sections shown at the first Changed event, so seed rows can be compared with the live rows that
 * replace them. Tests that need their own load state call NewCatalog, which works on a private
 * copy of the seed file.
 */
using System.Globalization;
using System.Reflection;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Catálogo cargado una vez contra el sustituto; guarda lo que mostraba el primer Changed.</summary>
public sealed class LoadedCatalog : IAsyncLifetime
{
    /// <summary>
    /// Adult content is off for this shared catalog, so the Adultos row never appears in it.
    /// </summary>
    public VodCatalog Catalog { get; } = VodCatalogTests.NewCatalog(adult: false);
    public IReadOnlyList<VodSection>? Seeded { get; private set; }

    public async Task InitializeAsync()
    {
        // ??= keeps only the first snapshot, so later Changed events from the live load leave
        // Seeded as it was. The handler is attached before LoadAsync so the first event is not
        // missed.
        Catalog.Changed += () => Seeded ??= Catalog.Sections;
        await Catalog.LoadAsync();
    }

    public Task DisposeAsync() => Task.CompletedTask;
}

public class VodCatalogTests(LoadedCatalog f) : IClassFixture<LoadedCatalog>
{
    /// <summary>Como HomeView: el seed que se entrega, copiado a un directorio propio y escribible.</summary>
    internal static VodCatalog NewCatalog(bool adult, PortalClient? portal = null)
    {
        // Each call uses a new temp directory, so a catalog writing to its seed cannot touch the
        // shipped file or other catalogs.
        var seed = Path.Combine(Directory.CreateTempSubdirectory("lorvolin-vod").FullName, "vod_seed.json");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "vod_seed.json"), seed);
        return new VodCatalog(portal ?? new PortalClient(), seed, () => adult);
    }

    /// <summary>
    /// Starts a pager from the section's current state in the catalog: its column id, the items
    /// already shown and the portal total.
    /// </summary>
    private static VodSectionPager Pager(VodCatalog c, string title) =>
        new(c, title, c.ColumnIds[title], c.Section(title), c.Totals[title]);

    private static IEnumerable<string> Ids(IEnumerable<VodItem> items) => items.Select(i => i.ContentId);

    [Fact]
    public void Load_ShowsSeedThenLiveRowsHeroCuratedAndSweep()
    {
        string[] rows = ["Destacados", "Películas", "Series", "Kids", "Anime"];
        Assert.Equal(rows, f.Seeded!.Select(s => s.Title));
        Assert.Equal(["100127", "100120", "100106"], Ids(f.Seeded![1].Items));
        var c = f.Catalog;
        // Filas vivas en el mismo orden; Documentales no casa con ninguna y Adultos está apagado.
        Assert.Equal(rows, c.Sections.Select(s => s.Title));
        // The portal reports 28 films. The live row shows the first page of 24 plus the
        // re-uploaded older title from the sweep, placed first, for 25 in all.
        Assert.Equal(28, c.Totals["Películas"]);
        Assert.Equal(4, c.Section("Anime").Count);
        // Primera página de 24 más el título viejo re-subido que trae el barrido, arriba.
        Assert.Equal(25, c.Section("Películas").Count);
        Assert.Equal("100102", c.Section("Películas")[0].ContentId);
        Assert.True(c.HeroReady);
        Assert.NotEmpty(c.Hero);
        Assert.Equal(["Top 15 películas", "Top 15 series", "Lo más visto en Netflix"], c.Curated.Select(r => r.Title));
        // Netflix: con audio en español se muestra por su alias; la inglesa cede a su doblada; sin gemela, fuera.
        Assert.Equal(["Code Red", "Hidden Harbor", "Dark Tides T2", "The Glass Orchard (Doblada)"], c.Curated[2].Items.Select(i => i.Name));
    }

    [Fact]
    public async Task Load_WithPortalDown_KeepsSeedRows()
    {
        var portal = new PortalClient();
        // Reflection swaps PortalClient's private _http for a client whose every connection
        // attempt throws, so no request reaches the portal.
        var http = typeof(PortalClient).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!;
        http.SetValue(portal, new HttpClient(new SocketsHttpHandler { ConnectCallback = (_, _) => throw new HttpRequestException("sin red") }));
        var c = NewCatalog(adult: false, portal);
        await c.LoadAsync();
        Assert.Equal(["Destacados", "Películas", "Series", "Kids", "Anime"], c.Sections.Select(s => s.Title));
        Assert.Equal(["100127", "100120", "100106"], Ids(c.Section("Películas")));
        Assert.Empty(c.Curated);
        // With every request failing, the seed rows stay, no curated rows are built and HeroReady
        // is still set.
        Assert.True(c.HeroReady);

        // Sin red la sección no se da por terminada; con la red de vuelta carga lo que falta.
        var pager = new VodSectionPager(c, "Películas", c.ColumnIds["Películas"], c.Section("Películas"), -1);
        // With a total of -1, the failed page sets Failed while Finished stays false.
        await pager.LoadMoreAsync();
        Assert.True(pager.Failed && !pager.Finished);
        http.SetValue(portal, new HttpClient());
        // Once the working client is back, up to five more pages are requested, after which all 28
        // distinct films must be shown.
        for (var i = 0; i < 5 && !pager.Finished; i++) await pager.LoadMoreAsync();
        Assert.Equal(28, Ids(pager.Shown).Distinct().Count());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AdultRowAndShelves_OnlyWithAdultOn(bool adult)
    {
        var c = NewCatalog(adult);
        await c.LoadAsync();
        // The Adultos row follows the adult setting. Shelf names and totals come back either way,
        // but the shelf items are withheld when adult is off.
        Assert.Equal(adult, c.Sections.Any(s => s.Title == "Adultos"));
        var shelves = await c.GetAdultCategoriesAsync();
        Assert.Equal(["Novedades", "Clásicos"], shelves.Select(s => s.Name));
        var (items, total) = await c.GetShelveAsync(shelves[0].Id, 1);
        Assert.Equal(2, total);
        Assert.Equal(adult ? 2 : 0, items.Count);
    }

    [Fact]
    public async Task Pager_LoadsTheRestOfTheColumn()
    {
        var pager = Pager(f.Catalog, "Películas");
        Assert.False(pager.Finished);
        // Starting from the 25 loaded items, one LoadMoreAsync reaches all 28 and finishes the
        // pager.
        await pager.LoadMoreAsync();
        Assert.True(pager.Finished);
        Assert.Equal(28, Ids(pager.Shown).Distinct().Count());
    }

    [Theory]
    [InlineData("Películas", "Drama", "", "", 13)]   // años más nuevos vacíos: la cascada salta a «Antiguas»
    [InlineData("Películas", "", "Spain", "", 8)]
    [InlineData("Películas", "", "", "2024", 11)]   // año elegido: páginas planas
    [InlineData("Series", "Drama", "", "", 4)]      // cascada año a año, de 2026 hacia atrás
    public async Task Pager_FiltersOnThePortal(string title, string genre, string country, string year, int expected)
    {
        var pager = Pager(f.Catalog, title);
        // Filtering runs on the portal, so Total and Shown must both equal the expected count and
        // every item must match. An empty year matches all items, because StartsWith("") is true.
        await pager.SetFiltersAsync(new SectionFilters(Year: year,
            Genres: genre.Length > 0 ? new HashSet<string> { genre } : null,
            Countries: country.Length > 0 ? new HashSet<string> { country } : null));
        Assert.True(pager.Finished);
        Assert.Equal(expected, pager.Total);
        Assert.Equal(expected, pager.Shown.Count);
        Assert.All(pager.Shown, i => Assert.True((genre == "" || FilterLabels.MatchesGenre(i.Tags, genre))
            && (country == "" || FilterLabels.MatchesCountry(i.CountryRaw, country)) && i.Year.StartsWith(year)));
    }

    [Fact]
    public async Task Pager_ScoreSortAndReverseStayLocal()
    {
        var pager = Pager(f.Catalog, "Películas");
        // Valorados with Reverse lists scores in ascending order, and ScoreMin 7 drops lower
        // scores, so even the first (lowest) score is at least 7.
        await pager.SetFiltersAsync(new SectionFilters(SectionSort.Valorados, Reverse: true, ScoreMin: 7));
        var scores = pager.Shown.Select(i => double.Parse(i.Score, CultureInfo.InvariantCulture)).ToList();
        Assert.Equal(scores.Order(), scores);
        Assert.True(scores[0] >= 7);
        // Populares trae los conteos reales de cada ficha (el type "movie" no vale; prueba los otros).
        await pager.SetFiltersAsync(new SectionFilters(SectionSort.Populares));
        // Populares orders items by the view counts fetched for each one, and the stub data fixes
        // the first three.
        Assert.Equal(["100120", "100127", "100106"], Ids(pager.Shown.Take(3)));
    }

    [Fact]
    public async Task SearchPage_PagesMatchesOfTheColumn()
    {
        // With column id 0, searching "noche" returns these three matches in this order.
        var (all, allTotal) = await f.Catalog.SearchPageAsync(0, "noche", 1);
        Assert.Equal(["300104", "100115", "100103"], Ids(all));
        Assert.Equal(3, allTotal);
        var (first, total) = await f.Catalog.SearchPageAsync(76177, "e", 1);
        var (second, _) = await f.Catalog.SearchPageAsync(76177, "e", 2);
        // Column 76177 has 27 matches for "e": page 1 holds 24 and page 2 holds the remaining 3.
        Assert.Equal((27, 24, 3), (total, first.Count, second.Count));
    }

    [Fact]
    public async Task Detail_OfAMovie()
    {
        var d = await VodDetailLoader.LoadAsync(f.Catalog, "100120", null);
        Assert.Equal(("Código rojo", "Code Red", "Español, Inglés", "tt9900120"), (d!.Item.Name, d.OriginalTitle, d.Audio, d.ImdbId));
        Assert.Equal(["Estados Unidos"], d.Countries);
        Assert.EndsWith("/stage/100120.jpg", d.BackdropUrl);
        // A movie detail comes with no episode list.
        Assert.Empty(d.Episodes);
    }

    [Theory]
    [InlineData("300102", 2, 5, 2)]   // la segunda temporada, su propio asset
    [InlineData("300112", 1, 8, 3)]   // temporada aún sin episodios: se muestran los de la primera hermana
    [InlineData("300130", 2, 0, 2)]   // ninguna temporada con episodios: la hermana no vuelve a cargar la primera
    public async Task Detail_OfASeriesSeason(string id, int active, int episodes, int seasons)
    {
        // WaitAsync turns a load that never completes into a TimeoutException after 10 seconds
        // instead of a hung test.
        var d = await VodDetailLoader.LoadAsync(f.Catalog, id, null).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(id, d!.Item.ContentId);
        Assert.Equal((active, episodes, seasons), (d.ActiveSeason, d.Episodes.Count, d.Seasons.Count));
    }

    [Fact]
    public async Task NextAndPreviousEpisode_CrossTheSeasonBoundary()
    {
        // Next from episode 6 of season 1 crosses into the first episode of season 2, and previous
        // crosses back. After episode 5, the last of season 2, there is no next episode.
        var next = await NextEpisodeFinder.FindAsync(f.Catalog, "300101", "30010106");
        Assert.Equal(("30010201", "300102", 2, 1), (next!.ContentId, next.SeasonId, next.Season, next.Number));
        var prev = await NextEpisodeFinder.FindPreviousAsync(f.Catalog, "300102", "30010201");
        Assert.Equal(("30010106", "300101", 1, 6), (prev!.ContentId, prev.SeasonId, prev.Season, prev.Number));
        Assert.Null(await NextEpisodeFinder.FindAsync(f.Catalog, "300102", "30010205"));
    }
}
