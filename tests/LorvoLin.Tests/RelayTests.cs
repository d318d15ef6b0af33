/*
 * Runs external and Ultra channels through RelayServer, reusing PlaybackTests' helpers through a
 * static using, with a plain new Session and an empty channel list. The external test shows a
 * resolved stream staying served for a channel until ForgetExternal lets it lapse. After that, a
 * failed resolve is reported through ExternalRejected. The Ultra test shows the two ways an Ultra
 * channel is served: handed over as an HLS URL, or stitched into a transport stream by the relay.
 */
using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;
using LorvoLin.Core.Playback;
using Xunit;
using static LorvoLin.Tests.PlaybackTests;

namespace LorvoLin.Tests;

/// <summary>Canales externos y de Ultra por el relay, contra los sustitutos de sus fuentes.</summary>
public class RelayTests
{
    [Theory]
    [InlineData("rusia~perviy")]    // la API responde "url"
    [InlineData("rusia~rossiya1")]  // la API responde "stream.common"
    public async Task ExternalChannelResolvesUntilForgottenThenSourceRefusalIsReported(string playCode)
    {
        var channel = Shipped("rusia_channels.json").Single(c => c.PlayCode == playCode);
        var relay = NewRelay(() => new Session(), []);
        Channel? refused = null;
        relay.ExternalRejected += c => refused = c;
        Assert.True(ExternalSources.IsExternal(channel));
        Assert.Equal(0x47, (await FirstSegmentAsync(relay.ExternalUrl(channel)))[0]);

        // mismo canal, id que la API no conoce: sirve lo resuelto hasta que se olvida
        var gone = channel with { MediaCode = "desconocido" };
        relay.ExternalUrl(gone);
        // Ten minutes of grace keep the stream already resolved for this channel in use, although
        // its changed MediaCode would not resolve. TimeSpan.Zero drops it, so the next request
        // resolves again, fails and passes that same channel to ExternalRejected.
        relay.ForgetExternal(gone, TimeSpan.FromMinutes(10));
        Assert.Equal(0x47, (await FirstSegmentAsync(relay.ExternalUrl(gone)))[0]);
        relay.ForgetExternal(gone, TimeSpan.Zero);
        Assert.False((await Http.GetAsync(relay.ExternalUrl(gone))).IsSuccessStatusCode);
        Assert.Same(gone, refused);
    }

    [Fact]
    public async Task FutbolChannelRegisteredPlaysThroughItsResolver()
    {
        var channel = new Channel("GolPerú", 0, "golperu", "", 0, "futbol~golperu", null!, "Fútbol", 990001);
        var relay = NewRelay(() => new Session(), []);
        // The channel is registered first and then played through ExternalUrl, like the rusia~
        // channels.
        relay.RegisterChannels([channel]);
        Assert.Equal(0x47, (await FirstSegmentAsync(relay.ExternalUrl(channel)))[0]);
    }

    [Fact]
    public async Task UltraRedirectsToHlsOrIsStitchedThroughTheRelay()
    {
        var channels = Shipped("ultra_channels.json");
        var ultra = new UltraSource();
        var hls = await ultra.ResolveUrlAsync(channels.Single(c => c.MediaCode == "1001"));
        Assert.Contains(".m3u8", hls);
        Assert.StartsWith("#EXTM3U", await Http.GetStringAsync(hls));

        var ts = channels.Single(c => c.MediaCode == "1002");
        // Channel 1002 resolves to a non-HLS URL, so it is fetched through the relay's UltraUrl.
        Assert.DoesNotContain(".m3u8", await ultra.ResolveUrlAsync(ts));
        var relay = NewRelay(() => new Session(), []);
        // ResponseHeadersRead returns as soon as the headers arrive. The body keeps flowing, so
        // only a fixed amount of it is read.
        using var resp = await Http.GetAsync(relay.UltraUrl(ts), HttpCompletionOption.ResponseHeadersRead);
        await using var body = await resp.Content.ReadAsStreamAsync();
        // más de dos vueltas del clip de 8 s: el empalme deja pasar el reloj que sigue avanzando
        var buf = new byte[188 * 2000];
        // 2000 packets of 188 bytes, with a 15 s limit on the read.
        await body.ReadExactlyAsync(buf, new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
        var stamps = buf.Chunk(188).Select(p => { Assert.Equal(0x47, p[0]); return TsStitcher.PesTimestamp(p); }).OfType<long>().ToList();
        // 12 × 90000 is 12 seconds on the 90 kHz PES clock, more than one 8 s clip, so timestamps
        // must have kept rising across the loop point.
        Assert.True(stamps.Max() - stamps.Min() > 12 * 90000);
        Assert.True(relay.BytesServed >= buf.Length);
    }
}
