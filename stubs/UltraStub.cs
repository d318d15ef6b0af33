// Sustituto del panel Xtream Codes de Ultra (http://203.0.113.10:8080, solo por LORVOLIN_HOSTS):
// /live/{usuario}/{clave}/{id}.ts con las cuentas y canales de stubs/data/ultra_panel.json. Un canal
// "m3u8" redirige (302) a su lista HLS; uno "ts" emite un MPEG-TS sin fin: el clip repetido con los
// relojes (PTS/DTS/PCR) corridos 8 s en cada vuelta, como un directo. Cuenta mala o vencida: 401.
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class UltraStub
{
    public const string Host = "203.0.113.10:8080";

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
            (string?)Panel.Value["streams"]![id] == "m3u8" ? MediaStub.Live(file) : Results.NotFound());
    }

    /// <summary>El clip una y otra vez, cada vuelta 8 s más adelante en el reloj.</summary>
    private static async Task EndlessAsync(Stream output, CancellationToken ct)
    {
        var clip = await File.ReadAllBytesAsync(StubServer.Data("media/clip.ts"), ct);
        var buf = new byte[clip.Length];
        for (long loop = 0; !ct.IsCancellationRequested; loop++)
        {
            clip.CopyTo(buf, 0);
            MediaStub.ShiftClocks(buf, loop * MediaStub.ClipTicks);
            await output.WriteAsync(buf, ct);
        }
    }
}
