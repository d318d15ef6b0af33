using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using LorvoLin.App.Services;
using Xunit;

namespace LorvoLin.Tests;

public class AccountSessionTests
{
    /// <summary>Carpeta de datos nueva con ese account.json, ya cargada por AccountSession.Init.</summary>
    internal static string Fresh(string accountJson = "{}")
    {
        // Each call gets its own unique folder, so one test never reads another test's
        // account.json.
        var dir = Directory.CreateTempSubdirectory("lorvolin-cuenta").FullName;
        File.WriteAllText(Path.Combine(dir, "account.json"), accountJson);
        // Init runs only after the file is written, because it loads that file.
        AccountSession.Init(dir);
        return dir;
    }

    [AvaloniaFact]
    public async Task RefreshRejectedSignsOutWithItsReason()
    {
        // The file carries a token, so HasSession is already true before any request is made. The
        // refresh below is expected to be refused for it.
        Fresh("""{"Token":"de-otra-vez","Username":"demo","DeviceId":"equipo"}""");
        Assert.True(AccountSession.HasSession);

        await AccountSession.RefreshAsync();

        Assert.False(AccountSession.HasSession);
        Assert.Equal("La sesión ya no es válida. Inicia sesión otra vez.", AccountSession.TakeMessage());
        // A second TakeMessage returns null, which shows the message is handed out once and then
        // cleared.
        Assert.Null(AccountSession.TakeMessage());
    }

    [AvaloniaFact]
    public async Task HeartbeatPastScreenLimitRaisesInterrupted()
    {
        // Otra pantalla ocupa la única de la cuenta demo.
        using var http = new HttpClient();
        var login = await http.PostAsJsonAsync(AccountSession.BaseUrl + "/login",
            new { username = "demo", password = "demo1234", device_id = "otra-pantalla" });
        var beat = new HttpRequestMessage(HttpMethod.Post, AccountSession.BaseUrl + "/heartbeat")
        { Content = JsonContent.Create(new { device_id = "otra-pantalla" }) };
        // The bearer token comes from the access_token in the login response.
        // EnsureSuccessStatusCode fails the test early if this occupying heartbeat is itself
        // refused.
        beat.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            (string?)(await login.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]);
        (await http.SendAsync(beat)).EnsureSuccessStatusCode();

        Fresh();
        Assert.Null(await AccountSession.LoginAsync("demo", "demo1234"));
        var interrupted = new TaskCompletionSource<string>();
        // The handler is kept in a variable so the finally block can unsubscribe it. TrySetResult
        // ignores any later event.
        Action<string> onInterrupted = m => interrupted.TrySetResult(m);
        AccountSession.Interrupted += onInterrupted;
        try
        {
            AccountSession.OnPlayback("Canal de prueba", "live");
            // Otro contenido con el primer latido en camino: el 409 para también el bucle nuevo.
            AccountSession.OnPlayback("Otro canal", "live");
            // The private _beat field is read after the second OnPlayback call. That makes it the
            // token source of the newer loop, which the last assertion requires to be cancelled.
            var beats = (CancellationTokenSource)typeof(AccountSession).GetField("_beat", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Assert.Equal("Tu cuenta ya está en uso en el máximo de pantallas a la vez. Cierra otra y vuelve a intentar.",
                await interrupted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(AccountSession.IsInterrupted);
            Assert.True(beats.IsCancellationRequested);
        }
        finally
        {
            AccountSession.Interrupted -= onInterrupted;
            // This clears the interrupted state so later tests start with AccountSession
            // uninterrupted.
            AccountSession.DismissInterruption();
        }
    }
}
