using System.Text.Json;
using LorvoLin.Core.Catalog;

namespace LorvoLin.Core.External;

/// <summary>
/// Pluto TV: reconoce sus canales por el playCode (<c>pluto~{channelId}</c>) y abre la sesión
/// que pide la API de canales (su URL base y el token Bearer), que se reutiliza hasta que caduca.
/// </summary>
public sealed class PlutoSource
{
    public const string PlayCodePrefix = "pluto~";
    private static readonly string Boot = Hosts.Url("https://boot.pluto-api.example/v1/session");
    /// <summary>Margen antes de la caducidad para no usar un token a punto de vencer.</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SemaphoreSlim _lock = new(1, 1);
    private PlutoSession? _session;

    public static bool IsPlutoPlayCode(string playCode) =>
        playCode.StartsWith(PlayCodePrefix, StringComparison.Ordinal);

    /// <summary>Id del canal en la API de Pluto; vacío si el canal no es de Pluto.</summary>
    public static string ChannelId(Channel channel) =>
        IsPlutoPlayCode(channel.PlayCode) ? channel.PlayCode[PlayCodePrefix.Length..] : "";

    /// <summary>La sesión vigente, o una nueva si no la hay o ha caducado.</summary>
    public async Task<PlutoSession> EnsureSessionAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_session != null && DateTime.UtcNow < _session.ExpiresUtc - Margin) return _session;
            using var resp = await _http.GetAsync(Boot, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            return _session = new PlutoSession(
                Hosts.Url(root.GetProperty("channels").GetString()!.TrimEnd('/')),
                root.GetProperty("token").GetString()!,
                DateTime.UtcNow.AddSeconds(root.GetProperty("expiresIn").GetInt32()));
        }
        finally { _lock.Release(); }
    }
}

/// <param name="Channels">URL base de la API de canales, sin barra final</param>
/// <param name="Token">token de la sesión (Bearer)</param>
/// <param name="ExpiresUtc">cuándo caduca la sesión</param>
public sealed record PlutoSession(string Channels, string Token, DateTime ExpiresUtc);
