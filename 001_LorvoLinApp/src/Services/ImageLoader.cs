using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using LorvoLin.Core;

namespace LorvoLin.App.Services;

/// <summary>Cargador de carátulas con caché en memoria (LRU) y descarga limitada.</summary>
public static class ImageLoader
{
    private static readonly HttpClient Http;
    private static readonly SemaphoreSlim Gate = new(6);
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Cache = new();
    private static readonly Queue<string> Order = new();
    private const int MaxCached = 600;

    /// <summary>Conexión IPv4 primero con timeout: se salta una dirección a los 4 s.</summary>
    internal static async ValueTask<Stream> ConnectIPv4FirstAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var addresses = await System.Net.Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct).ConfigureAwait(false);
        Exception? last = null;
        foreach (var addr in addresses.OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1))
        {
            var socket = new System.Net.Sockets.Socket(addr.AddressFamily, System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp)
            { NoDelay = true };
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(4));
                await socket.ConnectAsync(addr, ctx.DnsEndPoint.Port, cts.Token).ConfigureAwait(false);
                return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                socket.Dispose();
                last = e;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        throw last ?? new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
    }

    static ImageLoader()
    {
        Http = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = ConnectIPv4FirstAsync,
            ConnectTimeout = TimeSpan.FromSeconds(8),
        })
        { Timeout = TimeSpan.FromSeconds(20) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("okhttp/4.12.0");
    }

    /// <summary>Carga (o devuelve de caché) la carátula de <paramref name="url"/> escalada a
    /// <paramref name="decodeWidth"/>; null si falla. El decode a tamaño reducido baja el
    /// uso de memoria de las gruesas listas de cuadrícula.</summary>
    public static Task<Bitmap?> LoadAsync(string? url, int decodeWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<Bitmap?>(null);
        var key = $"{decodeWidth}|{url}";
        lock (Order)
        {
            // Order y no Cache: una descarga fallida sale de Cache pero conserva su sitio en Order.
            if (!Order.Contains(key))
            {
                Order.Enqueue(key);
                while (Order.Count > MaxCached && Order.TryDequeue(out var old))
                    Cache.TryRemove(old, out _);
            }
        }
        return Cache.GetOrAdd(key, _ => FetchAsync(url, decodeWidth));
    }

    /// <summary>El bitmap ya decodificado para <paramref name="url"/> si está en caché
    /// (sin disparar descarga); null si no.</summary>
    public static Bitmap? TryGetCached(string? url, int decodeWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        return Cache.TryGetValue($"{decodeWidth}|{url}", out var t) && t.IsCompletedSuccessfully ? t.Result : null;
    }

    private static async Task<Bitmap?> FetchAsync(string url, int decodeWidth)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var bytes = await Http.GetByteArrayAsync(Hosts.Url(url)).ConfigureAwait(false);
            using var ms = new MemoryStream(bytes);
            return decodeWidth > 0
                ? Bitmap.DecodeToWidth(ms, decodeWidth, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality)
                : new Bitmap(ms);
        }
        catch
        {
            // no cachear el fallo para que un reintento pueda acertar
            Cache.TryRemove($"{decodeWidth}|{url}", out _);
            return null;
        }
        finally
        {
            Gate.Release();
        }
    }
}
