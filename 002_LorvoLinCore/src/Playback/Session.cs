namespace LorvoLin.Core.Playback;

/// <summary>
/// Sesión de reproducción que entrega el portal: el host del CDN, los parámetros de autorización
/// que se añaden a cada pedido al CDN y su vencimiento (epoch en segundos).
/// </summary>
public sealed class Session
{
    public string CdnHost { get; init; } = "";
    public string AuthParams { get; init; } = "";
    public long ExpiredEpochSec { get; init; }

    public bool IsExpired(long nowEpochSec) => nowEpochSec >= ExpiredEpochSec;
}
