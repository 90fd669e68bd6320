using System.Diagnostics;

namespace Dornenor.Logic {
    /// <summary>
    /// Bounds a work loop by time and by count: Prepare starts a round, and each Check allows
    /// one more pass until the round has used its milliseconds or its number of passes, so a
    /// busy queue cannot stall the frame that drains it.
    /// </summary>
    public sealed class LoopLimiter {
        private readonly long _timeoutTicks;
        private readonly int _loopLimit;
        private long _startTicks;
        private int _loops;

        public LoopLimiter(int timeoutMs, int loopLimit) {
            _timeoutTicks = timeoutMs * Stopwatch.Frequency / 1000;
            _loopLimit = loopLimit;
        }

        public void Prepare() {
            _startTicks = Stopwatch.GetTimestamp();
            _loops = 0;
        }

        public bool Check() {
            if (_loops >= _loopLimit)
                return false;
            // The first pass of a round always runs, so every round makes some progress.
            if (_loops > 0 && Stopwatch.GetTimestamp() - _startTicks >= _timeoutTicks)
                return false;
            ++_loops;
            return true;
        }
    }
}
