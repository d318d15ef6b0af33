using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using LorvoLin.Core;

namespace LorvoLin.App.Services
{
    /// <summary>
    /// Cuenta y sesión contra el servidor de administración.
    ///
    /// <para>Un error de internet o del servidor no corta a nadie:</para>
    /// <list type="bullet">
    /// <item><description>el latido se traga cualquier excepción;</description></item>
    /// <item><description>500, 502, 404 o un 200 que no trae JSON no cortan nada;</description></item>
    /// <item><description>un 401 o 403 cierra la sesión y un 409 interrumpe la reproducción.</description></item>
    /// </list>
    /// </summary>
    public static class AccountSession
    {
        public static readonly string BaseUrl = Hosts.Url("https://admin.tvservice.example/app");

        private const string Client = "LorvoLin";

        // El cliente avisa que está reproduciendo cada 60 s.
        private static readonly TimeSpan BeatEvery = TimeSpan.FromSeconds(60);

        // Pasada una semana sin poder verificar la cuenta, se cierra la sesión.
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

        private static string _path = "";
        private static Stored _s = new();

        // Cliente propio con tope de 90 s.
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(90),
        };

        public sealed record Account(string Username, long? ExpDate, int MaxConnections, bool Adult);

        /// <summary>Se cerró la sesión; trae el motivo o <c>null</c>.</summary>
        public static event Action<string>? SignedOut;

        /// <summary>Identidad anónima de esta instalación (vacía antes de <see cref="Init"/>).</summary>
        public static string DeviceId => _s.DeviceId ?? "";

        public static bool HasSession =>
            !string.IsNullOrEmpty(_s.Token) && !string.IsNullOrEmpty(_s.Username);

        public static Account? Current => !HasSession ? null
            : new Account(_s.Username!, _s.ExpDate > 0 ? _s.ExpDate : (long?)null, _s.MaxConnections, _s.Adult);

