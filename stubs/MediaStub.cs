// Sustituto de los medios: el clip de prueba (HLS y MPEG-TS, hecho con ffmpeg), un directo sin fin hecho
// con él, y las imágenes de los hosts de imágenes (pósters, logos, fondos, banderas), que son una imagen
// de relleno.
using System.Text;

namespace LorvoLin.Stubs;

public static class MediaStub
{
    public const string Host = "media.tvservice.example";
    public const long ClipTicks = 8 * 90000; // duración del clip (4 segmentos de 2 s) en el reloj de 90 kHz
    private const long Mask = (1L << 33) - 1;
    private const int VodLaps = 49; // vueltas del clip en el VOD: 392 s

    /// <summary>Hosts de imágenes: cualquier ruta devuelve la imagen de relleno.</summary>
    private static readonly string[] ImageHosts = ["img.tvservice.example", "image.tmdb.org", "img.agenda18.com", "flagcdn.com"];

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/clip/{{file}}", (string file) => Clip(file));
        app.MapGet($"/{Host}/live/{{file}}", (string file) => Live(file));
        foreach (var host in ImageHosts)
            app.MapGet($"/{host}/{{**path}}", () => Results.File(StubServer.Data("media/placeholder.png"), "image/png"));
    }

    /// <summary>URL del playlist HLS del clip, en la forma mapeada.</summary>
    public static string ClipUrl(HttpRequest request) => StubServer.Self(request, $"{Host}/clip/index.m3u8");

    /// <summary>URL del directo hecho con el clip, en la forma mapeada.</summary>
    public static string LiveUrl(HttpRequest request) => StubServer.Self(request, $"{Host}/live/index.m3u8");

    /// <summary>
    /// Directo sin fin: index.m3u8 es una ventana de 3 segmentos que avanza con el reloj (sin ENDLIST); los
    /// segmentos son los del clip (<see cref="Clip"/>).
    /// </summary>
    public static IResult Live(string file)
    {
        if (file != "index.m3u8") return Clip(file);
        var seq = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 2;
        var list = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:2\n#EXT-X-MEDIA-SEQUENCE:{seq}\n");
        for (var n = seq; n < seq + 3; n++) list.Append($"#EXTINF:2.000000,\nseg{n}.ts\n");
        return Results.Text(list.ToString(), "application/vnd.apple.mpegurl");
    }

    /// <summary>Corre los relojes (PCR, PTS y DTS) de cada paquete TS en <paramref name="delta"/> ticks de 90 kHz.</summary>
    public static void ShiftClocks(Span<byte> ts, long delta)
    {
        for (var off = 0; off + 188 <= ts.Length; off += 188)
            Shift(ts.Slice(off, 188), delta);
    }

    /// <summary>
    /// Un archivo del clip: index.m3u8 (el VOD), clip.ts o el segmento segN.ts, que es segN%4.ts con sus
    /// relojes corridos 8 s por cada vuelta del clip.
    /// </summary>
    public static IResult Clip(string file)
    {
        if (file == "index.m3u8") return Results.Text(VodPlaylist(), "application/vnd.apple.mpegurl");
        if (file.StartsWith("seg") && long.TryParse(Path.GetFileNameWithoutExtension(file)[3..], out var segment))
        {
            var ts = File.ReadAllBytes(StubServer.Data($"media/seg{segment % 4}.ts"));
            ShiftClocks(ts, segment / 4 * ClipTicks);
            return Results.Bytes(ts, "video/mp2t");
        }
        var path = StubServer.Data("media/" + Path.GetFileName(file));
        if (!File.Exists(path)) return Results.NotFound();
        return Results.File(path, "video/mp2t");
    }

    /// <summary>
    /// VOD de unos 6 min y medio, para poder reanudar y ver la tarjeta de siguiente episodio: el clip
    /// <see cref="VodLaps"/> veces seguidas, con los relojes siempre en avance (sin discontinuidades, que
    /// harían volver a 0 el tiempo de VLC en cada vuelta).
    /// </summary>
    private static string VodPlaylist()
    {
        var list = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:2\n#EXT-X-MEDIA-SEQUENCE:0\n#EXT-X-PLAYLIST-TYPE:VOD\n");
        for (var n = 0; n < VodLaps * 4; n++) list.Append($"#EXTINF:2.000000,\nseg{n}.ts\n");
        return list.Append("#EXT-X-ENDLIST\n").ToString();
    }

    private static void Shift(Span<byte> pkt, long delta)
    {
        var afc = (pkt[3] >> 4) & 3;
        var o = 4;
        if ((afc & 2) != 0)
        {
            if (pkt[4] > 0 && (pkt[5] & 0x10) != 0) // PCR: base de 33 bits en los bytes 6..10
            {
                var b = (((long)pkt[6] << 25) | ((long)pkt[7] << 17) | ((long)pkt[8] << 9) | ((long)pkt[9] << 1) | ((long)pkt[10] >> 7)) + delta & Mask;
                pkt[6] = (byte)(b >> 25); pkt[7] = (byte)(b >> 17); pkt[8] = (byte)(b >> 9); pkt[9] = (byte)(b >> 1);
                pkt[10] = (byte)((pkt[10] & 0x7F) | (int)((b & 1) << 7));
            }
            o += 1 + pkt[4];
        }
        if ((pkt[1] & 0x40) == 0 || (afc & 1) == 0 || o + 19 > 188 || pkt[o] != 0 || pkt[o + 1] != 0 || pkt[o + 2] != 1) return;
        var flags = pkt[o + 7] >> 6;
        if ((flags & 2) != 0) ShiftStamp(pkt.Slice(o + 9, 5), delta);
        if (flags == 3) ShiftStamp(pkt.Slice(o + 14, 5), delta);
    }

    /// <summary>PTS o DTS de la cabecera PES (33 bits repartidos en 5 bytes con sus marcadores).</summary>
    private static void ShiftStamp(Span<byte> t, long delta)
    {
        var v = ((((long)t[0] >> 1) & 7) << 30 | (long)t[1] << 22 | ((long)t[2] >> 1) << 15 | (long)t[3] << 7 | (long)t[4] >> 1) + delta & Mask;
        t[0] = (byte)((t[0] & 0xF1) | (int)((v >> 29) & 0x0E));
        t[1] = (byte)(v >> 22);
        t[2] = (byte)(((v >> 14) & 0xFE) | 1);
        t[3] = (byte)(v >> 7);
        t[4] = (byte)(((v << 1) & 0xFE) | 1);
    }
}
