using System;
using System.Diagnostics;
using System.Threading;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Throttles download read loops to a configurable bandwidth ceiling, counted in units of
    /// 2^20 bytes per second. Zero means unlimited.
    ///
    /// All download threads share one instance, so the ceiling is global across the whole update
    /// session rather than per thread.
    ///
    /// The implementation is token-bucket rate limiting. Tokens accumulate at the ceiling rate up
    /// to a one-second burst. Each read takes tokens before reading and blocks until enough are
    /// available. Unused tokens are not carried over beyond the bucket capacity, so brief idle gaps
    /// do not produce a burst when the connection resumes.
    /// </summary>
    public class DownloadRateLimiter
    {
        /// <summary>
        /// One unit of LimitMbps is 1,048,576 bytes per second, so 10 allows 10,485,760 bytes per
        /// second.
        /// </summary>
        private const long BytesPerMb = 1048576;

        private readonly object _gate = new object();
        private readonly Func<long> _nowMs;

        private int _limitMbps;

        // Token-bucket state - only modified under _gate.
        private double _tokens;  // bytes currently available
        private long _lastMs;   // monotonic millisecond timestamp of last refill

        /// <summary>Creates a limiter backed by a Stopwatch monotonic clock.</summary>
        public DownloadRateLimiter()
            : this(null)
        {
        }

        /// <summary>
        /// Creates a limiter that draws time from <paramref name="nowMs"/>. Pass a controllable
        /// clock in tests so the token-bucket logic can be driven deterministically.
        /// </summary>
        public DownloadRateLimiter(Func<long> nowMs)
        {
            if (nowMs == null)
            {
                Stopwatch watch = Stopwatch.StartNew();
                nowMs = () => watch.ElapsedMilliseconds;
            }
            _nowMs = nowMs;
            // Tokens start at zero, so the first Take under a limit waits until time has passed
            // since the limit was set.
            _lastMs = _nowMs();
        }

        /// <summary>Bandwidth ceiling, clamped to 0..1000. Zero disables the limit.</summary>
        public int LimitMbps
        {
            get { lock (_gate) { return _limitMbps; } }
            set
            {
                lock (_gate)
                {
                    _limitMbps = Math.Max(0, Math.Min(1000, value));
                    // Clamp tokens to the new bucket capacity and reset the timer so the next
                    // refill starts fresh rather than filling retroactively from the old epoch.
                    _tokens = Math.Min(_tokens, Capacity());
                    _lastMs = _nowMs();
                    Monitor.PulseAll(_gate); // wake threads blocked under the old limit
                }
            }
        }

        /// <summary>
        /// Blocks until <paramref name="bytes"/> bytes are within the current ceiling, then
        /// returns so the caller may read that many bytes from the network. Returns immediately
        /// when the limit is zero.
        /// </summary>
        public void Take(int bytes, CancellationToken token)
        {
            if (bytes <= 0)
            {
                return;
            }

            lock (_gate)
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    if (_limitMbps == 0)
                    {
                        return;
                    }

                    Refill();

                    // Any positive balance admits a read of any size. The debt it leaves is what
                    // later callers wait out.
                    if (_tokens > 0)
                    {
                        // Debit even if the bucket goes negative; the next Take waits until it
                        // has refilled.
                        _tokens -= bytes;
                        return;
                    }

                    // Not enough tokens. Estimate how long until the bucket holds at least one
                    // byte then sleep a short slice and retry so cancellation is honoured
                    // within 250 ms even under a very low limit.
                    double bytesPerMs = _limitMbps * (double)BytesPerMb / 1000.0;
                    // Example: at 10 units, 10,485.76 bytes accrue per millisecond, so a debt of
                    // 65,536 bytes gives a 6 ms wait. The wait is never below 1 ms or above 250
                    // ms.
                    int sleepMs = (int)Math.Min(250, Math.Max(1,
                        -_tokens / bytesPerMs));
                    // Wait releases the lock while sleeping. A LimitMbps change wakes waiters
                    // early through PulseAll.
                    Monitor.Wait(_gate, sleepMs);
                }
            }
        }

        private double Capacity()
        {
            return _limitMbps * (double)BytesPerMb; // one-second burst
        }

        private void Refill()
        {
            long now = _nowMs();
            long elapsedMs = now - _lastMs;
            _lastMs = now;
            if (elapsedMs > 0)
            {
                // An elapsed time of zero or less adds nothing, and the timestamp still moves to
                // now.
                double bytesToAdd = elapsedMs * (_limitMbps * (double)BytesPerMb / 1000.0);
                _tokens = Math.Min(Capacity(), _tokens + bytesToAdd);
            }
        }
    }
}
