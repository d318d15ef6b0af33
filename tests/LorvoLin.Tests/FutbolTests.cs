using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;
using Xunit;

namespace LorvoLin.Tests;

public class FutbolTests
{
    [Fact]
    public async Task AgendaLoadsWithChannelsAndDropsUnknownSportsAndDrm()
    {
        using var source = new FutbolSource();
        var matches = await source.LoadAllMatchesAsync();
        Assert.Equal(4, matches.Count); // el evento de "esports" queda fuera
        var liga1 = matches[0];
        Assert.Equal("Liga 1: Alianza Lima vs Universitario", liga1.Title);
        Assert.Equal(["Liga 1 Max", "GolPerú", "ESPN"], liga1.Channels.Select(c => c.Name)); // sin DRM ni tarjetarojita
        Assert.Equal(["liga1max", "golperu", "espn"], liga1.Channels.Select(c => c.StreamId));
        Assert.True(liga1.Featured);
        Assert.EndsWith("/img.agenda18.com/uploads/pe.png", liga1.ImageUrl);
    }

    [Fact]
    public void MergeAgendasJoinsTheSameMatch()
    {
        var a = new MatchEvent("", "Liga 1: Alianza Lima vs Universitario", "20:00", [new("ESPN", "", "espn")]);
        var b = new MatchEvent("", "Alianza Lima vs Universitario", "20:00", [new("ESPN", "", "espn"), new("GolPerú", "", "golperu")]);
        var c = new MatchEvent("", "River Plate vs Boca Juniors", "21:00", [new("TNT", "", "tnt")]);
        var merged = FutbolSource.MergeAgendas([a], [b, c]);
        Assert.Equal(2, merged.Count);
        Assert.Equal(["espn", "golperu"], merged[0].Channels.Select(x => x.StreamId));
    }

    [Theory]
    [InlineData(-180, "America/Lima", FutbolAgenda.Status.Finished)]
    [InlineData(-30, "America/Lima", FutbolAgenda.Status.Live)]
    [InlineData(60, "America/Lima", FutbolAgenda.Status.Upcoming)]
    [InlineData(-30, "GMT+1", FutbolAgenda.Status.Live)]
    public void StatusAndLocalTimeFollowTheProviderZone(int minutes, string zone, FutbolAgenda.Status status)
    {
        var instant = DateTimeOffset.UtcNow.AddMinutes(minutes);
        var at = zone == "GMT+1" ? instant.ToOffset(TimeSpan.FromHours(1))
            : TimeZoneInfo.ConvertTime(instant, TimeZoneInfo.FindSystemTimeZoneById(zone));
        var m = new MatchEvent("", "A vs B", at.ToString("HH:mm"), [], zone, Date: at.ToString("yyyy-MM-dd"));
        Assert.Equal(status, FutbolAgenda.StatusOf(m));
        Assert.Equal(status == FutbolAgenda.Status.Live, FutbolAgenda.IsLive(m));
        Assert.Equal(instant.ToLocalTime().ToString("HH:mm"), FutbolAgenda.LocalTime(m));
    }

    [Theory]
    [InlineData("liga1max", "https://la18hd.su/")]
    [InlineData("golperu", "https://streamtp-golden1.click/")]
    [InlineData("espn", "https://tvf90.com/")]
    public async Task StreamResolvesFromTheFirstSourceThatAnswers(string streamId, string referer)
    {
        using var source = new FutbolSource();
        var stream = await source.ResolveStreamAsync(streamId);
        Assert.Equal(referer, stream!.Headers["Referer"]);
        Assert.EndsWith("/clip/index.m3u8", stream.Url.AbsolutePath);
    }

    [Fact]
    public async Task NoSourceAnsweringMeansOffAir()
    {
        using var source = new FutbolSource();
        Assert.False(await source.IsOnAirAsync("nbatv"));
    }

    [Fact]
    public async Task OnAirListsTheLiveChannelsThatAnswer()
    {
        using var source = new FutbolSource();
        var catalog = new FutbolCatalog(source);
        Assert.True(await catalog.RefreshAsync());
        Assert.Equal(["futbol~liga1max", "futbol~golperu", "futbol~espn"], catalog.OnAir.Select(c => c.PlayCode));
        Assert.All(catalog.OnAir, c => Assert.Equal(ChannelGroups.FutbolId, c.GroupId));
        Assert.False(await catalog.RefreshAsync()); // sin cambios
    }
}