        public static void Init(string dataDir)
        {
            _path = Path.Combine(dataDir, "account.json");
            try
            {
                if (File.Exists(_path))
                    _s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path)) ?? new Stored();
            }
            catch (Exception ex) { Console.WriteLine($"[cuenta] no se pudo leer: {ex.Message}"); }

            if (string.IsNullOrEmpty(_s.DeviceId))
            {
                _s.DeviceId = Guid.NewGuid().ToString(); // anónimo y por instalación
                Save();
            }
        }

        private static void Save()
        {
            try { File.WriteAllText(_path, JsonSerializer.Serialize(_s)); }
            catch (Exception ex) { Console.WriteLine($"[cuenta] no se pudo guardar: {ex.Message}"); }
        }

        private static string DeviceName()
        {
            var os = OperatingSystem.IsMacOS() ? "Mac"
                : OperatingSystem.IsWindows() ? "Windows" : "Linux";
            var name = $"{os} {Environment.MachineName}".Trim();
            return name[..Math.Min(40, name.Length)];
        }

        private static void Apply(JsonNode? user, string? token = null)
        {
            if (user is null) return;
            if (token is not null) _s.Token = token;
            _s.Username = user["username"]?.GetValue<string>() ?? _s.Username;
            _s.ExpDate = (user["exp_date"] as JsonValue)?.TryGetValue<long>(out var e) == true ? e : 0;
            _s.MaxConnections = user["max_connections"]?.GetValue<int>() ?? 1;
            _s.Adult = user["adult"]?.GetValue<bool>() ?? false;
            _s.CheckedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Save();
        }

        /// <summary>Razón de la última vez que se cerró la sesión, leída una sola vez.</summary>
        public static string? TakeMessage()
        {
            var m = _s.Message;
            if (m is not null) { _s.Message = null; Save(); }
            return m;
        }

        // Borra la sesión y avisa.
        private static void Clear(string? message)
        {
            StopBeats(sendStop: false);
            var device = _s.DeviceId;
            _s = new Stored { DeviceId = device, Message = message };
            Save();
            Dispatcher.UIThread.Post(() => SignedOut?.Invoke(message));
        }

        // Razón → texto. La UI nunca recibe el motivo en bruto.
        private static string ReasonText(string? reason, string? fallback) => reason switch
        {
            "bad_credentials" => "Usuario o contraseña incorrectos.",
            "expired" => "Tu cuenta venció. Pide que la renueven.",
            "disabled" => "Tu cuenta está pausada.",
            "password_changed" => "La contraseña cambió. Vuelve a iniciar sesión.",
            "deleted" => "La cuenta ya no existe.",
            "limit" => "Tu cuenta ya está en uso en el máximo de pantallas a la vez. Cierra otra y vuelve a intentar.",
            "kicked" => "Esta pantalla fue cortada desde la administración.",
            _ => string.IsNullOrWhiteSpace(fallback) ? "No se pudo conectar. Revisa el internet e inténtalo de nuevo." : fallback!,
        };

        private static async Task<(int Code, JsonNode? Body)> Send(HttpMethod method, string path, object? body, bool auth)
        {
            using var req = new HttpRequestMessage(method, BaseUrl + path);
            if (body is not null) req.Content = JsonContent.Create(body);
            if (auth && _s.Token is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _s.Token);

            using var res = await Http.SendAsync(req).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonNode? body2 = null;
            try { body2 = JsonNode.Parse(text); } catch { /* una respuesta caída no trae JSON */ }
            return ((int)res.StatusCode, body2);
        }

        // --- Entrar ---------------------------------------------------------

        /// <summary>Devuelve <c>null</c> si entró, o el motivo en texto si no.</summary>
        public static async Task<string?> LoginAsync(string username, string password)
        {
            try
            {
                var (code, body) = await Send(HttpMethod.Post, "/login", new
                {
                    username = username.Trim().ToLowerInvariant(),
                    password = password.Trim(),
                    device_id = _s.DeviceId,
                    device_name = DeviceName(),
                    client = Client,
                }, auth: false);

                if (code == 200 && body?["access_token"]?.GetValue<string>() is { } token)
                {
                    Apply(body["user"], token);
                    return null;
                }
                return ReasonText(body?["reason"]?.GetValue<string>(), body?["error"]?.GetValue<string>());
            }
            catch (Exception ex)
            {
                // Sin internet el cliente tiene que poder decirlo en pantalla.
                Console.WriteLine($"[cuenta] login: {ex.Message}");
                return ReasonText(null, null);
            }
        }

        /// <summary>Al abrir. Un error de internet no cambia nada: se reintenta en el próximo latido.</summary>
        public static async Task RefreshAsync()
        {
            if (!HasSession) return;
            try
            {
                var (code, body) = await Send(HttpMethod.Get, "/session", null, auth: true);
                if (code == 200) { Apply(body?["user"]); return; }

                if (code is 401 or 403)
                {
                    // El único cierre desde el servidor al abrir.
                    Clear(ReasonText(body?["reason"]?.GetValue<string>(), body?["error"]?.GetValue<string>()));
                    return;
                }
                OfflineCheck(); // caído, 500 o HTML en lugar de JSON
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[cuenta] sesión: {ex.Message}");
                OfflineCheck();
            }
        }

        private static void OfflineCheck()
        {
            if (_s.CheckedAt > 0 &&
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _s.CheckedAt > (long)OfflineGrace.TotalMilliseconds)
                Clear("Hace más de una semana que no se pudo verificar la cuenta. Inicia sesión otra vez.");
        }

        // --- Salir ----------------------------------------------------------

        /// <summary>Don't block logoff: what the user asked for happens even if the reply doesn't arrive.</summary>
        public static void Logout()
        {
            if (_beat is not null && _s.Token is { } token)
                Task.Run(async () =>
                {
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/stop")
                        { Content = JsonContent.Create(new { device_id = _s.DeviceId }) };
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        await Http.SendAsync(req);
                    }
                    catch { /* salir es salir */ }
                });
            Clear(null);
        }

        // --- Latido mientras se reproduce ----------------------------------

        private static CancellationTokenSource? _beat;
        private static string? _title;
        private static string _kind = "live";
        private static bool _interrupted;

        /// <summary>
        /// El servidor cortó la última reproducción (409). Queda así hasta que
        /// se llame a <see cref="DismissInterruption"/>.
        /// </summary>
        public static bool IsInterrupted => _interrupted;

        /// <summary>Olvida la interrupción.</summary>
        public static void DismissInterruption() => _interrupted = false;

        /// <summary>La reproducción fue cortada desde el servidor; trae el motivo.</summary>
        public static event Action<string>? Interrupted;

        /// <summary>Pasa título <c>null</c> al salir del reproductor.</summary>
        public static void OnPlayback(string? title, string kind)
        {
            if (!HasSession) return;

            if (title is null) { StopBeats(sendStop: true); return; }
            if (_beat is not null && _title == title) return; // mismo contenido, sesión viva

            _beat?.Cancel();
            _title = title;
            _kind = kind;
            var cts = _beat = new CancellationTokenSource();

            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    if (!await Beat().ConfigureAwait(false)) break;
                    try { await Task.Delay(BeatEvery, cts.Token).ConfigureAwait(false); }
                    catch { break; }
                }
            });
        }

        private static void StopBeats(bool sendStop)
        {
            if (_beat is null) return;
            _beat.Cancel();
            _beat = null;
            _title = null;
            if (sendStop && HasSession)
                Task.Run(async () =>
                {
                    try { await Send(HttpMethod.Post, "/stop", new { device_id = _s.DeviceId }, auth: true); }
                    catch { /* si no llega, el servidor deja de recibir latidos igual */ }
                });
        }

        /// <summary>
        /// Un latido. Devuelve <c>false</c> cuando hay que dejar de latir: 409
        /// interrumpe la reproducción, 401 o 403 cierran la sesión.
        /// </summary>
        private static async Task<bool> Beat()
        {
            (int Code, JsonNode? Body) r;
            try
            {
                r = await Send(HttpMethod.Post, "/heartbeat", new
                {
                    device_id = _s.DeviceId,
                    device_name = DeviceName(),
                    client = Client,
                    kind = _kind,
                    content = _title ?? "",
                }, auth: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[cuenta] latido: {ex.Message}");
                return true; // sin internet no se corta a nadie
            }

            var reason = r.Body?["reason"]?.GetValue<string>();
            switch (r.Code)
            {
                case 200:
                    Apply(r.Body?["user"]);
                    return true;
                case 409:
                    _interrupted = true;
                    // También el bucle de un contenido abierto mientras este latido iba en camino.
                    _beat?.Cancel();
                    _beat = null;
                    _title = null;
                    var msg = ReasonText(reason, r.Body?["error"]?.GetValue<string>());
                    Dispatcher.UIThread.Post(() => Interrupted?.Invoke(msg));
                    return false;
                case 401:
                case 403:
                    Clear(ReasonText(reason, r.Body?["error"]?.GetValue<string>()));
                    return false;
                default:
                    return true;
            }
        }

        private sealed class Stored
        {
            public string? Token { get; set; }
            public string? Username { get; set; }
            public long ExpDate { get; set; }
            public bool Adult { get; set; }
            public long CheckedAt { get; set; }
            public string? DeviceId { get; set; }
            public string? Message { get; set; }
            public int MaxConnections { get; set; } = 1;
        }
    }
}
