using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Portal;

namespace LorvoLin.Core.Playback;

/// <summary>
/// Licencias de los canales del portal por media code: parte de los "token"/"expira" de las listas y
/// las renueva por categoría con <c>v3/getChannelLicense</c>. El relay lee de aquí el token vigente.
/// </summary>
public sealed class LicenseStore
{
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    public LicenseStore(IEnumerable<Channel> channels)
    {
        foreach (var c in channels)
            _tokens[c.MediaCode] = c.LicenseToken;
    }

    /// <summary>Token de licencia del canal, "" si no tiene.</summary>
    public string TokenFor(string mediaCode) => _tokens.GetValueOrDefault(mediaCode, "");

    /// <summary>Pide al portal las licencias de cada categoría y reemplaza las que llegan.</summary>
    public async Task RefreshAsync(PortalClient portal, IReadOnlyList<long> groupIds, CancellationToken ct)
    {
        var renewed = 0;
        foreach (var id in groupIds)
        {
            var d = await portal.CallAsync("v3/getChannelLicense", new JsonObject { ["columnId"] = id }, ct)
                .ConfigureAwait(false);
            foreach (var lic in (d["licenseList"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if ((string?)lic["mediaCode"] is not { Length: > 0 } code || (string?)lic["token"] is not { } token) continue;
                _tokens[code] = token;
                renewed++;
            }
        }
        Console.WriteLine($"[lic] {renewed} licencias renovadas en {groupIds.Count} categorías");
    }
}
