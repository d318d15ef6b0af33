namespace LorvoLin.Core.External;

public static partial class PocketSource
{
    /// <summary>
    /// Pide a un servidor /embed/ sus streams y devuelve el primer enlace HLS (<c>"hlsN": "…"</c>), o null.
    /// </summary>
    private static async Task<string?> ResolveMorenciusAsync(string embedServerUrl, CancellationToken ct)
    {
        var body = await Http.GetStringAsync(new Uri(embedServerUrl), ct).ConfigureAwait(false);
        return HlsLink.Matches(body).Select(m => m.Groups[2].Value.Replace("\\/", "/")).FirstOrDefault(u => u.Length > 0);
    }
}
