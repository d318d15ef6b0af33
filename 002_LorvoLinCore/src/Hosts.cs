namespace LorvoLin.Core;

/// <summary>
/// Redirige los servidores externos: con la variable LORVOLIN_HOSTS (p. ej. http://127.0.0.1:5080)
/// <c>https://host:puerto/ruta?q</c> pasa a <c>{LORVOLIN_HOSTS}/host:puerto/ruta?q</c>; sin ella la URL no cambia.
/// </summary>
public static class Hosts
{
    public static string Url(string url)
    {
        var root = Environment.GetEnvironmentVariable("LORVOLIN_HOSTS")?.TrimEnd('/');
        if (string.IsNullOrEmpty(root) || url.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return url;
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        // Lo de este equipo (el relay local en 127.0.0.1) no es un servidor externo.
        if (scheme < 0 || Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback) return url;
        return root + "/" + url[(scheme + 3)..];
    }
}
