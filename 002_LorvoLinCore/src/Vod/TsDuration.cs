/*
 * Works out a transport-stream video's length in milliseconds from two HTTP range reads. The first
 * 2 MiB gives the first video timestamp and its packet id, the last 2 MiB gives the highest
 * timestamp on that same id, and their difference is converted from 90 kHz ticks. RangeAsync
 * fetches each window and reports the full file size, which MeasureAsync needs before it can place
 * the tail window. Pts walks 188-byte packets and uses FindSync to find and regain packet
 * alignment.
 */
using System.Net.Http.Headers;

namespace LorvoLin.Core.Vod;

/// <summary>
/// Measures the duration of an MPEG-TS VOD over HTTP range requests. The last video PTS in the
/// file tail gives the end; the first PTS (for files whose stream begins at a non-zero PTS) is
/// subtracted.
/// </summary>
public static class TsDuration
{
    private const int Packet = 188;
    /// <summary>
    /// For a file smaller than 2 MiB, both the head read and the tail read cover the whole file.
    /// </summary>
    private const int Chunk = 2 * 1024 * 1024;

    /// Returns the duration in milliseconds, or 0 when it can't be determined.
    public static async Task<long> MeasureAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        try
        {
            (byte[] head, long total) = await RangeAsync(http, url, 0, Chunk - 1, ct).ConfigureAwait(false);
            if (head.Length == 0 || total <= 0)
            {
                return 0;
            }

            // The packet id found here is passed to the tail scan, so it ignores timestamps from
            // other streams.
            long? first = Pts(head, false, out int pid);
            if (first is null)
            {
                return 0;
            }

            // Clamped at 0, so a short file gets a tail window that starts at the first byte.
            long from = Math.Max(0, total - Chunk);
            (byte[] tail, _) = await RangeAsync(http, url, from, total - 1, ct).ConfigureAwait(false);
            long? last = Pts(tail, true, out _, pid);
            if (last is null)
            {
                return 0;
            }

            long ticks = last.Value - first.Value;
            if (ticks < 0) // PTS wrap-around at 2^33
            {
                // If first is 2^33 − 9000 and last is 1000, the result is 1000 − (2^33 − 9000) +
                // 2^33 = 10000 ticks.
                ticks += 1L << 33;
            }

            // There are 90 ticks per millisecond at 90 kHz, so 900000 ticks become 10000 ms.
            return ticks / 90;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The filter excludes cancellation, which therefore propagates to the caller; any
            // other exception gives 0.
            return 0;
        }
    }

    private static async Task<(byte[] Bytes, long Total)> RangeAsync(HttpClient http, string url, long from, long to, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Range = new RangeHeaderValue(from, to);
        using HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            return (Array.Empty<byte>(), 0);
        }

        // The total comes from Content-Range when present, else from Content-Length, else it is 0,
        // which MeasureAsync treats as unknown.
        long total = resp.Content.Headers.ContentRange?.Length ?? resp.Content.Headers.ContentLength ?? 0;
        return (await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), total);
    }

    /// <summary>
    /// First (<paramref name="last"/> false) or last (<paramref name="last"/> true) video PTS, in
    /// 90 kHz ticks. <paramref name="pid"/> is discovered while scanning the first chunk and then
    /// restricted to that PID when scanning the tail. Scans forward, resyncing on drift.
    /// </summary>
    internal static long? Pts(byte[] data, bool last, out int pid, int wantPid = -1)
    {
        pid = -1;
        long? result = default;
        int start = FindSync(data);
        if (start < 0)
        {
            return null;
        }

        for (int i = start; i + Packet <= data.Length; i += Packet)
        {
            if (data[i] != 0x47)
            {
                int resync = FindSync(data, i);
                if (resync < 0)
                {
                    break;
                }

                // Subtracting Packet cancels the loop's increment, so scanning resumes exactly at
                // the next aligned run of 0x47 bytes.
                i = resync - Packet;
                continue;
            }

            bool unitStart = (data[i + 1] & 0x40) != 0;
            // Bit 0x40 marks the start of a payload unit, where a PES header can begin; the packet
            // id is the low 13 bits of bytes 1 and 2.
            int p = ((data[i + 1] & 0x1F) << 8) | data[i + 2];
            if (!unitStart || (wantPid >= 0 && p != wantPid))
            {
                continue;
            }

            // Adaptation field control 2 means the packet has no payload; 3 means an adaptation
            // field comes first, and its length byte tells how far to skip.
            int afc = (data[i + 3] >> 4) & 3;
            int o = i + 4;
            if (afc == 2)
            {
                continue;
            }

            if (afc == 3)
            {
                o += 1 + data[o];
            }

            // The whole PES header must fit in this packet, with the 00 00 01 start code, a stream
            // id from 0xE0 to 0xEF and the PTS-present flag set.
            if (o + 14 > i + Packet || data[o] != 0 || data[o + 1] != 0 || data[o + 2] != 1
                || (data[o + 3] & 0xF0) != 0xE0 || (data[o + 7] & 0x80) == 0)
            {
                continue;
            }

            int q = o + 9;
            // Rebuilds the 33-bit PTS from five bytes and drops the marker bits: 3 bits from the
            // first byte and 15 bits from each following pair.
            long t = ((long)(data[q] & 0x0E) << 29) | ((long)data[q + 1] << 22)
                   | ((long)(data[q + 2] & 0xFE) << 14) | ((long)data[q + 3] << 7) | ((long)data[q + 4] >> 1);
            pid = p;
            if (!last)
            {
                return t;
            }

            // In tail mode the loop keeps the highest value seen, not the last one in file order.
            result = result is null ? t : Math.Max(result.Value, t);
        }

        return result;
    }

    /// First index where three packets in a row start with 0x47 (robust against a partial first packet).
    private static int FindSync(byte[] data, int from = 0)
    {
        // The loop stops once two more packet starts no longer fit in the array, and it returns -1
        // if it finds no run of three.
        for (int i = from; i + (Packet * 2) < data.Length; i++)
        {
            if (data[i] == 0x47 && data[i + Packet] == 0x47 && data[i + (Packet * 2)] == 0x47)
            {
                return i;
            }
        }

        return -1;
    }
}
