using System;

namespace WebLauncher.Bridge
{
    /// <summary>
    /// Throttles the progress stream so a file moving 60 fps does not become 60 events a second.
    /// </summary>
    /// <remarks>
    /// An update goes out only when a shown percent has changed and the minimum interval has passed
    /// since the last one sent. The first update after a reset always goes out.
    /// The clock is a parameter so tests can drive it.
    /// </remarks>
    public class ProgressCoalescer
    {
        private readonly IBridgeEvents _sink;
        private readonly Func<long> _now;
        private readonly int _minIntervalMs;
        private readonly object _gate = new object();

        /// <summary>
        /// long.MinValue means nothing has been sent since the last reset. It is tested for
        /// directly because now minus long.MinValue would overflow.
        /// </summary>
        private long _lastSentAt = long.MinValue;
        /// <summary>
        /// -1 is outside the 0-100 range ToPercent returns, so the first tick after a reset always
        /// counts as a visible change.
        /// </summary>
        private int _lastOverallPercent = -1;
        private int _lastFilePercent = -1;

        public ProgressCoalescer(IBridgeEvents sink, Func<long> nowMilliseconds, int minIntervalMs)
        {
            if (sink == null)
            {
                throw new ArgumentNullException("sink");
            }
            if (nowMilliseconds == null)
            {
                throw new ArgumentNullException("nowMilliseconds");
            }
            _sink = sink;
            _now = nowMilliseconds;
            _minIntervalMs = minIntervalMs;
        }

        public void Progress(double overall, double file, string name, string speed, long bytesDone, long bytesTotal)
        {
            int overallPercent = ToPercent(overall);
            int filePercent = ToPercent(file);

            lock (_gate)
            {
                long now = _now();
                // Both tests must pass. With a 100 ms interval, ticks at 0.501 and 0.504 both show
                // 50, so the second is dropped however late it comes.
                bool visibleChange = (overallPercent != _lastOverallPercent) || (filePercent != _lastFilePercent);
                bool intervalPassed = (_lastSentAt == long.MinValue) || ((now - _lastSentAt) >= _minIntervalMs);

                if (!visibleChange || !intervalPassed)
                {
                    return;
                }

                // The state is updated inside the lock, so a tick racing this one compares against
                // it and not against the previous send.
                _lastOverallPercent = overallPercent;
                _lastFilePercent = filePercent;
                _lastSentAt = now;
            }

            // Sent outside the lock so a slow sink does not hold back other callers of Progress.
            _sink.Send("update/progress", new
            {
                overall = overall,
                file = file,
                name = name,
                speed = speed,
                overallPercent = overallPercent,
                filePercent = filePercent,
                bytesDone = bytesDone,
                bytesTotal = bytesTotal
            });
        }

        /// <summary>Used for the steps that always mean something: stage changes, errors, warnings, completion.</summary>
        public void PassThrough(string eventName, object payload)
        {
            _sink.Send(eventName, payload);
        }

        /// <summary>Called at the start of a run so the first tick of a new run always gets through.</summary>
        public void Reset()
        {
            lock (_gate)
            {
                _lastSentAt = long.MinValue;
                _lastOverallPercent = -1;
                _lastFilePercent = -1;
            }
        }

        /// <summary>
        /// Rounds a fraction to a percent, clamped to 0-100; NaN and infinity count as 0.
        /// </summary>
        private static int ToPercent(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0;
            }
            // For example, 0.996 becomes 99.6 and rounds to 100. Math.Round rounds halves to even,
            // so 0.125 gives 12.5, which becomes 12.
            int percent = (int)Math.Round(value * 100d);
            if (percent < 0)
            {
                return 0;
            }
            return percent > 100 ? 100 : percent;
        }
    }
}
