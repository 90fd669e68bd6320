/*
 * Keeps timestamped chunk events in a static ring of 28-byte records and streams them to one
 * binary file per session, which Load reads back as records. Start allocates or reuses the
 * buffers, fixes the clock base and creates the file. Mark appends a record, Flush drains the ring
 * once it is half full or when forced, and Stop forces a last flush and closes the file. One
 * SpinLock guards the ring indexes, buffers and file; a null _file means recording is off, and
 * Mark and Flush then return at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;

namespace Dornenor.Tiles
{
    /**
     * Records chunk related events for profiling chunk system performance under realistic conditions.
     * 
     * USAGE
     *  To capture traces, TRACE must be defined, and ChunkTraceRecorder.Start(/ .Stop()) called around the main event loop.
     *  Chunktrace files will be saved in the working directory and can loaded with ChunkTraceRecorder.Load(file).
     * 
     * IMPLEMENTATION
     *  Ticks are counted from Epoch, using microsecond (1/1000000s) precision. Keep this in mind when comparing with UtcNow.Ticks.
     */
    public sealed partial class ChunkTraceRecorder
    {
        /// <summary>
        /// Explicit offsets pin the on-disk layout: three longs then an int, 28 bytes with no
        /// padding, which Flush writes and Load reads byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 28)]
        public struct ChunkTraceRecord
        {
            [FieldOffset(0)] public long Timestamp;
            [FieldOffset(8)] public long ChunkKey;
            [FieldOffset(16)] public long Data;
            [FieldOffset(24)] public Int32 Scope;
        }

        private static readonly unsafe int RecordSize = sizeof(ChunkTraceRecord);

        /// <summary>
        /// Counts are in records, not bytes: the ring holds 1,048,576 records (28 MiB), and Flush
        /// writes once 524,288 are pending.
        /// </summary>
        private const int RingFlushSize = 512 * 1024;
        private const int RingSize = RingFlushSize * 2;
        /// <summary>
        /// In bytes; each write therefore moves at most 65536 / 28 = 2340 whole records.
        /// </summary>
        private const int WriteBufferSize = 65536;

        private static int _ringTail = 0;
        private static int _ringHead = 0;
        private static FileStream _file = null;
        private static SpinLock _lock = new SpinLock(Debugger.IsAttached);

        private static long _epoch = 0;
        private static long _tickRation = 0;
        private static long _tickOffset = 0;

        private static partial class UnsafeNativeMethods
        {
            [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
            private static unsafe extern void MoveMemory(void* dest, void* src, Int32 size);
        }

        private static ChunkTraceRecord[] _ringBuffer = null;
        private static byte[] _writeBuffer = null;

        [Conditional("TRACE")]
        public static void Start()
        {
            bool taken = false;
            _lock.Enter(ref taken);
            try
            {
                if (null != _file) return;

                try
                {
                    if (null == _ringBuffer) _ringBuffer = new ChunkTraceRecord[RingSize];
                    if (null == _writeBuffer) _writeBuffer = new byte[WriteBufferSize];
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to allocate buffers for trace recording");
                    Console.WriteLine(e);

                    // On failure _file stays null, so Mark and Flush keep doing nothing.
                    _ringBuffer = null;
                    _writeBuffer = null;
                    return;
                }

                _ringHead = 0;
                _ringTail = 0;

                _epoch = Stopwatch.GetTimestamp();
                // Microseconds per Stopwatch tick, held in fixed point with 24 fractional bits.
                // With a 10 MHz Stopwatch this is 1677721, and one second of 10,000,000 ticks maps
                // to 999999 microseconds in Mark.
                _tickRation = (1000L * 1000L * 16777216L) / Stopwatch.Frequency;
                // Unix time in microseconds, though only at millisecond resolution; Mark adds the
                // elapsed microseconds to it.
                _tickOffset = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds) * 1000L;

                // A UTC timestamp plus a random GUID names the file, and CreateNew fails rather
                // than overwrite an existing one.
                _file = new FileStream(DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + ".chunktrace", FileMode.CreateNew);
            }finally
            {
                _lock.Exit();
            }
        }

        [Conditional("TRACE")]
        public static void Stop(bool releaseBuffers = true)
        {
            // Flush runs before the lock is taken because it acquires the same SpinLock itself,
            // and a SpinLock is not reentrant.
            Flush(true);
            bool taken = false;
            _lock.Enter(ref taken);
            try
            {
                if (null != _file)
                {
                    _file.Close();
                    _file = null;
                }

                if(releaseBuffers)
                {
                    _ringBuffer = null;
                    _writeBuffer = null;
                }
            }
            finally
            {
                _lock.Exit();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")][TargetedPatchingOptOut("")]
        public static void Mark(ChunkTraceScope scope, ChunkKey trace, long data = 0)
        {
            // Unlocked early exit while recording is off; the check repeats under the lock because
            // Stop may clear the file in between.
            if (null == _file) return;

            var r = default(ChunkTraceRecord);
            // The elapsed-tick product must fit in a long: at 10 MHz that holds for about 5.5e12
            // ticks, roughly six days after Start.
            r.Timestamp = (((Stopwatch.GetTimestamp() - _epoch) * _tickRation) >> 24) + _tickOffset;
            r.ChunkKey = trace.UniqueHash;
            r.Data = data;
            r.Scope = (Int32)scope;

            bool taken = false;
            _lock.Enter(ref taken);

            if (null != _file)
            {
              _ringBuffer[_ringHead++] = r;
              if (_ringHead == RingSize) _ringHead = 0;
              // The head has caught the tail, so advancing the tail drops the oldest record; the
              // ring holds at most RingSize - 1 records.
              if (_ringTail == _ringHead)
              {
                _ringTail++;
                if (_ringTail == RingSize) _ringTail = 0;
              }
            }

            _lock.Exit();
        }

        [Conditional("TRACE")]
        public static unsafe void Flush(bool hard = false)
        {
            if (null == _file) return;
            bool taken = false;

            _lock.Enter(ref taken);
            try
            {
              if (null != _file)
              {
                // Pending records, corrected for a wrapped head: head 10 and tail 1,048,570 give
                // 16.
                int span = _ringHead - _ringTail;
                if (span < 0) span += RingSize;

                bool flush = hard || (span >= RingFlushSize);
                if (flush)
                {
                  Console.WriteLine("Flush chunk trace");

                  while(_ringHead != _ringTail)
                  {
                    int end = _ringHead;
                    if (end < _ringTail) end = RingSize; // start buffering to end of ring-buffer when headIndex has wrapped arround

                    int amount = (end - _ringTail);
                    // Each pass writes one contiguous run, capped by the write buffer. A wrapped
                    // ring takes at least two passes: first up to the ring's end, then from index
                    // 0.
                    if (amount > _writeBuffer.Length / RecordSize) amount = _writeBuffer.Length / RecordSize;
                    int byteAmount = amount * RecordSize;

                    fixed (ChunkTraceRecord* s = &_ringBuffer[0])
                    fixed (byte* d = &_writeBuffer[0])
                    {
                      // The run's records are copied as raw bytes into the start of the write
                      // buffer.
                      UnsafeNativeMethods.Copy((void*)s, _ringTail, _ringBuffer.Length, RecordSize, (void*)d, 0, _writeBuffer.Length, 1, byteAmount);
                    }

                    _file.Write(_writeBuffer, 0, byteAmount);

                    _ringTail += amount;
                    if (_ringTail == RingSize) _ringTail = 0;
                  }

                  if (hard) _file.Flush();
                }
              }
            }finally
            {
              _lock.Exit();
            }
        }

        public static unsafe ChunkTraceRecord[] Load(string file)
        {
            byte[] buffer = File.ReadAllBytes(file);
            // Trailing bytes short of a full 28-byte record are ignored.
            int recordCount = buffer.Length / RecordSize;
            ChunkTraceRecord[] records = new ChunkTraceRecord[recordCount];
            // Returns before pinning because taking &buffer[0] on an empty array would throw.
            if (0 == recordCount) return records;

            fixed (byte* s = &buffer[0])
            fixed (ChunkTraceRecord* d = &records[0])
            {
                UnsafeNativeMethods.Copy((void*)s, 0, buffer.Length, 1, (void*)d, 0, records.Length, RecordSize, recordCount * RecordSize);
            }

            return records;
        }
    }
}
