/*
 * Tracks frame pacing and load for the render loop, and offers a forced garbage collection. The
 * constructor grows and pins the process working set where the runtime allows it, then starts the
 * one stopwatch that EndFrame and IsFrameLate both read. EndFrame must run once per frame. It
 * measures the gap since the previous call, keeps a smoothed fps, and turns runs of slow frames
 * into heavy and critical load flags. Those flags stay raised for a fixed number of later frames,
 * and HeavyLoad and CriticalLoad report them.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using Plukit.Base;

namespace Dornenor.Rendering
{
    public sealed class SystemStatus : IDisposable
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();

        private Process _process;
        /// <summary>
        /// Cooldowns count frames left in each load state; the matching query returns true while
        /// the count is positive.
        /// </summary>
        private int _criticalLoadFramesCooldown;
        private int _criticalLoadFramesWarmup;
        private long _frameDelta;
        /// <summary>
        /// Stopwatch milliseconds at the previous EndFrame, which is the reference for both the
        /// next delta and IsFrameLate.
        /// </summary>
        private long _frameTime;
        private int _heavyLoadFramesCooldown;
        private int _heavyLoadFramesWarmup;
        private double _smoothedFps;

        public SystemStatus()
        {
            this._process = Process.GetCurrentProcess();
            this._process.Refresh();
            try
            {
                // The working-set change is only tried off Mono, MonoGame and Wine; any failure is
                // logged and the stopwatch still starts.
                if (!ClrDetection.IsMono() && !ClrDetection.IsMonogame() && !ClrDetection.IsWine())
                {
                    // Max is raised first, to at least 2,000,000 and to at least the current min
                    // and max. Setting min equal to it afterwards then never leaves min above max.
                    this._process.MaxWorkingSet = new IntPtr(Math.Max(2000000, Math.Max(this._process.MaxWorkingSet.ToInt64(), this._process.MinWorkingSet.ToInt64())));
                    this._process.MinWorkingSet = this._process.MaxWorkingSet;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            this._stopwatch.Start();
        }

        public void StartFrame()
        {

        }

        public void EndFrame()
        {
            long delta = this._stopwatch.ElapsedMilliseconds;

            this._frameDelta = delta - this._frameTime;
            this._frameTime = delta;


            // A 50 ms gap gives 20 fps and a 250 ms gap gives 4 fps.
            double fps = 1000.0 / this._frameDelta;
            if (double.IsNaN(fps))
            {
                fps = 9999;
            }

            // The smoothed value moves toward this frame's fps through Interpolation.Linear with a
            // factor of 0.01.
            this._smoothedFps = Interpolation.Linear(0.01, this._smoothedFps, fps);


            bool heavyLoad = fps < 20.0;
            bool criticalLoad = fps < 5;

            if (heavyLoad)
            {
                _heavyLoadFramesWarmup++;
            }
            else
            {
                _heavyLoadFramesWarmup = 0;
            }

            if (criticalLoad)
            {
                this._criticalLoadFramesWarmup++;
            }
            else
            {
                this._criticalLoadFramesWarmup = 0;
            }

            this._heavyLoadFramesCooldown--;
            this._criticalLoadFramesCooldown--;


            // Warmups count consecutive slow frames. For example, six frames of 250 ms (4 fps)
            // push the critical warmup to 6, which sets 500 critical frames. Because that cooldown
            // is then positive, the next check also sets 240 heavy frames. While slow frames
            // continue, both counts are reset every frame.
            if (this._criticalLoadFramesWarmup > 5)
            {
                this._criticalLoadFramesCooldown = 500;
            }

            if (this._heavyLoadFramesWarmup > 10 || this._criticalLoadFramesCooldown > 0)
            {
                this._heavyLoadFramesCooldown = 240;
            }
        }

        public bool IsFrameLate()
        {
            // True once more than 17 ms, about one 60 Hz frame, has passed since the last
            // EndFrame.
            return this._stopwatch.ElapsedMilliseconds - this._frameTime > 17;
        }

        public bool HeavyLoad()
        {
            return this._heavyLoadFramesCooldown > 0;
        }

        public bool CriticalLoad()
        {
            return this._criticalLoadFramesCooldown > 0;
        }

        public void ForcedFullGarbageCollection(bool yields = false)
        {
            // Repeats up to ten collect passes under Interactive latency, restoring the previous
            // mode afterwards. With yields, it sleeps 1 ms between passes.
            long memoryPre = GC.GetTotalMemory(false);
            if (ClrDetection.IsMono())
            {
                GCLatencyMode previous = GCSettings.LatencyMode;
                GCSettings.LatencyMode = GCLatencyMode.Interactive;

                for (int i = 0; i < 10; i++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // On Mono, GetTotalMemory(true) itself forces a collection before it returns
                    // the reading.
                    long memoryPost = GC.GetTotalMemory(true);

                    // The ratio is taken against the reading from before the first pass. For
                    // example, 100 MB before and 99.5 MB after gives 0.005, which ends the loop.
                    double reclaimed = (double)(memoryPre - memoryPost) / memoryPre;
                    if (reclaimed < 0.01)
                    {
                        break;
                    }

                    if (yields) System.Threading.Thread.Sleep(1);
                }

                GCSettings.LatencyMode = previous;
            }
            else
            {
                GCLatencyMode previous = GCSettings.LatencyMode;
                GCSettings.LatencyMode = GCLatencyMode.Interactive;

                for (int i = 0; i < 10; i++)
                {
                    GC.Collect();
                    GC.WaitForFullGCComplete();
                    GC.WaitForPendingFinalizers();
                    long memoryPost = GC.GetTotalMemory(false);

                    double reclaimed = (double)(memoryPre - memoryPost) / memoryPre;
                    if (reclaimed < 0.01)
                    {
                        break;
                    }

                    if (yields) System.Threading.Thread.Sleep(1);
                }

                GCSettings.LatencyMode = previous;
            }
        }

        public void Dispose()
        {
            // The process handle is dropped after disposal, so a second Dispose does nothing.
            if (this._process != null)
            {
                this._process.Dispose();
                this._process = null;
            }
        }
    }
}
