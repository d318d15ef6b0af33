/*
 * Tests three stream helpers against hand-built input: Srt parsing and time lookup, TsStitcher
 * filtering packets on each new connection, and LaMovieSource unpacking a packed eval script into
 * an HLS URL with subtitle tracks. Packet builds raw packets and Forward counts how many of them
 * the stitcher lets through.
 */
using LorvoLin.Core.External;
using LorvoLin.Core.Vod;
using Xunit;

namespace LorvoLin.Tests;

/// <summary>Subtítulos (Srt), el cosido de TS de la Ultra y el reproductor empaquetado de LaMovie.</summary>
public class SubtitlesAndStreamsTests
{
    [Fact]
    public void SrtParsesAndLooksUpOverlappingCues()
    {
        // The input mixes a BOM, CRLF and LF endings, dot and comma millisecond separators, a
        // short fraction and cues out of order. The third cue holds only empty markup, so it
        // yields no cue.
        var cues = Srt.Parse("\uFEFF2\r\n00:00:04.000 --> 00:00:07,5\r\n<i>Segunda</i>\r\n\r\n1\n00:00:01,000 --> 00:00:05,000\nPrimera\nlínea\n\n3\n00:00:09,000 --> 00:00:10,000\n<b></b>\n");

        // Two cues remain, sorted by start time, so cue 1 (1000–5000 ms) comes first even though
        // it appears second in the input.
        Assert.Equal(2, cues.Count);
        Assert.Equal((1000L, "Primera\nlínea"), (cues[0].StartMs, cues[0].Text));
        // The short fraction in 00:00:07,5 is read as 500 ms, giving an end of 7500.
        Assert.Equal(7500, cues[1].EndMs);
        // At 4500 ms both cues are active, so their texts are joined with a newline in start
        // order. At 6000 ms only the second cue is still active.
        Assert.Equal("Primera\nlínea\nSegunda", Srt.At(cues, 4500));
        Assert.Equal("Segunda", Srt.At(cues, 6000));
        // Before the first start, and after the last end at 7500 ms, the lookup gives an empty
        // string. The dropped third cue at 9000 ms does not count.
        Assert.Equal("", Srt.At(cues, 500));
        Assert.Equal("", Srt.At(cues, 8000));
    }

    /// <summary>
    /// Builds one packet of TsStitcher.PacketSize bytes for the given PID. When pts is set it also
    /// writes a PES header carrying that timestamp, and PesTimestamp reads it back in the stitcher
    /// test.
    /// </summary>
    private static byte[] Packet(int pid, long? pts)
    {
        var p = new byte[TsStitcher.PacketSize];
        p[0] = 0x47;
        p[1] = (byte)((pts is null ? 0 : 0x40) | (pid >> 8));
        p[2] = (byte)pid;
        p[3] = 0x10;
        if (pts is { } t)
        {
            p[6] = 1; p[7] = 0xE0; p[11] = 0x80; p[12] = 5;
            p[13] = (byte)(0x21 | ((t >> 29) & 0x0E)); p[14] = (byte)(t >> 22);
            p[15] = (byte)(((t >> 14) & 0xFE) | 1); p[16] = (byte)(t >> 7); p[17] = (byte)((t << 1) | 1);
        }
        return p;
    }

    /// <summary>
    /// Concatenates the packets, filters them into an output buffer of the same size and returns
    /// how many whole packets were forwarded.
    /// </summary>
    private static int Forward(TsStitcher s, params byte[][] packets)
    {
        var input = packets.SelectMany(p => p).ToArray();
        return s.Filter(input, new byte[input.Length]) / TsStitcher.PacketSize;
    }

    [Fact]
    public void TsStitcherForwardsOnlyAdvancingPesAfterReconnect()
    {
        var s = new TsStitcher();
        Assert.Equal(90_000, TsStitcher.PesTimestamp(Packet(256, 90_000)));
        // On the first connection every packet passes: both timestamped packets and the
        // continuation packet between them.
        Assert.Equal(3, Forward(s, Packet(256, 90_000), Packet(256, null), Packet(256, 180_000)));

        s.BeginConnection();   // la reconexión repite un PES ya entregado y su continuación
        // After the reconnect, the repeated 180000 PES and its continuation are dropped. Only the
        // 270000 packet, which moves past the last delivered timestamp, is forwarded.
        Assert.Equal(1, Forward(s, Packet(256, 180_000), Packet(256, null), Packet(256, 270_000)));

        s.BeginConnection();   // reloj de otro origen: se descarta la conexión entera
        // Timestamps far from any already delivered cause every packet of this connection to be
        // dropped, and ClockMismatch is set.
        Assert.Equal(0, Forward(s, Packet(256, 90_000 * 3600), Packet(256, 90_000 * 3601)));
        Assert.True(s.ClockMismatch);
    }

    [Fact]
    public void LaMoviePackedPlayerUnpacksToStreamAndTracks()
    {
        // Each word in the payload is a base-62 index into the 14-word list below: 0 is pl, a (10)
        // is label and d (13) is English. Swapping every index for its word rebuilds the setup
        // call.
        const string payload = "0.1({2:\"3://4/5.6\",7:[{2:\"3://4/8.9\",a:\"b\"},{2:\"3://4/c.9\",a:\"d\"}]})";
        var page = "<script>eval(function(p,a,c,k,e,d){return p}('" + payload
                   + "',62,14,'pl|setup|file|https|host|clip|m3u8|tracks|es|vtt|label|Español|en|English'.split('|'),0,{}))</script>";

        var decoded = LaMovieSource.UnpackEval(page);
        var playable = LaMovieSource.ExtractStream(decoded);

        Assert.StartsWith("pl.setup({file:\"https://host/clip.m3u8\"", decoded);
        Assert.Equal("https://host/clip.m3u8", playable!.Hls);
        Assert.Equal(new[] { ("Español", "https://host/es.vtt"), ("English", "https://host/en.vtt") }, playable.Subtitles);
        // A page without a packed script gives an empty string, and a setup whose file is not
        // .m3u8 gives no stream.
        Assert.Equal("", LaMovieSource.UnpackEval("<html>sin script</html>"));
        Assert.Null(LaMovieSource.ExtractStream("pl.setup({file:\"https://host/clip.mp4\"})"));
    }
}
