/*
 * Checks two things. First, FilterLabels, which turns country and genre strings into Spanish chip
 * labels, sorts them and matches a chosen chip back against comma-separated lists. Second,
 * AppConfig persistence through a temporary JSON file. The round-trip test mutates one instance
 * and then loads a second one from the same path, so every assertion on the second instance proves
 * the value reached disk. The last test feeds a hand-written file containing bad entries to pin
 * down how much Load keeps.
 */
using LorvoLin.App.Services;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Las fichas de filtro (FilterLabels) y la configuración guardada (AppConfig).</summary>
public class FilterLabelsAndConfigTests
{
    [Fact]
    public void FilterChipsTranslateGroupAndMatch()
    {
        // Spaces are trimmed and unknown names come back unchanged. Genre lookup is
        // case-sensitive, so lowercase "action" stays as it is.
        Assert.Equal("Corea del Sur", FilterLabels.Country(" Korea, Republic of "));
        Assert.Equal("Narnia", FilterLabels.Country("Narnia "));
        Assert.Equal("Acción", FilterLabels.Genre("Action"));
        Assert.Equal("action", FilterLabels.Genre("action"));

        var countries = FilterLabels.CountriesSorted(new[] { "Spain", "Korea", "South Korea" });
        // "Korea" drops out and only "South Korea" is kept. Each pair is (label, raw value),
        // sorted by label.
        Assert.Equal(new[] { ("Corea del Sur", "South Korea"), ("España", "Spain") }, countries);
        Assert.True(FilterLabels.MatchesGenre("Drama, Acción", "Action"));
        Assert.False(FilterLabels.MatchesGenre("Drama", "Action"));
        Assert.True(FilterLabels.MatchesCountry("United States of America, Spain", "España"));
    }

    private static string ConfigPath() => Path.Combine(Path.GetTempPath(), $"lorvolin-cfg-{Guid.NewGuid():N}.json");

    [Fact]
    public void ConfigRoundTripsFavouritesRecentsPositionsAndParentalCode()
    {
        var path = ConfigPath();
        var cfg = AppConfig.Load(path);
        // A two-digit code is refused and a four-digit one is accepted. The reloaded config then
        // refuses a different code.
        Assert.False(cfg.SetAdultEnabled(true, "12"));
        Assert.True(cfg.SetAdultEnabled(true, "1234"));
        var channel = new Channel("América TV", 4, "m", "", 0, "pe-4", "logo", "Perú");
        cfg.ToggleFavorite(AppConfig.LiveId(channel));
        cfg.ToggleFavorite(new VodItem("77", "Película", "7.5", "", "", "Action", "2021", "movie"));
        cfg.AddRecentLive(channel);
        cfg.AddRecent(new RecentEntry("88", RecentKind.Series, "Serie", 3, null));
        cfg.SavePosition("ep1", 60_000, 3_600_000);
        // ep2 is saved 10,000 ms before its 3,600,000 ms end, so it reads back as position 0 with
        // a watched fraction of 1.0. ep1, at 60,000, keeps its position.
        cfg.SavePosition("ep2", 3_590_000, 3_600_000);
        cfg.SetLastEpisode("88", new LastEpisode("s2", 2, "ep1", 3));

        var back = AppConfig.Load(path);

        Assert.True(back.AdultEnabled);
        Assert.False(back.SetAdultEnabled(true, "9999"));
        Assert.Equal(new[] { "pe-4" }, back.FavoriteLiveCodes);
        Assert.Equal("Película", Assert.Single(back.FavoriteVod(_ => null)).Name);
        // Recents come back newest first: the series added after the live channel is listed before
        // it.
        Assert.Equal(new[] { ("88", RecentKind.Series), ("pe-4", RecentKind.Live) }, back.Recents.Select(r => (r.Id, r.Kind)));
        Assert.Equal(60_000, back.PositionOf("ep1"));
        Assert.Equal(0, back.PositionOf("ep2"));
        Assert.Equal(1.0, back.WatchedFractionOf("ep2"));
        Assert.Equal(new LastEpisode("s2", 2, "ep1", 3), back.LastEpisodeOf("88"));
    }

    [Fact]
    public void ConfigKeepsWhatWasReadBeforeABadKey()
    {
        var path = ConfigPath();
        // The bad entries are the number 5 in favorites and the kind "Nada". Keys read before them
        // survive, the unknown kind becomes Live, and "live:b" after the 5 is lost.
        File.WriteAllText(path, """{"lastPlayCode":"pe-4","favorites":["live:a",5,"live:b"],"remoteLogs":true,"recents":[{"id":"x","kind":"Nada","name":"X","number":1}]}""");
        var cfg = AppConfig.Load(path);
        Assert.Equal("pe-4", cfg.LastPlayCode);
        Assert.True(cfg.RemoteLogs);
        Assert.Equal(RecentKind.Live, Assert.Single(cfg.Recents).Kind);
        Assert.Equal(new[] { "a" }, cfg.FavoriteLiveCodes);
    }
}
