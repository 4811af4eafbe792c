/*
 * Moves the bytes of one HTTP download. RunAsync probes the link only when the item has no
 * segments yet, stores the final URL, size, range support and validators on the item, and cuts the
 * size into byte ranges. It then preallocates the target file and streams every unfinished range
 * through DownloadSegmentAsync. Progress lives in the shared SegmentState objects, and each
 * ranged attempt asks for bytes from Start + Downloaded, so retries and later RunAsync calls continue
 * rather than restart; a body sent without a range starts its segment over. Every chunk waits on the
 * global limiter and the optional per-item limiter before it is written at its own offset.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using LightDownloader.Core.Http;
using LightDownloader.Core.Models;
using LightDownloader.Core.Util;

namespace LightDownloader.Core.Engine;

/// <summary>
/// Low level byte mover. For HTTP items this probes the URL, optionally splits the
/// file into segments, and streams them in parallel while honoring the rate
/// limiter. Video items bypass this and are driven by <see cref="VideoFetcher"/>.
/// </summary>
public sealed class DownloadEngine
{
    private readonly HttpClient _http;
    /// <summary>
    /// Global limiter that every segment of every item draws from; the per-item limiter is passed
    /// into RunAsync instead of being held here.
    /// </summary>
    private readonly RateLimiter _rate;
    /// <summary>
    /// Read size per ReadAsync and the chunk size BuildSegments divides by: a 1,048,576-byte file
    /// has 16 chunks, so it gets at most 16 segments.
    /// </summary>
    private const int BufferSize = 65536;
    private const int MaxRetriesPerSegment = 5;

    public DownloadEngine(HttpClient http, RateLimiter rate)
    {
        _http = http;
        _rate = rate;
    }

    /// <summary>
    /// An empty Segments list marks a fresh item; a resumed item keeps its earlier probe results
    /// and segment progress and goes straight to writing. A segment that runs out of retries faults
    /// the WhenAll and its IOException reaches the caller, and a cancelled ct surfaces as an
    /// OperationCanceledException.
    /// </summary>
    public async Task RunAsync(DownloadItem item, CancellationToken ct, RateLimiter? itemLimiter = null)
    {
        // A URL that's down shouldn't fail permanently — probe with a timeout and
        // retry a few times before erroring (the UI also offers a manual Retry).
        if (item.Segments.Count == 0)
        {
            var probe = await ProbeWithRetryAsync(item, ct).ConfigureAwait(false);
            // FinalUrl, when set, replaces the original URL for every request that follows.
            item.FinalUrl = probe.FinalUrl;
            item.SupportsRanges = probe.SupportsRanges;
            item.TotalSize = probe.TotalSize;
            item.ETag = probe.ETag;
            item.LastModified = probe.LastModified;
            // The probed name only replaces an empty name or the placeholder "download", so a name
            // the user chose is kept.
            if (string.IsNullOrWhiteSpace(item.FileName) || item.FileName == "download")
            {
                if (!string.IsNullOrWhiteSpace(probe.FileName)) item.FileName = probe.FileName;
            }
            BuildSegments(item);
        }

        Directory.CreateDirectory(item.SaveFolder);
        // Runs on resumes too; it only resizes when the length differs from TotalSize, so bytes
        // already on disk are kept.
        PreallocateFile(item);
        item.Status = DownloadStatus.Downloading;

        var url = item.FinalUrl ?? item.Url;
        // Finished segments are skipped, so a resume fetches only what is missing: for example, 4
        // segments with the second one complete start three tasks.
        if (item.SupportsRanges && item.TotalSize > 0 && item.Segments.Count > 1)
        {
            var tasks = new List<Task>();
            foreach (var seg in item.Segments)
            {
                if (seg.IsComplete) continue;
                tasks.Add(DownloadSegmentAsync(url, item, seg, itemLimiter, ct));
            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        else
        {
            // Single stream (no ranges, unknown or small size).
            var seg = item.Segments[0];
            // BuildSegments always creates at least one segment, so index 0 exists here.
            await DownloadSegmentAsync(url, item, seg, itemLimiter, ct).ConfigureAwait(false);
            // With an unknown size the segment is open-ended, so the size is only known after the
            // stream ends; a 3,000,000-byte chunked body sets TotalSize to 3,000,000.
            if (item.TotalSize <= 0) item.TotalSize = seg.Downloaded;
        }
    }

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Longest wait for response headers or for a single read before the attempt is abandoned and
    /// retried.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Makes two attempts 1.5 s apart, each bounded by ProbeTimeout. The filter checks only the
    /// caller's token, so a probe timeout is caught while a real cancellation escapes. If both
    /// attempts fail, the last message is wrapped in an IOException.
    /// </summary>
    private async Task<ProbeResult> ProbeWithRetryAsync(DownloadItem item, CancellationToken ct)
    {
        Exception? last = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0) await Task.Delay(1500, ct).ConfigureAwait(false);
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(ProbeTimeout);
                return await HttpProbe.ProbeAsync(_http, item, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                last = ex; // Timed out or failed — maybe a transient hiccup, retry once.
            }
        }
        throw new IOException($"Couldn't reach the server: {last?.Message ?? "unknown error"}");
    }

    /// <summary>
    /// Splits [0, TotalSize-1] into equal inclusive ranges, and the last range takes the remainder.
    /// For example, 1,000,000 bytes and 4 connections give maxByChunk 15, n 4 and ranges 0-249999,
    /// 250000-499999, 500000-749999 and 750000-999999. A 10-byte file gets maxByChunk 1 and
    /// therefore the single range 0-9.
    /// </summary>
    private static void BuildSegments(DownloadItem item)
    {
        var segs = new List<SegmentState>();
        if (item.SupportsRanges && item.TotalSize > 0 && item.Connections > 1)
        {
            // Don't spawn more connections than there are 64 KB chunks; tiny files
            // shouldn't be split into many segments.
            int maxByChunk = (int)Math.Max(1, item.TotalSize / BufferSize);
            int n = Math.Max(1, Math.Min(item.Connections, maxByChunk));
            long partLen = item.TotalSize / n;
            long start = 0;
            for (int i = 0; i < n; i++)
            {
                long end = (i == n - 1) ? item.TotalSize - 1 : start + partLen - 1;
                segs.Add(new SegmentState(start, end));
                start = end + 1;
            }
        }
        else
        {
            // End -1 marks an open-ended segment, which DownloadSegmentOnceAsync reads until the
            // stream ends.
            segs.Add(new SegmentState(0, item.TotalSize > 0 ? item.TotalSize - 1 : -1));
        }
        item.Segments = segs;
    }

    private static void PreallocateFile(DownloadItem item)
    {
        // OpenOrCreate keeps an existing partial file, and the share mode matches the segment
        // writers that open the same path.
        using var fs = new FileStream(item.FullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        if (item.TotalSize > 0 && fs.Length != item.TotalSize)
            fs.SetLength(item.TotalSize);
    }

    /// <summary>
    /// Download a segment, resuming after a dropped connection instead of dying:
    /// the server may close the socket mid-stream ("connection closed
    /// prematurely"), raise a TCP reset, or just stop sending bytes. Each retry
    /// re-issues the Range request from where the segment left off.
    /// </summary>
    private async Task DownloadSegmentAsync(string url, DownloadItem item, SegmentState seg, RateLimiter? itemLimiter, CancellationToken ct)
    {
        // Counts failures within this call only; it starts at 0 each time RunAsync is invoked.
        int attempt = 0;
        while (true)
        {
            try
            {
                await DownloadSegmentOnceAsync(url, item, seg, itemLimiter, ct).ConfigureAwait(false);
                return; // Segment complete.
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Stall timeout (no bytes arrived within StallTimeout) — recover below.
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Just log — it buys us a retry instead of a hard failure; the
                // Connected/Downloading status in the UI tells the user it's
                // actually still trying.
                FileLog.Log($"segment {seg.Start}-{seg.End} attempt {attempt}: {ex}");
            }

            // ct can be cancelled after a catch filter has already run, so it is checked again
            // before a retry is counted, and throws so the run does not finish as if complete.
            ct.ThrowIfCancellationRequested();

            // Pre-increment allows the first try plus MaxRetriesPerSegment retries, so the sixth
            // failure throws.
            if (++attempt > MaxRetriesPerSegment)
            {
                throw new IOException(
                    $"Stopped trying after {MaxRetriesPerSegment} retries with no bytes transferred. " +
                    "Likely blocked or unreachable. Retry later or use \"Get the actual file\".");
            }

            // Start + Downloaded is the offset the next Range request will begin at.
            FileLog.Log($"segment {seg.Start}-{seg.End} stalled/dropped, resuming at {seg.Start + seg.Downloaded} (attempt {attempt})");
            // Waits 2, 4, 6, 8 and then 10 s, so the 15 s cap is not reached with five retries.
            // The wait takes ct, so a cancel ends it at once.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(attempt * 2.0, 15)), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps sending requests until the bounded range is full or the open-ended stream ends.
    /// Progress is stored only in seg.Downloaded, so after an exception the caller's retry resumes
    /// at the first byte not yet written.
    /// </summary>
    private async Task DownloadSegmentOnceAsync(string url, DownloadItem item, SegmentState seg, RateLimiter? itemLimiter, CancellationToken ct)
    {
        // A specific single segment (end specified) must be fetched with a Range header,
        // even if the server doesn't otherwise advertise range support.
        bool ranged = item.SupportsRanges && seg.End >= 0;
        // Each segment opens its own handle, and the shared access lets parallel segments write
        // different regions of the same file.
        using var file = new FileStream(item.FullPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);

        // A connection that stops sending bytes (dropped/rate-throttled/dead) must
        // recover instead of hanging forever — roughly matching a download manager's
        // "recoverable state". A linked timeout source lets the socket read cancel
        // when no data has arrived within StallTimeout. Rearmed per read below.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // For an open-ended segment this loop runs once, because ranged is false and the break
        // after the read loop leaves.
        while (seg.End < 0 || seg.Downloaded < seg.Length)
        {
            // For example, segment 250000-499999 with 100,000 bytes done asks for
            // bytes=350000-499999.
            long from = seg.Start + seg.Downloaded;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            HttpProbe.ApplyHeaders(req, item);
            if (ranged)
                req.Headers.Range = new RangeHeaderValue(from, seg.End);

            // Arms the stall timer for the wait on headers; ResponseHeadersRead returns before the
            // body, so the body can be streamed in chunks.
            stall.CancelAfter(StallTimeout);
            using var resp = await _http.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);

            if (ranged && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                // Server ignored the range and is sending the whole file. Only safe
                // to continue from scratch when this is the whole file (single segment).
                if (resp.StatusCode == HttpStatusCode.OK && seg.Start == 0 && item.Segments.Count == 1)
                {
                    ranged = false; // re-stream from the beginning; the segment starts over below
                }
                else
                {
                    // Any other status, such as 200 for one of several segments, fails this
                    // attempt, and DownloadSegmentAsync retries it.
                    throw new IOException($"Server did not honor the range request (status {(int)resp.StatusCode}).");
                }
            }
            else
            {
                resp.EnsureSuccessStatusCode(); // Fail fast on 4xx/5xx instead of streaming the error page
            }

            // A body sent without a range is the whole file, so the segment starts over.
            if (!ranged)
            {
                seg.Downloaded = 0;
                from = seg.Start;
            }

            // Seeks to the segment's next unwritten byte, so each handle writes only inside its
            // own range.
            file.Position = from;
            using var stream = await resp.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
            // The pooled buffer is returned in the finally even when a read, throttle or write
            // throws.
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                int read;
                do
                {
                    // Arming before each read and disarming after it makes the timeout bound a
                    // single read, so throttle waits and writes can't trip it.
                    stall.CancelAfter(StallTimeout);
                    read = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), stall.Token).ConfigureAwait(false);
                    stall.CancelAfter(Timeout.InfiniteTimeSpan);
                    // Zero bytes means the body ended; a ranged segment that is still short sends
                    // a new request for the rest.
                    if (read <= 0) break;

                    // If we were limited to this exact request window, never write past the segment end.
                    if (ranged && seg.End >= 0)
                    {
                        // Trims an over-long response: with 1,000 bytes left, a 65,536-byte read
                        // writes only 1,000.
                        long remaining = seg.Length - seg.Downloaded;
                        if (read > remaining) read = (int)remaining;
                        if (read == 0) break;
                    }

                    // Throttling waits on ct rather than the stall token, so a long wait for
                    // tokens is not treated as a stalled connection.
                    await _rate.ThrottleAsync(read, ct).ConfigureAwait(false);
                    if (itemLimiter != null) await itemLimiter.ThrottleAsync(read, ct).ConfigureAwait(false);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // Added only after the write, so the resume offset never passes bytes that
                    // were not handed to the file stream.
                    Interlocked.Add(ref seg.Downloaded, read);
                } while (!ranged || seg.Downloaded < seg.Length);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            if (!ranged) break; // Whole-file content finished in one request.
            if (seg.End >= 0 && seg.Downloaded >= seg.Length) break;
            // Otherwise loop and issue the next range request.
        }

        await file.FlushAsync(ct).ConfigureAwait(false);
    }
}
