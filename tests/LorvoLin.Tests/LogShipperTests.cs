/*
 * Checks LogShipper against the log host. On Start, the previous session's log file is shipped,
 * and lines added later go out on ShipNow. Nothing is sent while shipping is disabled. LastUpload
 * reads back whatever the host last received. LogShipper is static, so both tests share its state
 * as well as the host's last upload.
 */
using System.Text.Json.Nodes;
using LorvoLin.App.Services;
using LorvoLin.Core;
using Xunit;

namespace LorvoLin.Tests;

public class LogShipperTests
{
    // Lo último que recibió el sustituto del servidor de logs (null si nada).
    private static async Task<JsonNode?> LastUpload()
    {
        using var http = new HttpClient();
        var res = await http.GetAsync(Hosts.Url("https://logs.example/logs"));
        return res.IsSuccessStatusCode ? JsonNode.Parse(await res.Content.ReadAsStringAsync()) : null;
    }

    [Fact]
    public async Task EnabledShipsPreviousSessionThenAddedLines()
    {
        File.WriteAllLines(LogShipper.PreviousLogPath, ["[prueba] de la sesión anterior"]);
        LogShipper.Add("[prueba] línea nueva");

        LogShipper.Start("equipo-prueba", enabled: true);
        // Polls for up to 10 seconds. The previous-session file disappearing is the sign it was
        // shipped.
        for (int i = 0; i < 100 && File.Exists(LogShipper.PreviousLogPath); i++) await Task.Delay(100);

        var previous = await LastUpload();
        Assert.Equal("sesión anterior 1/1", (string?)previous?["reason"]);
        Assert.Equal("[prueba] de la sesión anterior", (string?)previous?["lines"]?[0]);
        LogShipper.ShipNow("cierre");
        var now = (await LastUpload())!;
        Assert.Equal("cierre", (string?)now["reason"]);
        // The device serial is the name passed to Start with a desk- prefix.
        Assert.Equal("desk-equipo-prueba", (string?)now["deviceSn"]);
        Assert.Contains("[prueba] línea nueva", now["lines"]!.AsArray().Select(l => (string?)l));
    }

    [Fact]
    public async Task DisabledSendsNothing()
    {
        LogShipper.SetEnabled(false);
        LogShipper.ShipNow("apagado");
        // Only asserts that the reason differs, because an earlier test may already have left an
        // upload there.
        Assert.NotEqual("apagado", (string?)(await LastUpload())?["reason"]);
    }
}
