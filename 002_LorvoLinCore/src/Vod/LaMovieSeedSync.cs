/*
 * Keeps a local copy of the catalog seed JSON fresh. EnsureAsync skips the download while the file
 * is younger than MaxAge or while a try was made within RetryEvery; otherwise it sends a
 * conditional GET carrying the stored ETag. A 304 only refreshes the file's timestamp. A
 * successful body starting with '[' is written to a temporary file and moved over the target, and
 * its ETag is saved beside it. A static semaphore serializes callers and guards the shared
 * last-attempt time.
 */
using System.Threading;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Descarga en segundo plano la semilla del catálogo
/// (<c>lamovie_seed.json</c>). Si el fichero local tiene menos de
/// <see cref="MaxAge"/> no se vuelve a bajar.
/// </summary>
public static class LaMovieSeedSync
{
    public static readonly string Endpoint =
        Hosts.Url("https://seed-cdn.example/catalogo/lamovie_seed.json");

    // Antigüedad máxima de la copia local antes de volver a consultar.
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    // Pausa mínima entre dos intentos de descarga.
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(25);

    private static readonly HttpClient Http = new()
    {
        // Margen amplio para la descarga de la semilla.
        Timeout = TimeSpan.FromSeconds(110),
    };

    /// <summary>
    /// A single permit, so only one EnsureAsync runs at a time; a second caller waits rather than
    /// downloading in parallel.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Set before the request is sent, so failed or rejected downloads also count toward
    /// RetryEvery. MinValue lets the first call through.
    /// </summary>
    private static DateTime _lastAttempt = DateTime.MinValue;

    /// <returns><c>true</c> si se descargó una copia nueva esta vez.</returns>
    public static async Task<bool> EnsureAsync(string dir, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var file = Path.Combine(dir, "lamovie_seed.json");

            // Fichero reciente: nada que hacer.
            if (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < MaxAge)
                return false;

            // Evita martillear el CDN si llegan varias búsquedas seguidas y el
            // fichero no se puede escribir (p. ej. permiso).
            if (DateTime.UtcNow - _lastAttempt < RetryEvery) return false;
            _lastAttempt = DateTime.UtcNow;

            // Si ya hay copia, se pregunta por ETag: si no cambió, el servidor
            // responde 304 sin cuerpo y no se vuelve a bajar el fichero.
            var etagFile = file + ".etag";
            var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            // The ETag is sent only when the seed file itself exists, so a leftover .etag file
            // without data still leads to a full download.
            if (File.Exists(file) && File.Exists(etagFile) &&
                System.Net.Http.Headers.EntityTagHeaderValue.TryParse(
                    File.ReadAllText(etagFile).Trim(), out var etag))
                req.Headers.IfNoneMatch.Add(etag);

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                // Confirmado que no cambió: se renueva la fecha para no volver
                // a preguntar al CDN en cada arranque.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
                return false;
            }
            // Other non-success statuses throw HttpRequestException to the caller, after the
            // finally block has released the gate.
            resp.EnsureSuccessStatusCode();

            var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            // Comprobación mínima de que es el JSON esperado y no una página de
            // error o un fichero recortado.
            if (bytes.Length < 2 || bytes[0] != '[')
                return false;

            // Escritura atómica: el indexador puede estar leyéndolo justo ahora.
            var tmp = file + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
            File.Move(tmp, file, overwrite: true);

            // Se guarda el ETag junto al fichero.
            if (resp.Headers.ETag is { } received)
                File.WriteAllText(etagFile, received.Tag);

            return true;
        }
        finally
        {
            Gate.Release();
        }
    }
}
