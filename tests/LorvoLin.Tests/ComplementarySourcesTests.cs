using System.Reflection;
using LorvoLin.Core.External;
using LorvoLin.Core.Portal;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Fuentes complementarias (LaMovie, Pocket, ModoCine), semillas e índice de plataformas contra el sustituto.</summary>
public class ComplementarySourcesTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Only the id, name, year and type are set; every other VodItem field is left empty.
    /// </summary>
    private static VodItem Item(string id, string name, string year, string type) =>
        new(id, name, "", "", "", "", year, type);

    private static string TempDir() => Directory.CreateTempSubdirectory("lorvolin-i6-").FullName;

    /// <summary>Quita la espera estática entre intentos de descarga: HomeView (StartupTests) ya pudo haber intentado.</summary>
    private static void NoWait(Type type, string field = "_lastAttempt") =>
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);

    /// <summary>
    /// A playlist counts as playable when its body starts with #EXTM3U, the HLS header.
    /// </summary>
    private static async Task AssertPlayable(string url) =>
        Assert.StartsWith("#EXTM3U", await Http.GetStringAsync(url));

    [Fact]
    public async Task LaMovie_post_resolves_to_hls_with_subtitles()
    {
        var playable = await LaMovieSource.ResolveAsync(LaMovieSource.PostIdOf("lamovie~101"));
        await AssertPlayable(playable.Hls);
        // The language order is part of what is checked, not just the set of languages.
        Assert.Equal("Español|English", string.Join("|", playable.Subtitles.Select(s => s.Language)));
        Assert.All(playable.Subtitles, s => Assert.EndsWith(".vtt", s.Url));
    }

    [Fact]
    public async Task LaMovie_series_lists_seasons_and_episodes()
    {
        var catalog = new VodCatalog(new PortalClient(), Path.Combine(TempDir(), "vod_seed.json"), () => false);
        // The id ends in "#2", so season 2 is opened. The assertions expect ids of the form
        // "lamovie~202#n" for both seasons and a single episode in the chosen season.
        var info = await VodDetailLoader.LoadAsync(catalog, "lamovie~202#2", Item("lamovie~202", "Serie de prueba", "2019", "teleplay"));
        Assert.Equal(["lamovie~202#1", "lamovie~202#2"], info!.Seasons.Select(s => s.ContentId));
        Assert.Equal(("lamovie~2031", 1, "0:50:00"), (info.Episodes.Single().ContentId, info.Episodes[0].Number, info.Episodes[0].Duration));
    }

    // pk-luna y el primer episodio de pk-faro empiezan por un servidor caído; pk-faro no tiene movie-embed.
    [Theory]
    [InlineData("pocket~pk-luna", false)]
    [InlineData("pocket~pk-faro#2#1", true)]
    [InlineData("pocket~pk-faro", true)]
    public async Task Pocket_movie_episode_and_first_episode_fallback_resolve(string contentId, bool isSeries) =>
        await AssertPlayable(await PocketSource.ResolveAsync(contentId, isSeries));

    /// <summary>
    /// When every server behind the embed fails, ResolveAsync throws InvalidDataException instead
    /// of returning a URL.
    /// </summary>
    [Fact]
    public async Task Pocket_embed_whose_servers_all_fail_throws() =>
        await Assert.ThrowsAsync<InvalidDataException>(() => PocketSource.ResolveAsync("pocket~pk-caido", false));

    [Theory]
    [InlineData("El origen del faro", "2017", "movie", 0, 0, true)]
    [InlineData("Ruta 66: La serie", "2017", "teleplay", 2, 6, true)]
    [InlineData("Ruta 66: La serie", "2017", "teleplay", 2, 7, false)]
    [InlineData("Noche de estreno", "2018", "movie", 0, 0, false)]
    [InlineData("El faro", "2016", "movie", 0, 0, false)]
    public async Task ModoCine_finds_by_title_and_year(string name, string year, string type, int season, int episode, bool found)
    {
        // The id is the same for every case. Only the name, year, type, season and episode change
        // whether a match is found, so season 2 episode 6 resolves and episode 7 does not.
        var url = await ModoCineSource.ResolveAsync(Item("pocket~x", name, year, type), season, episode);
        if (found) await AssertPlayable(url!); else Assert.Null(url);
    }

    [Fact]
    public async Task LaMovie_seed_downloads_once_with_etag_and_reaches_the_catalog()
    {
        var dir = TempDir();
        NoWait(typeof(LaMovieSeedSync));
        // The first call downloads the seed and stores its ETag, quotes included.
        Assert.True(await LaMovieSeedSync.EnsureAsync(dir));
        Assert.StartsWith("\"", File.ReadAllText(Path.Combine(dir, "lamovie_seed.json.etag")));
        File.WriteAllText(Path.Combine(dir, "lamovie_seed.json.etag"), "\"otro\"");
        // This second call runs without resetting the wait. It returns false and leaves the edited
        // ETag file as it was.
        Assert.False(await LaMovieSeedSync.EnsureAsync(dir));
        Assert.Equal("\"otro\"", File.ReadAllText(Path.Combine(dir, "lamovie_seed.json.etag")));

        var catalog = new VodCatalog(new PortalClient(), Path.Combine(dir, "vod_seed.json"), () => false);
        catalog.ReloadLaMovie();
        // After reloading, the LaMovie post from the seed shows up in the Películas section of the
        // catalog.
        Assert.Contains(catalog.Section("Películas"), i => i.ContentId == "lamovie~101");
    }

    [Fact]
    public async Task Pocket_seed_304_only_touches_the_file()
    {
        var dir = TempDir();
        var file = Path.Combine(dir, "pocket_seed.json");
        // The stored ETag is the one the server hands out right now, so the next sync's
        // conditional request gets a 304.
        using (var resp = await Http.GetAsync(PocketSeedSync.Endpoint))
            File.WriteAllText(file + ".etag", resp.Headers.ETag!.Tag);
        File.WriteAllText(file, "[]");
        // Backdating the file makes the later check show that a 304 only refreshes its write time
        // and keeps its "[]" content.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-2));

        NoWait(typeof(PocketSeedSync));
        Assert.False(await PocketSeedSync.EnsureAsync(dir));
        Assert.Equal("[]", File.ReadAllText(file));
        Assert.True(DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMinutes(1));

        // Sin el archivo, el ETag que quedó no vale: se descarga entero.
        File.Delete(file);
        NoWait(typeof(PocketSeedSync));
        Assert.True(await PocketSeedSync.EnsureAsync(dir));
        Assert.StartsWith("[", File.ReadAllText(file));
    }

    [Fact]
    public async Task Platform_index_marks_items_and_survives_unchanged()
    {
        var dir = TempDir();
        var log = new List<string>();
        // Log messages are collected so the second sync can be checked for its unchanged result.
        PlatformIndex.Log += log.Add;
        var movie = Item("lamovie~101", "El viaje de prueba", "2021", "movie");
        // Como al arrancar, aunque HomeView (StartupTests) ya haya cargado el índice: descarga entera.
        typeof(PlatformIndex).GetField("_generatedAt", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "");
        NoWait(typeof(PlatformIndex), "_lastTry");
        await PlatformIndex.EnsureAsync(dir);
        // Both platforms are expected for the movie, in this order.
        Assert.Equal(["netflix", "hbo"], PlatformIndex.PlatformsOf(movie).Select(p => p.Key));

        // Índice de ayer: la segunda consulta lleva have=.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "platforms_v1.bin"), DateTime.UtcNow.AddDays(-2));
        NoWait(typeof(PlatformIndex), "_lastTry");
        await PlatformIndex.EnsureAsync(dir);
        PlatformIndex.Log -= log.Add;
        // The have= query is answered as unchanged, and the platforms loaded earlier remain
        // available.
        Assert.Contains(log, m => m.Contains("sin cambios"));
        Assert.Equal(["netflix", "hbo"], PlatformIndex.PlatformsOf(movie).Select(p => p.Key));
    }
}
