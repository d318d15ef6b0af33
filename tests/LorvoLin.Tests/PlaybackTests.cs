/*
 * Plays portal channels and VOD through RelayServer, built as HomeView builds it: a session
 * supplier, a LicenseStore over the channel list, the external sources and the Ultra source. The
 * helpers are internal so that RelayTests can reuse them. Playback is judged by fetching the
 * rewritten playlist and its first segment through the relay and checking the MPEG-TS sync byte
 * 0x47. One test instead drives VlcPlayer with dummy outputs to check which request wins and that
 * disposing one player leaves the shared LibVLC usable.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using LorvoLin.App;
using LorvoLin.Core;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;
using LorvoLin.Core.Playback;
using LorvoLin.Core.Portal;
using LorvoLin.Relay;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Canales del portal y VOD por el relay, con sesión y licencias del sustituto, como los arma HomeView.</summary>
public class PlaybackTests
{
    internal static readonly HttpClient Http = new();

    /// <summary>
    /// Loads the named files from the Data folder next to the test binaries and merges them into
    /// one channel list.
    /// </summary>
    internal static IReadOnlyList<Channel> Shipped(params string[] files) =>
        ChannelCatalog.LoadAll([.. files.Select(f => Path.Combine(AppContext.BaseDirectory, "Data", f))]);

    internal static RelayServer NewRelay(Func<Session> session, IEnumerable<Channel> channels) =>
        new(session, new LicenseStore(channels), new ExternalSources(new RusiaSource(), new FutbolSource()), new UltraSource());

    /// <summary>Primer segmento de la playlist (ya reescrita hacia el relay), pedido por el relay.</summary>
    internal static async Task<byte[]> FirstSegmentAsync(string playlistUrl)
    {
        var playlist = await Http.GetStringAsync(playlistUrl);
        // The first non-empty line that does not start with # is the first media URI. The relay
        // must have rewritten it to its own loopback address.
        var seg = playlist.Split('\n').First(l => l.Length > 0 && !l.StartsWith('#'));
        Assert.StartsWith("http://127.0.0.1:", seg);
        return await Http.GetByteArrayAsync(seg);
    }

    [Fact]
    public async Task PortalChannelRenewsRejectedSessionAndPlaysWithRefreshedLicence()
    {
        var channels = Shipped("channels.json", "rusia_channels.json");
        var portal = new PortalClient();
        var sessions = new SessionManager(portal);
        var licenses = new LicenseStore(channels);
        Session? forced = null;
        // forced overrides the session the relay sees. This lets the test inject a session the CDN
        // rejects and then fall back to SessionManager's current one.
        var relay = new RelayServer(() => forced ?? sessions.Current, licenses,
            new ExternalSources(new RusiaSource(), new FutbolSource()), new UltraSource());
        var rejected = new List<int>();
        Task<bool>? renewal = null;
        // Every rejected status is recorded and starts a renewal, whose result the test awaits.
        relay.AuthRejected += s => { rejected.Add(s); renewal = sessions.OnAuthRejectedAsync(s); };
        var channel = channels.First(c => c.PlayCode == "pe_america");
        var url = StreamSpec.PlaybackUrl(channel, relay.BaseUrl);

        // una sesión que el CDN no conoce: 401, aviso y sesión nueva (la inicial estaba vencida)
        forced = new Session { CdnHost = "cdn.tvservice.example", AuthParams = "sid=0" };
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http.GetAsync(url)).StatusCode);
        Assert.True(await renewal!);
        Assert.False(sessions.Current.IsExpired(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // con la sesión nueva, la licencia de la lista está vencida: 403, que no renueva otra vez la sesión
        forced = null;
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(url)).StatusCode);
        // The 403 also raises AuthRejected, but OnAuthRejectedAsync returns false for it, so no
        // new session is made.
        Assert.False(await renewal);
        Assert.Equal([401, 403], rejected);

        // Licences are refreshed for each distinct positive GroupId, and that is what lets the
        // next fetch succeed.
        await licenses.RefreshAsync(portal, channels.Select(c => c.GroupId).Where(id => id > 0).Distinct().ToList(), default);
        var before = relay.BytesServed;
        var segment = await FirstSegmentAsync(url);
        Assert.Equal(0x47, segment[0]);
        // BytesServed must grow by at least the segment's length; the playlist fetched before it
        // may add more.
        Assert.True(relay.BytesServed >= before + segment.Length);
    }

    [AvaloniaFact]
    public async Task SuenaLoUltimoPedidoYCerrarUnPlayerNoSeLlevaElVlcCompartido()
    {
        StartupTests.WarmDummyVlc();
        var live = Hosts.Url("https://media.tvservice.example/live/index.m3u8");
        var first = new VlcPlayer();
        first.Play(live);
        // Waits up to 5 s for playback to start.
        for (var i = 0; i < 50 && !first.Player.IsPlaying; i++) await Task.Delay(100);
        // Un VOD y enseguida otro canal, antes de que el VOD arranque: suena el canal.
        first.PlayVod(Hosts.Url("https://media.tvservice.example/clip/index.m3u8"));
        first.Play(live + "?otro");
        // A fixed one-second wait gives the later request time to take effect before its MRL is
        // checked.
        await Task.Delay(1000);
        Assert.Equal(live + "?otro", first.Player.Media?.Mrl);

        // Disposing the first player must not release the LibVLC instance that the second player
        // also uses.
        first.Dispose();
        var second = new VlcPlayer();
        second.Play(live);
        for (var i = 0; i < 50 && !second.Player.IsPlaying; i++) await Task.Delay(100);
        Assert.True(second.Player.IsPlaying);
    }

    [Theory]
    [InlineData("100128", "_", null)]
    [InlineData("300102", "30010205", 5)]
    public async Task PortalVodResolvesAndPlaysThroughRegisterVod(string seasonId, string episodeId, int? episode)
    {
        var portal = new PortalClient();
        var sessions = new SessionManager(portal);
        var relay = NewRelay(() => sessions.Current, []);
        var source = await new VodStreamResolver(portal, sessions).ResolveAsync(seasonId, episodeId, episode);
        Assert.NotNull(source);
        Assert.Equal("HLS", source.Media);
        Assert.Equal(0x47, (await FirstSegmentAsync(relay.RegisterVod(source)))[0]);
        Assert.Null(await new VodStreamResolver(portal, sessions).ResolveAsync(seasonId, episodeId + "9", episode));
    }
}
