/*
 * Tracks progress that rises one step per Tick. Once more than the grace period passes without a
 * tick, it falls one step per decay interval. Reaching steps marks it completed, falling to zero
 * marks it expired, and both states freeze it. Update must run before Tick, because Tick stamps
 * the last-tick time with the timestep Update stored. Store and Restore round-trip every field
 * except that current timestep.
 */
using Plukit.Base;

namespace Dornenor.Core {
    public sealed class ProgressTracker {
        private long _grace;
        private long _decay;
        private long _progress;
        private Timestep _lastTick;

        private bool _expired;
        private bool _completed;
        private Timestep _now;
        private bool _initialized;

        public ProgressTracker(long grace, long decay, long steps) {
            _grace = grace;
            _decay = decay;
            _steps = steps;
        }

        public void Tick(float multiplier) {
            _lastTick = _now;

            if (_expired || _completed) {
                return;
            }

            _progress++;

            if (_progress >= _steps) {
                _completed = true;
                _progress = _steps;
            }
        }

        public void Update(Timestep step) {
            _now = step;
            if (!_initialized) {
                _initialized = true;
                _lastTick = step;
            }

            // Each pass moves the last-tick time forward by one decay interval and removes one
            // step. With grace 10, decay 5, progress 3, last tick 0 and now 17, the gaps 17 and 12
            // pass and the gap 7 stops the loop, leaving progress 1 and last tick 10.
            while (_now - _lastTick >= _grace) {
                if (_completed || _expired) {
                    return;
                }

                _lastTick += _decay;
                _progress--;

                if (_progress <= 0) {
                    _expired = true;
                    _progress = 0;
                }
            }
        }

        public float Progress() {
            return (float)_progress / _steps;
        }

        public bool Completed() {
            return _completed;
        }

        public bool Expired() {
            return _expired;
        }

        public void Store(Blob blob) {
            blob.SetLong("grace", _grace);
            blob.SetLong("decay", _decay);
            blob.SetLong("steps", _steps);
            blob.SetLong("progress", _progress);
            blob.SetTimestep("lastTick", _lastTick);
            blob.SetBool("expired", _expired);
            blob.SetBool("completed", _completed);
            blob.SetBool("initialized", _initialized);
        }

        public void Restore(Blob blob) {
            _grace = blob.GetLong("grace");
            _decay = blob.GetLong("decay");
            _steps = blob.GetLong("steps");
            _progress = blob.GetLong("progress");
            _lastTick = blob.GetTimestep("lastTick");
            _expired = blob.GetBool("expired");
            _completed = blob.GetBool("completed");
            _initialized = blob.GetBool("initialized");
        }

        /// <summary>
        /// Clearing _initialized makes the next Update restart the last-tick time from its step.
        /// </summary>
        public void Reset() {
            _progress = 0;
            _expired = false;
            _completed = false;
            _initialized = false;
        }
        private long _steps;
    }
}
