using System.Collections.Generic;

namespace WebLauncher.Updating
{
    /// <summary>
    /// Tells a throttled session from an ordinary one by watching what it accomplished in the last
    /// few seconds against what it had accomplished before.
    ///
    /// This meter records the best a session has delivered at each parallelism, and asks whether a
    /// window of the recent past was nowhere near it.
    /// </summary>
    public class CdnThrottleMeter
    {
        private readonly Queue<long> _window = new Queue<long>();
        private readonly Dictionary<int, double> _peaks = new Dictionary<int, double>();
        private int _windowWorkers;
        private int _counted;

        /// <summary>Seconds spent ramping the pool up, which are not counted into a window.</summary>
        public const int RampUpTicks = 5;

        /// <summary>How much of the past the judged window covers, in seconds.</summary>
        public const int WindowTicks = 15;

        /// <summary>
        /// How far below the best delivered speed a mirror may fall and still be normal, as a
        /// percentage.
        /// </summary>
        public const int FloorPercent = 20;

        /// <summary>
        /// One acknowledged second. <paramref name="workers"/> is the parallelism during that
        /// second, because the achievable rate scales with it and a window must not be judged
        /// against a peak reached at a different one.
        /// </summary>
        public void Tick(long bytesThisSecond, int workers)
        {
            // Seconds with no workers neither count toward ramp-up nor enter a window.
            if (workers <= 0)
            {
                return;
            }

            _counted++;
            // The first five counted seconds are ignored, so the first full window forms at the
            // twentieth.
            if (_counted <= RampUpTicks)
            {
                return;
            }

            // A change in parallelism discards the window. IsThrottled then reads false until 15
            // seconds at the new count have gathered.
            if (workers != _windowWorkers)
            {
                _window.Clear();
                _windowWorkers = workers;
            }

            _window.Enqueue(bytesThisSecond);
            while (_window.Count > WindowTicks)
            {
                _window.Dequeue();
            }
            if (_window.Count < WindowTicks)
            {
                return;
            }

            double mean = WindowMean();
            // The peak for a worker count only rises. The first full window sets it, so that
            // window itself never reads as throttled.
            if (mean > Peak())
            {
                _peaks[_windowWorkers] = mean;
            }
        }

        /// <summary>
        /// Whether the recent past was nowhere near what this session had already reached.
        ///
        /// A session that never filled a window, or never delivered anything, answers false.
        /// </summary>
        public bool IsThrottled
        {
            get
            {
                if (_window.Count < WindowTicks)
                {
                    return false;
                }
                double peak = Peak();
                if (peak <= 0)
                {
                    return false;
                }
                // Example: a peak of 2,000,000 B/s at 4 workers sets a floor of 400,000. A window
                // averaging 300,000 is throttled.
                return WindowMean() < peak * FloorPercent / 100.0;
            }
        }

        /// <summary>
        /// Drops every rate the meter has settled, so <see cref="IsThrottled"/> reads false again
        /// until a new window forms.
        /// </summary>
        public void Reset()
        {
            _window.Clear();
            _peaks.Clear();
            _windowWorkers = 0;
            _counted = 0;
        }

        private double Peak()
        {
            double value;
            return _peaks.TryGetValue(_windowWorkers, out value) ? value : 0;
        }

        private double WindowMean()
        {
            if (_window.Count == 0)
            {
                return 0;
            }
            long total = 0;
            foreach (long bytes in _window)
            {
                total += bytes;
            }
            return (double)total / _window.Count;
        }
    }
}
