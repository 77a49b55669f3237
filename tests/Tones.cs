/*
 * Builds test sound. Make turns a list of (tone, seconds) parts into float samples at
 * Asr.SampleRate, and Wav saves them as a 16-bit PCM file for the recorder and the exe to read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MyanBoardVoice.Tests
{
    /// <summary>Sound that the stand-in model hears: tone 1 "မြန်", 2 "မာ", 3 "စာ", 4 a word break, 0 silence.</summary>
    internal static class Tones
    {
        /// <summary>
        /// Indexed by tone number. Entry 0 is never read, since tone 0 is written as zeros.
        /// </summary>
        private static readonly int[] Hz = { 0, 500, 1000, 1500, 2000 };

        /// <summary>
        /// Each part gives seconds × SampleRate samples, and the sine restarts at phase 0 for each
        /// part; for example, (1, 0.5) is 8000 samples of 500 Hz.
        /// </summary>
        public static float[] Make(float amplitude, params (int tone, double seconds)[] parts) =>
            parts.SelectMany(p => Enumerable.Range(0, (int)(p.seconds * Asr.SampleRate))
                .Select(i => p.tone == 0 ? 0f : amplitude * (float)Math.Sin(2 * Math.PI * Hz[p.tone] * i / Asr.SampleRate))).ToArray();

        /// <summary>Writes a 16 kHz mono 16-bit WAV whose data chunk follows a LIST chunk.</summary>
        public static string Wav(string name, float[] samples)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The 36 covers "WAVE", the 24-byte fmt chunk and the data header. The 12 is the
                // LIST chunk's header plus "INFO". Then come 2 bytes per sample.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 12 + samples.Length * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Asr.SampleRate); w.Write(Asr.SampleRate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(4); w.Write(Encoding.ASCII.GetBytes("INFO"));
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
                foreach (var s in samples) w.Write((short)(s * 32767));
            }
            return path;
        }
    }
}
