/*
 * Captures 16 kHz mono 16-bit audio from the default input device and accumulates it as floats in
 * -1..1. Start opens the device with event signalling, queues six 100 ms buffers and starts a
 * thread that copies each finished buffer into samples under gate and hands it back to the device.
 * Snapshot copies what has been recorded so far under the same lock, so it can be called from
 * other threads while recording runs. Stop ends the thread and frees the buffers; Start calls it
 * first, so each take begins with count at zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MyanBoardVoice
{
    /// <summary>Microphone recording through the waveIn API.</summary>
    internal sealed class Recorder
    {
        /// <summary>
        /// Called on the recorder thread with each buffer's level, and once with 0 from Stop on the
        /// caller's thread.
        /// </summary>
        public Action<float> OnLevel;
        /// <summary>
        /// Fired once per Start when MaxSamples is reached; recording itself continues.
        /// </summary>
        public Action OnFull;
        /// <summary>
        /// Five minutes, 4,800,000 samples.
        /// </summary>
        public const int MaxSamples = Asr.SampleRate * 60 * 5;

        private readonly object gate = new object();
        /// <summary>
        /// Starts at 30 s and grows by at least doubling as needed.
        /// </summary>
        private float[] samples = new float[Asr.SampleRate * 30];
        private int count;
        /// <summary>
        /// WAVE_MAPPER picks the default device, CALLBACK_EVENT makes the driver signal an event,
        /// and WHDR_DONE marks a filled buffer.
        /// </summary>
        private const int WAVE_MAPPER = -1, CALLBACK_EVENT = 0x00050000, WHDR_DONE = 1;
        /// <summary>
        /// Each buffer holds 1600 samples (100 ms), so six give 0.6 s of queued capture.
        /// </summary>
        private const int BufferSamples = 1600, Buffers = 6;
        private IntPtr wave;
        private IntPtr[] headers;
        private AutoResetEvent ready;
        private Thread thread;
        private volatile bool running;

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr h, int device, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr h, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr h, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr h, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInStop(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);

        public void Start()
        {
            Stop();
            lock (gate) count = 0;
            ready = new AutoResetEvent(false);
            var format = new WaveFormat
            {
                wFormatTag = 1, nChannels = 1, nSamplesPerSec = Asr.SampleRate,
                nAvgBytesPerSec = Asr.SampleRate * 2, nBlockAlign = 2, wBitsPerSample = 16, cbSize = 0,
            };
            // The driver signals ready each time it finishes a buffer.
            int result = waveInOpen(out wave, WAVE_MAPPER, ref format, ready.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CALLBACK_EVENT);
            if (result != 0) { ready.Dispose(); throw new InvalidOperationException("waveInOpen failed: " + result); }
            headers = new IntPtr[Buffers];
            int size = Marshal.SizeOf(typeof(WaveHeader));
            for (int i = 0; i < Buffers; i++)
            {
                // Unmanaged memory is used because the driver writes into it asynchronously, where
                // a managed array could be moved by the garbage collector.
                var h = new WaveHeader { lpData = Marshal.AllocHGlobal(BufferSamples * 2), dwBufferLength = BufferSamples * 2 };
                headers[i] = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(h, headers[i], false);
                waveInPrepareHeader(wave, headers[i], size);
                waveInAddBuffer(wave, headers[i], size);
            }
            // Set before the thread starts so its loop does not exit at once.
            running = true;
            thread = new Thread(Loop) { IsBackground = true, Name = "Recorder" };
            thread.Start();
            result = waveInStart(wave);
            // Stop closes the opened device and frees the buffers already queued before the error
            // is raised.
            if (result != 0) { Stop(); throw new InvalidOperationException("waveInStart failed: " + result); }
        }

        private void Loop()
        {
            int size = Marshal.SizeOf(typeof(WaveHeader));
            bool signalled = false;
            int next = 0;
            while (running)
            {
                // Polls the headers after each wake, since one signal may cover several finished
                // buffers, and takes them in the order they were queued, stopping at the first one
                // still being filled.
                ready.WaitOne(200);
                for (; ; next = (next + 1) % Buffers)
                {
                    IntPtr p = headers[next];
                    if (!running) break;
                    var h = (WaveHeader)Marshal.PtrToStructure(p, typeof(WaveHeader));
                    // Stops at the first buffer not yet filled; next stays on it for the following
                    // wake.
                    if ((h.dwFlags & WHDR_DONE) == 0) break;
                    int n = h.dwBytesRecorded / 2;
                    if (n > 0)
                    {
                        var pcm = new short[n];
                        Marshal.Copy(h.lpData, pcm, 0, n);
                        double sum = 0;
                        bool full;
                        lock (gate)
                        {
                            // Example: with the 30 s array full, it grows to 60 s, or to count + n
                            // if that is larger.
                            if (count + n > samples.Length) Array.Resize(ref samples, Math.Max(samples.Length * 2, count + n));
                            for (int i = 0; i < n; i++)
                            {
                                float v = pcm[i] / 32768f;
                                samples[count + i] = v;
                                sum += v * v;
                            }
                            count += n;
                            full = count >= MaxSamples;
                        }
                        // Level is RMS times 8, capped at 1: an RMS of 0.05 gives 0.4, and 0.125
                        // or more gives 1.
                        OnLevel?.Invoke((float)Math.Min(1, Math.Sqrt(sum / n) * 8));
                        // signalled is local to this run of Loop, so OnFull fires at most once per
                        // Start.
                        if (full && !signalled) { signalled = true; OnFull?.Invoke(); }
                    }
                    // Hands the buffer back to the driver unless stopping, so the ring keeps
                    // going; Stop clears running under the same lock, so none goes back after its reset.
                    lock (gate) if (running) waveInAddBuffer(wave, p, size);
                }
            }
        }

        public float[] Snapshot()
        {
            lock (gate) { var r = new float[count]; Array.Copy(samples, r, count); return r; }
        }

        public void Stop()
        {
            // Does nothing when no device is open, so Start can call it unconditionally.
            if (wave == IntPtr.Zero) return;
            // Cleared under gate so Loop's re-add check sees it and returns no buffer after the
            // reset below.
            lock (gate) running = false;
            waveInStop(wave);
            // Reset returns any pending buffers to the application marked done.
            waveInReset(wave);
            // Waits up to one second for the loop thread to end before the buffers are freed.
            thread?.Join(1000);
            int size = Marshal.SizeOf(typeof(WaveHeader));
            foreach (IntPtr p in headers)
            {
                // Each header is unprepared before its memory is freed.
                waveInUnprepareHeader(wave, p, size);
                var h = (WaveHeader)Marshal.PtrToStructure(p, typeof(WaveHeader));
                Marshal.FreeHGlobal(h.lpData);
                Marshal.FreeHGlobal(p);
            }
            waveInClose(wave);
            wave = IntPtr.Zero;
            ready?.Dispose();
            ready = null;
            // Reports silence so a level display drops to zero once recording stops.
            OnLevel?.Invoke(0);
        }
    }
}
