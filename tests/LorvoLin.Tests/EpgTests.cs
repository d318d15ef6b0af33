/*
 * Runs EpgRepository against the endpoints reached through StubHost: a normal refresh, a refresh
 * with the endpoint switched down so the on-disk cache decides the result, and PlutoEpg timelines
 * merged into the same repository. Each test gets its own file from TempFile, so cache contents
 * never carry over between tests. The down and refuse switches are shared server state, so each is
 * turned on and then off again in try/finally. Expected titles are read through StubServer.Data
 * rather than written as literals, so they follow that data file.
 */
using LorvoLin.Core;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Epg;
using LorvoLin.Core.External;
using LorvoLin.Stubs;
using System.Text.Json.Nodes;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Guía y Pluto contra el sustituto; los tests que lo hacen fallar van en esta colección.</summary>
public class EpgTests
{
    private static readonly HttpClient Http = new();

    private static string TempFile() => Path.Combine(Path.GetTempPath(), $"epg-{Guid.NewGuid():N}.json");

    /// <summary>
    /// Posts ?on=True or ?on=False to a control path on StubHost. EnsureSuccessStatusCode makes a
    /// failed toggle fail the test instead of leaving the switch in an unknown state.
    /// </summary>
    private static async Task Switch(string hostPath, bool on) =>
        (await Http.PostAsync($"{StubHost.BaseUrl}/{hostPath}?on={on}", null)).EnsureSuccessStatusCode();

    /// <summary>Los canales Pluto que se envían con la App, como Channel.</summary>
    private static IReadOnlyList<Channel> PlutoChannels() =>
        PlutoCatalog.Load(Path.Combine(AppContext.BaseDirectory, "Data", "pluto_channels.json"))
            .Select(p => new Channel(p.Name, p.Number, p.StreamUrl, "", 0, p.PlayCode, p.LogoUrl ?? "", p.Category))
            .ToList();

    [Fact]
    public async Task Guide_LoadsFromEndpoint_NowTitleNamesProgrammeOnAir()
    {
        var file = TempFile();
        var epg = new EpgRepository(file);
        await epg.RefreshAsync();
        var america = JsonNode.Parse(File.ReadAllText(StubServer.Data("epg_channels.json")))!.AsArray()
            .First(c => (string)c!["name"]! == "América TV")!["titles"]!.AsArray().Select(t => (string)t!);
        // The name carries surrounding spaces, so this also checks that they do not stop the
        // lookup.
        Assert.Contains(epg.NowTitle(" América TV "), america);
        Assert.NotNull(epg.NowTitle("Panamericana"));
        // RefreshAsync must have written the fetched guide to the cache file.
        Assert.True(File.Exists(file));
    }

    /// <summary>
    /// Three cases with the endpoint down. A readable copy 1 hour old is used and logged as a guide
    /// of 1 channels. A readable copy 4 hours old still supplies the title, but the log reports the
    /// failed update. A truncated copy yields no title and is logged as unreadable.
    /// </summary>
    [Theory]
    [InlineData(1, """{"keys":{"américa tv":0},"channels":[[[0,9999999999,"De la copia"]]]}""", "De la copia", "guía de 1 canales")]
    [InlineData(4, """{"keys":{"américa tv":0},"channels":[[[0,9999999999,"De la copia"]]]}""", "De la copia", "no se pudo actualizar")]
    [InlineData(1, """{"keys":{"américa tv":0},"channels":[[[0,99""", null, "copia ilegible")]
    public async Task EndpointDown_UsesCache_ReportsBrokenOne(int ageHours, string cache, string? title, string log)
    {
        var file = TempFile();
        File.WriteAllText(file, cache);
        // Backdating the write time is how the age in hours reaches EpgRepository, because the
        // cache content carries no age of its own.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-ageHours));
        var epg = new EpgRepository(file);
        var logs = new List<string>();
        epg.Log += logs.Add;
        await Switch("epg-api.example/_down", true);
        try { await epg.RefreshAsync(); }
        finally { await Switch("epg-api.example/_down", false); }
        Assert.Equal(title, epg.NowTitle("América TV"));
        Assert.Contains(logs, l => l.Contains(log));
    }

    [Fact]
    public async Task PlutoTimelines_MergeIntoProgramsFor_AndChannelsPlay()
    {
        var channels = PlutoChannels();
        var epg = new EpgRepository(TempFile());
        // PlutoEpg fetches timelines through PlutoSource and pushes them into the repository,
        // which NowTitle and ProgramsFor then read.
        await new PlutoEpg(new PlutoSource(), epg).RefreshAsync(channels);
        Assert.Matches(@"^(Detectives del puerto · T2|Casos sin resolver · T1) E\d+$", epg.NowTitle("Pluto TV Crimen"));
        Assert.Matches(@"^Dibujos clásicos · E\d+$", epg.NowTitle("Pluto TV Dibujos"));
        Assert.DoesNotContain("·", epg.NowTitle("Pluto TV Cine Acción"));
        Assert.True(epg.ProgramsFor("Pluto TV Cocina").Count > 1);
        // Every shipped channel's MediaCode must also resolve, through Hosts.Url, to a playlist
        // that starts with #EXTM3U.
        foreach (var c in channels)
            Assert.StartsWith("#EXTM3U", await Http.GetStringAsync(Hosts.Url(c.MediaCode)));
    }

    [Fact]
    public async Task PlutoRefusedToken_KeepsGuide_RetriesNextTime()
    {
        var epg = new EpgRepository(TempFile());
        // The seeded programme spans 0 to long.MaxValue, so it is on air whatever the clock reads.
        epg.SetPlutoGuide(new() { ["Pluto TV Crimen"] = [new EpgProgram("Guía anterior", 0, long.MaxValue)] });
        var pluto = new PlutoEpg(new PlutoSource(), epg);
        await Switch("channels.pluto-api.example/_refuse", true);
        try { await pluto.RefreshAsync(PlutoChannels()); }
        finally { await Switch("channels.pluto-api.example/_refuse", false); }
        Assert.Equal("Guía anterior", epg.NowTitle("Pluto TV Crimen"));
        // A second refresh, with the switch off, replaces the seeded guide, which shows the
        // refused attempt did not stop later retries.
        await pluto.RefreshAsync(PlutoChannels());
        Assert.Matches(@" · T\d E\d+$", epg.NowTitle("Pluto TV Crimen"));
    }
}
