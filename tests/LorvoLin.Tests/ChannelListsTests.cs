/*
 * These tests check how channel list JSON files become tabs. ChannelCatalog loads lists written to
 * temporary files, and ChannelGroups, UltraGroups and MundoGroups turn channels into ordered
 * groups. The assertions cover which groups come first, which duplicate names are dropped and
 * which adult groups are hidden. PlutoCatalog is checked for keeping only HTTP streams.
 */
using System.Text.Json;
using LorvoLin.Core.Catalog;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Las listas de canales convertidas en pestañas, como las arma el programa.</summary>
public class ChannelListsTests
{
    private static string Write(object groups)
    {
        // A GUID in the name gives every written list its own path in the shared temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"lorvolin-ch-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(groups));
        return path;
    }

    /// <summary>
    /// Anonymous properties are serialized as the JSON keys of a group. For example, Group("Otra",
    /// 555, "Canal O") gives one item with playCode "555-0", media_code "m0" and numero 1.
    /// </summary>
    private static object Group(string name, long id, params string[] names) => new
    {
        name, id,
        items = names.Select((n, i) => new { canal = n, playCode = $"{id}-{i}", media_code = "m" + i, numero = i + 1 }).ToArray(),
    };

    [Fact]
    public void TdtListsBecomeTabsInTierOrderWithDedupeAndAdultFilter()
    {
        var main = Write(new[]
        {
            Group("Generales", 77970, "Canal G", "América TV"),
            Group("Demoted", 76194, "Canal D"),
            Group("Todos", 76182, "América TV", "Suelto"),
            Group("Otra", 555, "Canal O"),
            Group("Adultos +18", 666, "Canal X"),
            Group("Perú", 76187, "América TV", "ATV", "atv "),
        });
        var futbol = Write(new[] { Group("⚽ FUTBOL", 990001, "Partido") });
        // The second path points to a file that does not exist. The test needs LoadAll to carry on
        // without it instead of throwing.
        var channels = ChannelCatalog.LoadAll(main, Path.Combine(Path.GetTempPath(), "no-existe.json"), futbol);

        var tabs = ChannelGroups.Build(channels, adultEnabled: false);

        Assert.Equal(new[] { "Perú", "⚽ FUTBOL", "Otra", "Generales", "Demoted", ChannelGroups.UncategorizedName },
            tabs.Select(t => t.Name));
        // "América TV" appears only under Perú, and "atv " is dropped as a copy of "ATV". That
        // shows case and trailing spaces are ignored when names are compared.
        Assert.Equal(new[] { "América TV", "ATV" }, tabs[0].Channels.Select(c => c.Name));
        // Generales keeps only "Canal G", because "América TV" was already taken by Perú.
        Assert.Equal(new[] { "Canal G" }, tabs[3].Channels.Select(c => c.Name));
        Assert.Equal(new[] { "Suelto" }, tabs[^1].Channels.Select(c => c.Name));
        Assert.Contains(ChannelGroups.Build(channels, adultEnabled: true), t => t.Name == "Adultos +18");
        // The fútbol group gets index 6, right after the six groups of the main list, which take 0
        // to 5.
        Assert.Equal(6, channels.Single(c => c.Name == "Partido").GroupIndex);
    }

    [Fact]
    public void MalformedChannelListThrows()
    {
        var path = Path.Combine(Path.GetTempPath(), $"lorvolin-bad-{Guid.NewGuid():N}.json");
        // One item has no canal and gives numero as a string. The second write is an object
        // instead of an array. Both must throw while loading.
        File.WriteAllText(path, """[{"name":"Perú","id":76187,"items":[{"playCode":"a","media_code":"m","numero":"4"}]}]""");
        Assert.ThrowsAny<InvalidOperationException>(() => ChannelCatalog.Load(path));
        File.WriteAllText(path, """{"name":"Perú"}""");
        Assert.ThrowsAny<InvalidOperationException>(() => ChannelCatalog.Load(path));
    }

    [Fact]
    public void UltraAndMundoPutPeruFirstAndHideAdultGroups()
    {
        // Only the name, group, id and play code change between channels; every other Channel
        // argument is fixed.
        Channel Ch(string name, string group, long id, string code) => new(name, 1, "m", "", 0, code, "", group, id);
        var ultra = UltraGroups.Build(new[]
        {
            Ch("ESPN", "ARGENTINA·DEPORTES", 1, "ultra~1"), Ch("XX", "XXX·ADULTOS", 2, "ultra~2"),
            Ch("Latina", "PERÚ·TV", 9, "ultra~3"), Ch("latina ", "PERÚ·TV", 9, "ultra~4"),
        }, adultEnabled: false);
        // The PERÚ group moves ahead of ARGENTINA, the XXX group is hidden, and "Latina" and
        // "latina " collapse into one channel.
        Assert.Equal(new[] { "PERÚ·TV", "ARGENTINA·DEPORTES" }, ultra.Select(g => g.Name));
        Assert.Single(ultra[0].Channels);

        var mundo = MundoGroups.Build(new[]
        {
            Ch("Canal 13", "Chile", 1, "mundo~1"), Ch("Zeta", "Perú", 2, "mundo~2"), Ch("Adulto", "Adultos", 3, "mundo~3"),
        }, adultEnabled: false);
        Assert.Equal(new[] { "Perú", "Chile" }, mundo.Select(g => g.Name));
        Assert.True(MundoGroups.IsMundoChannel(mundo[0].Channels[0]));
    }

    [Fact]
    public void PlutoCatalogKeepsOnlyHttpStreams()
    {
        var path = Write(new[]
        {
            new { name = "Películas", items = new object[]
            {
                new { media_code = "https://pluto.example/cine.m3u8", playCode = "pluto~cine", canal = "Cine", numero = 2 },
                new { media_code = "rtmp://x", playCode = "pluto~x", canal = "X", numero = 1 },
            } },
        });
        // The rtmp entry is dropped, so only the https stream is left.
        var only = Assert.Single(PlutoCatalog.Load(path));
        Assert.Equal(("Cine", "Películas", "https://pluto.example/cine.m3u8"), (only.Name, only.Category, only.StreamUrl));
    }
}
