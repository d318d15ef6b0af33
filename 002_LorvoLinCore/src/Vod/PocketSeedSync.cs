/*
 * Keeps a local copy of a catalogue seed file no more than a day old. It downloads at most once
 * per retry window and revalidates with a stored ETag. Gate lets only one call run at a time.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace LorvoLin.Core.Vod;

/// <summary>Descarga diaria del catálogo <c>pocket_seed.json</c> a disco, con
/// revalidación por ETag.</summary>
public static class PocketSeedSync
{
    public static readonly string Endpoint = Hosts.Url("https://catalog.example/catalogo/pocket_seed.json");

    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);
    public static readonly TimeSpan RetryEvery = TimeSpan.FromMinutes(25);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(110) };
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTime _lastAttempt = DateTime.MinValue;

    /// <returns>true si se descargó un archivo nuevo.</returns>
    public static async Task<bool> EnsureAsync(string dir, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string file = Path.Combine(dir, "pocket_seed.json");
            bool existe = File.Exists(file);
            // A file written less than a day ago counts as current.
            if (existe && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < MaxAge) return false;
            if (DateTime.UtcNow - _lastAttempt < RetryEvery) return false;
            // Recorded before the request, so errors and rejected bodies also wait RetryEvery.
            _lastAttempt = DateTime.UtcNow;

            string etagFile = file + ".etag";
            using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            // The ETag is sent only when the seed file itself exists, so a leftover .etag file
            // without data still leads to a full download.
            if (existe && File.Exists(etagFile) && EntityTagHeaderValue.TryParse(File.ReadAllText(etagFile).Trim(), out var prev))
                req.Headers.IfNoneMatch.Add(prev);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotModified)
            {
                // A 304 answer only refreshes the file's write time, which starts a new day of
                // freshness.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
                return false;
            }
            // Other error statuses throw HttpRequestException to the caller, and Gate is still
            // released.
            resp.EnsureSuccessStatusCode();
            byte[] body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Only a body starting with '[' is accepted, and anything else leaves the existing
            // file as it was.
            if (body.Length < 2 || body[0] != '[') return false; // Truncado o error HTML.

            string tmp = file + ".tmp";
            await File.WriteAllBytesAsync(tmp, body, ct).ConfigureAwait(false);
            File.Move(tmp, file, overwrite: true);
            var etag = resp.Headers.ETag;
            // The ETag is stored only after the new file is in place, so it always matches a file
            // actually written.
            if (etag != null) File.WriteAllText(etagFile, etag.Tag);
            return true;
        }
        finally { Gate.Release(); }
    }
}
