/*
 * Relay local (127.0.0.1, puerto libre) del que reproduce VLC. Rutas:
 *   /live/{mediaCode}/…  canal del portal: CDN de la sesión + sus parámetros de autorización + licencia
 *   /ext/{playCode}/…    canal externo (rusia~, futbol~): su playlist resuelta, con las cabeceras de su fuente
 *   /vod/{id}/…          título registrado con RegisterVod: CDN de su sesión
 *   /ultra/{mediaCode}.ts  MPEG-TS continuo de UltraSource.StreamStitchedAsync
 * Cada playlist se reescribe para que sus segmentos y sublistas vuelvan a pasar por el relay
 * (…/{archivo}?u={URL de origen}).
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LorvoLin.Core;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.External;
using LorvoLin.Core.Playback;
using LorvoLin.Core.Vod;

namespace LorvoLin.Relay;

/// <summary>
/// A local HTTP proxy that binds a free loopback port when constructed and handles each request on
/// its own task, choosing a handler by the first path segment. The upstream URL comes from the
/// route's default (the session CDN, a registered VOD source or a resolved external stream), unless
/// the `u` query parameter is present, in which case `u` is used; rewritten playlists always carry
/// `u`. Channels, resolved external streams, VOD sources, the byte counter and the last rejected
/// session are shared by concurrent requests, so they use concurrent dictionaries and Interlocked.
/// A channel must be registered with RegisterChannels or ExternalUrl, and a title with RegisterVod,
/// before its route can answer; otherwise the route returns 404.
/// </summary>
public sealed class RelayServer
{
    /// <summary>
    /// Captures the quoted value of a URI="…" attribute on a tag line. The value cannot contain a
    /// quote.
    /// </summary>
    private static readonly Regex UriAttr = new("URI=\"([^\"]+)\"");

    /// <summary>
    /// Called on every live request, so a renewed session takes effect without restarting the
    /// relay. VOD requests use the session stored in their VodSource instead.
    /// </summary>
    private readonly Func<Session> _session;
    private readonly LicenseStore _licenses;
    private readonly ExternalSources _external;
    private readonly UltraSource _ultra;
    private readonly HttpListener _listener = new();
    private readonly HttpClient _cdn = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly ConcurrentDictionary<string, Channel> _channels = new();
    /// <summary>
    /// Keyed by PlayCode. The timestamp only matters to ForgetExternal, which uses it to keep
    /// recent resolutions.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ExternalStream Stream, DateTime At)> _resolved = new();
    private readonly ConcurrentDictionary<string, VodSource> _vods = new();
    private long _bytes;
    private int _vodIds;
    /// <summary>
    /// The last session whose 401/403 was reported. It is compared by reference, not by value.
    /// </summary>
    private Session? _rejected;

    public RelayServer(Func<Session> session, LicenseStore licenses, ExternalSources external, UltraSource ultra)
    {
        _session = session;
        _licenses = licenses;
        _external = external;
        _ultra = ultra;
        // Port 0 makes the OS pick a free loopback port. The port number is read, the probe is
        // released, and the port is then used for the listener prefix.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The accept loop is started but not awaited, so the constructor returns as soon as the
        // listener is running.
        _ = AcceptLoopAsync();
    }

    public string BaseUrl { get; }

    /// <summary>Bytes entregados al reproductor desde que arrancó.</summary>
    public long BytesServed => Interlocked.Read(ref _bytes);

    /// <summary>El CDN rechazó la sesión (401/403); se avisa una vez por sesión.</summary>
    public event Action<int>? AuthRejected;

    /// <summary>Una fuente externa siguió rechazando el canal aun resolviéndolo de nuevo.</summary>
    public event Action<Channel>? ExternalRejected;

    public void RegisterChannels(IEnumerable<Channel> channels)
    {
        // A later channel with the same PlayCode replaces the earlier one.
        foreach (var c in channels) _channels[c.PlayCode] = c;
    }

    public string ExternalUrl(Channel channel)
    {
        _channels[channel.PlayCode] = channel;
        return $"{BaseUrl}/ext/{Uri.EscapeDataString(channel.PlayCode)}/index.m3u8";
    }

    public string UltraUrl(Channel channel) => $"{BaseUrl}/ultra/{Uri.EscapeDataString(channel.MediaCode)}.ts";

    public string RegisterVod(VodSource source)
    {
        // Ids are sequential, starting at "1". Nothing removes entries, so each returned URL stays
        // valid while the relay runs.
        var id = Interlocked.Increment(ref _vodIds).ToString();
        _vods[id] = source;
        // Takes the file name from the path without its query; for example, "x/master.m3u8?a=1"
        // gives "master.m3u8". The name is cosmetic, because VodAsync reads only the id segment.
        var file = Path.GetFileName(source.Url.Split('?')[0]);
        return $"{BaseUrl}/vod/{id}/{(file.Length > 0 ? file : "index.m3u8")}";
    }

    /// <summary>Olvida el stream resuelto del canal salvo que tenga menos de <paramref name="keep"/>.</summary>
    public void ForgetExternal(Channel channel, TimeSpan keep)
    {
        // Example with keep = 5 min: a stream resolved 2 min ago stays; one resolved 10 min ago is
        // dropped, so the next request resolves it again.
        if (_resolved.TryGetValue(channel.PlayCode, out var r) && DateTime.UtcNow - r.At >= keep)
            _resolved.TryRemove(channel.PlayCode, out _);
    }

    public void ForgetAllExternal() => _resolved.Clear();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            var ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        // "/live/a%20b/seg.ts" gives ["live", "a%20b", "seg.ts"]. Segments stay escaped, and
        // anything after the second segment is ignored.
        var parts = ctx.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var up = ctx.Request.QueryString["u"];
        try
        {
            var status = parts.Length < 2 ? 404 : parts[0] switch
            {
                "live" => await LiveAsync(ctx, parts[1], up).ConfigureAwait(false),
                "vod" => await VodAsync(ctx, parts[1], up).ConfigureAwait(false),
                "ext" => await ExternalAsync(ctx, parts[1], up).ConfigureAwait(false),
                "ultra" => await UltraAsync(ctx, Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(parts[1]))).ConfigureAwait(false),
                _ => 404,
            };
            // A 2xx status was already set by the handler before it wrote the body. Only failures
            // are written here, and nothing has been sent in those cases.
            if (status is < 200 or >= 300) ctx.Response.StatusCode = status;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[relay] {ctx.Request.Url.PathAndQuery}: {e.Message}");
            // Setting the status after headers are sent throws InvalidOperationException. A
            // failure in mid-stream therefore just closes the response.
            try { ctx.Response.StatusCode = 502; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { ctx.Response.Close(); } catch (Exception) { }
        }
    }

    private async Task<int> LiveAsync(HttpListenerContext ctx, string key, string? up)
    {
        // The escaped key is used to build the CDN path; the unescaped code is used for the
        // license lookup.
        var mediaCode = Uri.UnescapeDataString(key);
        var session = _session();
        var token = _licenses.TokenFor(mediaCode);
        var url = up ?? Hosts.Url($"https://{session.CdnHost}/live/{key}/index.m3u8");
        // Example: AuthParams "sid=abc" and token "t/1" give "sid=abc&token=t%2F1". Empty parts
        // are dropped, so no stray '&' appears.
        var auth = string.Join('&', new[] { session.AuthParams, token.Length > 0 ? "token=" + Uri.EscapeDataString(token) : "" }.Where(p => p.Length > 0));
        // The auth query is appended on every hop, because URIs that are resolved relative to a
        // playlist do not inherit its query.
        return CheckAuth(await ProxyAsync(ctx, _cdn, WithQuery(url, auth), null, "/live/" + key).ConfigureAwait(false), session);
    }

    private async Task<int> VodAsync(HttpListenerContext ctx, string id, string? up)
    {
        if (!_vods.TryGetValue(id, out var source)) return 404;
        // An absolute Url is used as it is. A relative one becomes a path on the session's CDN
        // host; leading slashes are trimmed so the URL does not get "//".
        var url = up ?? (Uri.IsWellFormedUriString(source.Url, UriKind.Absolute)
            ? source.Url : Hosts.Url($"https://{source.Session.CdnHost}/{source.Url.TrimStart('/')}"));
        return CheckAuth(await ProxyAsync(ctx, _cdn, WithQuery(url, source.Session.AuthParams), null, "/vod/" + id).ConfigureAwait(false), source.Session);
    }

    /// <summary>Un 401/403 del CDN se avisa una sola vez por sesión (la renovación cambia la sesión).</summary>
    private int CheckAuth(int status, Session session)
    {
        // Exchange stores this session and returns the previous one. If two segments of session S
        // both get 403, the first call returns the older session and fires the event; the second
        // returns S and stays silent.
        if (status is 401 or 403 && !ReferenceEquals(Interlocked.Exchange(ref _rejected, session), session))
            AuthRejected?.Invoke(status);
        return status;
    }

    private async Task<int> ExternalAsync(HttpListenerContext ctx, string key, string? up)
    {
        if (!_channels.TryGetValue(Uri.UnescapeDataString(key), out var channel)) return 404;
        var status = 502;
        // Si la fuente rechaza lo resuelto se resuelve una vez más; si sigue rechazando, se avisa.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (await StreamForAsync(channel).ConfigureAwait(false) is { } stream)
            {
                // `u` replaces the stream's URL, but the stream's headers are still sent.
                status = await ProxyAsync(ctx, _external.Http, up ?? stream.Url.ToString(), stream.Headers, "/ext/" + key).ConfigureAwait(false);
                // A request with `u` (a segment or sublist) returns its status on the first
                // attempt. Only failures of the top-level playlist lead to a second resolution.
                if (status is >= 200 and < 300 || up != null) return status;
            }
            _resolved.TryRemove(channel.PlayCode, out _);
        }
        // Reached after two failed attempts. If resolution returned null both times, status is
        // still 502.
        Console.WriteLine($"[relay] {channel.PlayCode}: la fuente lo rechaza ({status})");
        ExternalRejected?.Invoke(channel);
        return status;
    }

    private async Task<ExternalStream?> StreamForAsync(Channel channel)
    {
        // A cached stream is reused whatever its age; only ForgetExternal and ForgetAllExternal
        // remove it.
        if (_resolved.TryGetValue(channel.PlayCode, out var r)) return r.Stream;
        var stream = await _external.ResolveAsync(channel, CancellationToken.None).ConfigureAwait(false);
        if (stream != null) _resolved[channel.PlayCode] = (stream, DateTime.UtcNow);
        return stream;
    }

    private async Task<int> UltraAsync(HttpListenerContext ctx, string mediaCode)
    {
        ctx.Response.ContentType = "video/mp2t";
        // Chunked transfer is used because the stitched stream has no known length. The 200 status
        // is returned only after streaming ends.
        ctx.Response.SendChunked = true;
        await _ultra.StreamStitchedAsync(mediaCode, ctx.Response.OutputStream,
            n => Interlocked.Add(ref _bytes, n), CancellationToken.None).ConfigureAwait(false);
        return 200;
    }

    /// <summary>
    /// Pide <paramref name="url"/> y lo entrega al reproductor: una playlist reescrita hacia el relay
    /// (bajo <paramref name="route"/>), cualquier otra cosa tal cual (con su Range). Devuelve el estado
    /// del origen; si no es 2xx no escribe nada.
    /// </summary>
    private async Task<int> ProxyAsync(HttpListenerContext ctx, HttpClient http, string url,
        IReadOnlyDictionary<string, string>? headers, string route)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            req.Headers.TryAddWithoutValidation(name, value);
        // The player's Range header is forwarded so it can seek within segments; the origin's
        // Content-Range is copied back below.
        if (ctx.Request.Headers["Range"] is { } range) req.Headers.TryAddWithoutValidation("Range", range);
        // ResponseHeadersRead lets the body be copied as it arrives instead of being buffered in
        // full first.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // Returns before touching ctx.Response, so the caller can still set the status or retry.
        if (!resp.IsSuccessStatusCode) return (int)resp.StatusCode;

        var res = ctx.Response;
        res.StatusCode = (int)resp.StatusCode;
        var type = resp.Content.Headers.ContentType?.MediaType ?? "";
        // After redirects, RequestUri is the final URL, so relative playlist entries resolve
        // against the host that actually served the playlist.
        var source = resp.RequestMessage?.RequestUri ?? new Uri(url);
        if (type.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) || source.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            var text = Rewrite(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), source, route);
            var bytes = Encoding.UTF8.GetBytes(text);
            res.ContentType = "application/vnd.apple.mpegurl";
            // The length is that of the rewritten text, since rewriting changes the playlist's
            // size.
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            Interlocked.Add(ref _bytes, bytes.Length);
            return res.StatusCode;
        }

        if (type.Length > 0) res.ContentType = type;
        if (resp.Content.Headers.ContentLength is { } len) res.ContentLength64 = len;
        if (resp.Content.Headers.ContentRange is { } cr) res.AddHeader("Content-Range", cr.ToString());
        await using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await body.ReadAsync(buf).ConfigureAwait(false)) > 0)
        {
            await res.OutputStream.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
            // The counter is updated for each 64 KiB chunk, so BytesServed grows during long
            // transfers.
            Interlocked.Add(ref _bytes, n);
        }
        return res.StatusCode;
    }

    /// <summary>Cada URI de la playlist (líneas y atributos URI="…") pasa a ser {relay}{route}/{archivo}?u={origen}.</summary>
    private string Rewrite(string playlist, Uri source, string route)
    {
        string Local(string uri)
        {
            var abs = new Uri(source, uri.Trim());
            var file = Path.GetFileName(abs.AbsolutePath);
            return $"{BaseUrl}{route}/{(file.Length > 0 ? file : "media")}?u={Uri.EscapeDataString(abs.ToString())}";
        }
        // CRLF line endings become LF and blank lines are kept. On tag lines only the URI
        // attributes change; every other non-empty line is treated as a URI.
        var lines = playlist.Split('\n').Select(line =>
            line.TrimEnd('\r') is var l && l.Length == 0 ? l
            : l.StartsWith('#') ? UriAttr.Replace(l, m => $"URI=\"{Local(m.Groups[1].Value)}\"")
            : Local(l));
        return string.Join('\n', lines);
    }

    private static string WithQuery(string url, string extra) =>
        extra.Length == 0 ? url : url + (url.Contains('?') ? "&" : "?") + extra;
}
