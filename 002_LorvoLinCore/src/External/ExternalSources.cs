using LorvoLin.Core.Catalog;

namespace LorvoLin.Core.External;

/// <summary>
/// Une las fuentes externas en vivo (rusia~ por RusiaSource, futbol~ por FutbolSource): el relay
/// resuelve con ellas el canal a su playlist y la pide por la sesión HTTP externa (conexiones y
/// cookies compartidas), que <see cref="InvalidateSession"/> descarta para empezar de cero.
/// </summary>
public sealed class ExternalSources
{
    private readonly RusiaSource _rusia;
    private readonly FutbolSource _futbol;
    private HttpClient _http = NewSession();

    public ExternalSources(RusiaSource rusia, FutbolSource futbol)
    {
        _rusia = rusia;
        _futbol = futbol;
    }

    public static bool IsExternal(Channel channel) =>
        RusiaSource.IsRusiaPlayCode(channel.PlayCode) || FutbolSource.IsFutbolPlayCode(channel.PlayCode);

    /// <summary>Cliente de la sesión externa vigente (con él el relay pide playlists y segmentos).</summary>
    public HttpClient Http => Volatile.Read(ref _http);

    /// <summary>Resuelve el canal (su media code es el id de la fuente); null si la fuente no lo entrega.</summary>
    public Task<ExternalStream?> ResolveAsync(Channel channel, CancellationToken ct) =>
        RusiaSource.IsRusiaPlayCode(channel.PlayCode) ? _rusia.ResolveStreamAsync(channel.MediaCode, ct)
        : FutbolSource.IsFutbolPlayCode(channel.PlayCode) ? _futbol.ResolveStreamAsync(channel.MediaCode, ct)
        : Task.FromResult<ExternalStream?>(null);

    /// <summary>Descarta la sesión HTTP externa: los pedidos siguientes abren conexiones nuevas sin cookies.</summary>
    public void InvalidateSession()
    {
        var old = Interlocked.Exchange(ref _http, NewSession());
        // los pedidos en curso terminan con el cliente viejo; luego se libera
        _ = Task.Delay(TimeSpan.FromMinutes(1)).ContinueWith(_ => old.Dispose());
    }

    private static HttpClient NewSession() => new(new SocketsHttpHandler { UseCookies = true })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
}
