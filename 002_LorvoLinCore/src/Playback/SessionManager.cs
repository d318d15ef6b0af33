using System.Text.Json.Nodes;
using LorvoLin.Core.Portal;

namespace LorvoLin.Core.Playback;

/// <summary>
/// Mantiene la sesión de reproducción del portal (<c>v3/getPlaySession</c>): la pide cuando falta o
/// está por vencer, y de nuevo cuando el CDN la rechaza (401/403), salvo que sea recién pedida: entonces
/// el rechazo es por otra cosa (la licencia del canal) y otra sesión solo repetiría el corte.
/// </summary>
public sealed class SessionManager
{
    /// <summary>Margen antes del vencimiento en el que ya se renueva.</summary>
    private const long RenewBeforeSec = 300;
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);

    private readonly PortalClient _portal;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _renewedAt = DateTime.MinValue;

    public SessionManager(PortalClient portal) => _portal = portal;

    public Session Current { get; private set; } = new() { CdnHost = "", AuthParams = "" };

    /// <summary>Renueva la sesión si falta o vence en menos de 5 minutos; si el portal falla, sigue la que hay.</summary>
    public async Task EnsureFreshAsync()
    {
        var seen = Current;
        if (!seen.IsExpired(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + RenewBeforeSec)) return;
        try
        {
            await RenewAsync(seen).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Console.WriteLine("[sesion] no se pudo renovar: " + e.Message);
        }
    }

    /// <summary>El CDN rechazó la sesión: se pide otra. true si hay sesión nueva.</summary>
    public async Task<bool> OnAuthRejectedAsync(int status)
    {
        if (status is not (401 or 403) || DateTime.UtcNow - _renewedAt < FreshFor) return false;
        try
        {
            return await RenewAsync(Current).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[sesion] renovación tras {status}: {e.Message}");
            return false;
        }
    }

    /// <summary>Pide una sesión nueva, salvo que otro ya la haya renovado tras <paramref name="seen"/>.</summary>
    private async Task<bool> RenewAsync(Session seen)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(seen, Current)) return true;
            var d = await _portal.CallAsync("v3/getPlaySession", new JsonObject()).ConfigureAwait(false);
            Current = new Session
            {
                CdnHost = (string?)d["cdnHost"] ?? "",
                AuthParams = (string?)d["authParams"] ?? "",
                ExpiredEpochSec = (long?)d["expiredTime"] ?? 0,
            };
            _renewedAt = DateTime.UtcNow;
            Console.WriteLine($"[sesion] nueva sesión en {Current.CdnHost}, vence {Current.ExpiredEpochSec}");
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }
}
