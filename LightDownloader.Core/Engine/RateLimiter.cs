/*
 * Meters byte counts against a bucket of tokens. The bucket refills from elapsed Stopwatch time at
 * the configured rate, and ThrottleAsync caps it at one second's worth, or at one request when that
 * is larger. ThrottleAsync takes tokens under the lock, and when it is short it sleeps about as
 * long as the deficit needs, then checks again.
 * SetLimit counts the time already elapsed at the old rate before it switches.
 */
using System.Diagnostics;

namespace LightDownloader.Core.Engine;

/// <summary>
/// Simple shared token-bucket limiter that caps total download throughput in
/// bytes/sec. Multiple streams take from the same bucket, so together they never
/// exceed the configured rate. A non-positive rate means unlimited (no throttling).
/// </summary>
public sealed class RateLimiter
{
    private long _bytesPerSecond;
    private double _tokens;
    private readonly object _lock = new();
    /// <summary>
    /// The first Refill measures from construction, so the bucket starts empty and fills over the
    /// first second.
    /// </summary>
    private long _lastTicks = Stopwatch.GetTimestamp();

    public RateLimiter(long bytesPerSecond) => _bytesPerSecond = bytesPerSecond;

    public void SetLimit(long bytesPerSecond)
    {
        lock (_lock)
        {
            Refill();
            _bytesPerSecond = bytesPerSecond;
        }
    }

    public async Task ThrottleAsync(int bytes, CancellationToken ct)
    {
        while (true)
        {
            int delayMs;
            lock (_lock)
            {
                if (_bytesPerSecond <= 0) return; // unlimited
                Refill();
                // Cap the bucket at roughly 1 second of burst so a long idle period
                // can't let a big surge through.
                double cap = Math.Max(_bytesPerSecond, bytes);
                if (_tokens > cap) _tokens = cap;

                if (_tokens >= bytes)
                {
                    _tokens -= bytes;
                    return;
                }

                double deficit = bytes - _tokens;
                // With 200,000 bytes/s, 65,536 bytes requested and 15,536 on hand, the deficit is
                // 50,000, so the sleep is 251 ms; the loop then checks again.
                delayMs = (int)Math.Min(1000, (deficit / _bytesPerSecond) * 1000) + 1;
            }
            await Task.Delay(delayMs, ct).ConfigureAwait(false);
        }
    }

    private void Refill()
    {
        long now = Stopwatch.GetTimestamp();
        double elapsedSec = (now - _lastTicks) / (double)Stopwatch.Frequency;
        _lastTicks = now;
        // Not capped here: ThrottleAsync's cap lets a request larger than the rate fill up.
        if (_bytesPerSecond > 0)
            _tokens += elapsedSec * _bytesPerSecond;
    }
}
