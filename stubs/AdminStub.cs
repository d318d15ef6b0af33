// Sustituto del servidor de cuentas y administración (admin.tvservice.example/app) con el que habla
// AccountSession: POST /login, GET /session, POST /heartbeat y POST /stop. Las cuentas viven en
// stubs/data/accounts.json (contraseña, vencimiento en segundos Unix —0 sin vencimiento—, pantallas,
// adultos, pausada) y se leen en cada petición. Los tokens y las pantallas en uso viven en memoria:
// una pantalla queda libre con /stop o cuando deja de latir. POST /kick {username, device_id} corta
// una pantalla desde la administración.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LorvoLin.Stubs;

public static class AdminStub
{
    private const string Base = "/admin.tvservice.example/app";

    // Sin latido en este tiempo (el cliente late cada 60 s) la pantalla queda libre.
    private static readonly TimeSpan BeatTimeout = TimeSpan.FromMinutes(3);

    private sealed record Token(string Username, string Password, string DeviceId);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Token> Tokens = new();
    private static readonly Dictionary<string, Dictionary<string, DateTime>> Screens = new(); // usuario → equipo → último latido
    private static readonly HashSet<(string, string)> Cut = new();

    public static void Map(WebApplication app)
    {
        app.MapPost($"{Base}/login", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var username = (string?)body["username"] ?? "";
            var acc = Account(username);
            if (acc is null || (string?)acc["password"] != (string?)body["password"]) return Fail(401, "bad_credentials");
            if (Refused(acc) is { } reason) return Fail(401, reason);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (Gate) Tokens[token] = new Token(username, (string)acc["password"]!, (string?)body["device_id"] ?? "");
            return Results.Json(new JsonObject { ["access_token"] = token, ["user"] = User(username, acc) });
        });

        app.MapGet($"{Base}/session", (HttpRequest request) =>
            Check(request, out var t, out var acc) ?? Results.Json(new JsonObject { ["user"] = User(t!.Username, acc!) }));

        app.MapPost($"{Base}/heartbeat", async (HttpRequest request) =>
        {
            var body = await Body(request);
            if (Check(request, out var t, out var acc) is { } refused) return refused;
            var device = (string?)body["device_id"] ?? t!.DeviceId;
            lock (Gate)
            {
                if (Cut.Remove((t!.Username, device))) return Fail(409, "kicked");
                var screens = Screens.TryGetValue(t.Username, out var s) ? s : Screens[t.Username] = new();
                foreach (var stale in screens.Where(d => DateTime.UtcNow - d.Value > BeatTimeout).ToList())
                    screens.Remove(stale.Key);
                if (!screens.ContainsKey(device) && screens.Count >= ((int?)acc!["max_connections"] ?? 1))
                    return Fail(409, "limit");
                screens[device] = DateTime.UtcNow;
            }
            return Results.Json(new JsonObject { ["user"] = User(t.Username, acc!) });
        });

        app.MapPost($"{Base}/stop", async (HttpRequest request) =>
        {
            var body = await Body(request);
            if (Check(request, out var t, out _) is { } refused) return refused;
            lock (Gate)
                if (Screens.TryGetValue(t!.Username, out var screens)) screens.Remove((string?)body["device_id"] ?? t.DeviceId);
            return Results.Json(new JsonObject());
        });

        app.MapPost($"{Base}/kick", async (HttpRequest request) =>
        {
            var body = await Body(request);
            string username = (string?)body["username"] ?? "", device = (string?)body["device_id"] ?? "";
            lock (Gate)
            {
                if (Screens.TryGetValue(username, out var screens)) screens.Remove(device);
                Cut.Add((username, device));
            }
            return Results.Json(new JsonObject());
        });
    }

    private static async Task<JsonObject> Body(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    private static JsonObject? Account(string username) =>
        (JsonNode.Parse(File.ReadAllText(StubServer.Data("accounts.json"))) as JsonObject)?[username] as JsonObject;

    // Motivo por el que la cuenta no puede usarse ahora, o null.
    private static string? Refused(JsonObject acc)
    {
        if ((bool?)acc["disabled"] == true) return "disabled";
        var exp = (long?)acc["exp_date"] ?? 0;
        return exp > 0 && exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "expired" : null;
    }

    // El token del encabezado Authorization y su cuenta; devuelve la respuesta de rechazo si no valen.
    private static IResult? Check(HttpRequest request, out Token? token, out JsonObject? acc)
    {
        var auth = request.Headers.Authorization.ToString();
        lock (Gate) Tokens.TryGetValue(auth.StartsWith("Bearer ") ? auth[7..] : "", out token);
        acc = null;
        if (token is null)
            return Results.Json(new JsonObject { ["error"] = "La sesión ya no es válida. Inicia sesión otra vez." }, statusCode: 401);
        acc = Account(token.Username);
        if (acc is null) return Fail(401, "deleted");
        if ((string?)acc["password"] != token.Password) return Fail(401, "password_changed");
        return Refused(acc) is { } reason ? Fail(401, reason) : null;
    }

    private static IResult Fail(int status, string reason) =>
        Results.Json(new JsonObject { ["reason"] = reason }, statusCode: status);

    private static JsonObject User(string username, JsonObject acc) => new()
    {
        ["username"] = username,
        ["exp_date"] = (long?)acc["exp_date"] ?? 0,
        ["max_connections"] = (int?)acc["max_connections"] ?? 1,
        ["adult"] = (bool?)acc["adult"] ?? false,
    };
}
