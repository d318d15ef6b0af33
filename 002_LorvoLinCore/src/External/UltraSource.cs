/*
 * Gets a live channel from an Xtream Codes panel, either as an address for a player or as one
 * continuous MPEG-TS stream served by the app. ResolveUrlAsync switches account on each call and
 * only reads the panel's redirect. StreamStitchedAsync reconnects in a loop and feeds whole
 * 188-byte packets through a single TsStitcher. How long the last connection lasted, and whether
 * its clock matched, decide the account for the next try. The account that held a connection is
 * kept in a static field shared by all instances.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LorvoLin.Core.Catalog;

namespace LorvoLin.Core.External;

/// <summary>
/// Ultra IPTV: canales de una lista Xtream Codes que se reparte entre dos cuentas.
/// ResolveUrlAsync devuelve la lista .m3u8 a la que redirige el panel, o el .ts
/// directo si no redirige; StreamStitchedAsync sirve el MPEG-TS del panel
/// reconectando cuando se corta y empalmando las conexiones con un mismo reloj.
/// </summary>
public sealed class UltraSource : IDisposable
{
    /// <summary>prefijo de PlayCode; MediaCode es el id del canal en la lista</summary>
    public const string PlayCodePrefix = "ultra~";

    private static readonly string Base = Hosts.Url("http://203.0.113.10:8080");
    public const string UserAgent = "okhttp/3.12.12";

    private static readonly (string User, string Pass)[] Accounts =
    {
        ("USERNAME_1", "PASSWORD_1"),
        ("USERNAME_2", "PASSWORD_2"),
    };

    private readonly HttpClient _http;
    private static int _preferred;
    private int _next = -1;

    /// <summary>
    /// Redirects are not followed, because ResolveUrlAsync reads the panel's Location header
    /// itself.
    /// </summary>
    public UltraSource() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }

    public UltraSource(HttpMessageHandler handler)
    {
        // este cliente no abre el ts: solo lee a qué archivo redirige el panel.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
    }

    public static bool IsUltraPlayCode(string playCode) =>
        playCode.StartsWith(PlayCodePrefix, StringComparison.Ordinal);

    public static bool IsUltraChannel(Channel c) => c is not null && IsUltraPlayCode(c.PlayCode);

    public async Task<string> ResolveUrlAsync(Channel channel, CancellationToken ct = default)
    {
        // Round robin for each instance: _next starts at -1, so calls use accounts 0, 1, 0, 1. The
        // uint cast keeps the index non-negative once the counter wraps past int.MaxValue.
        var account = Accounts[(uint)Interlocked.Increment(ref _next) % Accounts.Length];
        var panelUrl = $"{Base}/live/{account.User}/{account.Pass}/{channel.MediaCode}.ts";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, panelUrl);
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if ((int)resp.StatusCode is >= 300 and < 400 &&
                resp.Headers.Location is { } loc)
            {
                // A relative Location is resolved against the panel address. Only a target
                // containing .m3u8 is returned; any other redirect falls back to the .ts address.
                var target = loc.IsAbsoluteUri ? loc : new Uri(new Uri(panelUrl), loc);
                if (target.ToString().Contains(".m3u8", StringComparison.OrdinalIgnoreCase))
                    return target.ToString();
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            System.Console.WriteLine($"[ultra] resolve {channel.PlayCode}: {e.Message}");
        }

        return panelUrl;
    }

    /// <summary>
    /// Sirve el MPEG-TS del canal por <paramref name="output"/>, reconectando al panel
    /// cada vez que se corta y pasando los paquetes por un empalmador de reloj. Si una
    /// conexión dura poco o trae otro reloj se prueba la otra cuenta; la que aguanta
    /// se recuerda como preferida.
    /// </summary>
    public async Task StreamStitchedAsync(string mediaCode, Stream output, Action<long>? onBytes, CancellationToken ct)
    {
        var stitcher = new TsStitcher();
        // Each stream starts from the account that last held a connection for 15 seconds or more,
        // then keeps its own counter.
        var account = Volatile.Read(ref _preferred);
        var failures = 0;
        var mismatches = 0;
        var conns = 0;
        // The buffer holds 512 packets of 188 bytes. Bytes carried over after a read are always
        // fewer than one packet, so the next read never gets an empty slice.
        var inBuf = new byte[TsStitcher.PacketSize * 512];
        var outBuf = new byte[inBuf.Length];
        using var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            ConnectTimeout = TimeSpan.FromSeconds(8),
        });

        while (!ct.IsCancellationRequested)
        {
            var (user, pass) = Accounts[account % Accounts.Length];
            var panelUrl = $"{Base}/live/{user}/{pass}/{mediaCode}.ts";
            var started = DateTime.UtcNow;
            stitcher.BeginConnection();
            conns++;
            long fresh = 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, panelUrl);
                req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");

                await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                var have = 0;
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                do
                {
                    // The timer is re-armed before every read, so each read gets 8 seconds rather
                    // than the whole connection. A stall cancels only readCts, and the attempt
                    // ends in the catch below.
                    readCts.CancelAfter(TimeSpan.FromSeconds(8));
                    var read = await body.ReadAsync(inBuf.AsMemory(have), readCts.Token).ConfigureAwait(false);
                    if (read <= 0)
                        break;
                    have += read;

                    // se alinea al byte de sincronía y se pasan solo paquetes enteros
                    var start = 0;
                    // For example, have = 400 with the first 0x47 at index 3 gives whole = 397 /
                    // 188 * 188 = 376, and the last 21 bytes move to the front. With no 0x47 at
                    // all, everything is dropped.
                    while (start < have && inBuf[start] != 0x47)
                        start++;
                    var whole = (have - start) / TsStitcher.PacketSize * TsStitcher.PacketSize;
                    var written = stitcher.Filter(inBuf.AsSpan(start, whole), outBuf);
                    if (written > 0)
                    {
                        try
                        {
                            await output.WriteAsync(outBuf.AsMemory(0, written), ct).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // el espectador se ha ido
                            return;
                        }
                        onBytes?.Invoke(written);
                        fresh += written;
                    }

                    var rest = have - start - whole;
                    Buffer.BlockCopy(inBuf, start + whole, inBuf, 0, rest);
                    have = rest;
                } while (!stitcher.ClockMismatch);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception x) when (x is HttpRequestException or IOException or OperationCanceledException)
            {
                // A read timeout arrives here as OperationCanceledException while ct is not
                // cancelled, so it is logged and the loop reconnects.
                System.Console.WriteLine($"[ultra] {mediaCode} cuenta {account % Accounts.Length}: {x.Message}");
            }

            var elapsed = (DateTime.UtcNow - started).TotalSeconds;
            // The first clock mismatch moves to the other account. A second one in a row resets
            // the stitcher and accepts the jump.
            if (stitcher.ClockMismatch)
            {
                if (++mismatches >= 2)
                {
                    stitcher.Reset();
                    mismatches = 0;
                    System.Console.WriteLine($"[ultra] {mediaCode}: reloj nuevo, empalme con salto");
                }
                else
                {
                    account++;
                }
            }
            else
            {
                mismatches = 0;
                // A connection of 15 seconds or more is saved as the shared preference. Under 8
                // seconds, the next try uses the other account. Between 8 and 15 seconds, the
                // account is kept but not saved.
                if (elapsed >= 15)
                    Volatile.Write(ref _preferred, account % Accounts.Length);
                if (elapsed < 8)
                    account++;

                // Only an attempt that wrote nothing and lasted under 2 seconds counts as a
                // failure; any other attempt resets the run. Ten failures in a row end the stream.
                failures = fresh == 0 && elapsed < 2 ? failures + 1 : 0;
                if (failures >= 10)
                {
                    System.Console.WriteLine($"[ultra] {mediaCode}: el panel no responde, corto");
                    return;
                }
                // Linear backoff: the third failure in a row waits 900 ms, and the ninth waits 2.7
                // s.
                if (failures > 0)
                    await Task.Delay(300 * failures, ct).ConfigureAwait(false);
                if (conns % 10 == 0)
                    System.Console.WriteLine($"[ultra] {mediaCode}: {conns} conexiones empalmadas");
            }
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
