// Sustituto del panel Xtream Codes de Ultra (http://203.0.113.10:8080, solo por LORVOLIN_HOSTS):
// /live/{usuario}/{clave}/{id}.ts con las cuentas y canales de stubs/data/ultra_panel.json. Un canal
// "m3u8" redirige (302) a su lista HLS; uno "ts" emite un MPEG-TS sin fin: el clip repetido con los
// relojes (PTS/DTS/PCR) corridos 8 s en cada vuelta, como un directo. Cuenta mala o vencida: 401.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class UltraStub
{
    public const string Host = "203.0.113.10:8080";
    private const long ClipTicks = 8 * 90000; // duración del clip en el reloj de 90 kHz
    private const long Mask = (1L << 33) - 1;

    private static readonly Lazy<JsonObject> Panel = new(() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(StubServer.Data("ultra_panel.json")))!);

    public static void Map(WebApplication app)
    {
        app.MapGet($"/{Host}/live/{{user}}/{{pass}}/{{id}}.ts", (HttpContext http, string user, string pass, string id) =>
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var ok = Panel.Value["accounts"]!.AsArray().Any(a => (string?)a!["username"] == user
                && (string?)a["password"] == pass && (string?)a["status"] == "Active" && (long)a["exp_date"]! > now);
            if (!ok) return Results.StatusCode(401);
            return (string?)Panel.Value["streams"]![id] switch
            {
                "m3u8" => Results.Redirect(StubServer.Self(http.Request, $"{Host}/hls/{id}/index.m3u8")),
                "ts" => Results.Stream(s => EndlessAsync(s, http.RequestAborted), "video/mp2t"),
                _ => Results.NotFound(),
            };
        });
        app.MapGet($"/{Host}/hls/{{id}}/{{file}}", (string id, string file) =>
            (string?)Panel.Value["streams"]![id] == "m3u8" ? MediaStub.Clip(file) : Results.NotFound());
    }

    /// <summary>El clip una y otra vez, cada vuelta 8 s más adelante en el reloj.</summary>
    private static async Task EndlessAsync(Stream output, CancellationToken ct)
    {
        var clip = await File.ReadAllBytesAsync(StubServer.Data("media/clip.ts"), ct);
        var buf = new byte[clip.Length];
        for (long loop = 0; !ct.IsCancellationRequested; loop++)
        {
            clip.CopyTo(buf, 0);
            for (var off = 0; off + 188 <= buf.Length; off += 188)
                Shift(buf.AsSpan(off, 188), loop * ClipTicks);
            await output.WriteAsync(buf, ct);
        }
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
