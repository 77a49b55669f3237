/*
 * Checks speech recognition in two ways: through the exe's --transcribe command, and by calling
 * Asr's Transcribe and PhraseCut directly. Both use tone sounds built by Tones. The command test
 * runs the built program under mono and reads the file it writes. The other tests work on sample
 * arrays in memory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MyanBoardVoice.Tests
{
    public class AsrTests
    {
        private static readonly string Folder = Path.GetDirectoryName(typeof(Asr).Assembly.Location);

        [Fact]
        public void TranscribeCommandWritesTheTextThenTheTime()
        {
            // The parts last 0.3, 0.3, 0.2, 0.3 and 0.1 s. Tones 1 and 2 run together into one
            // word, break tone 4 puts a space before tone 3's word, and the trailing silence adds
            // nothing.
            string wav = Tones.Wav("transcribe.wav", Tones.Make(0.3f, (1, 0.3), (2, 0.3), (4, 0.2), (3, 0.3), (0, 0.1)));
            string output = Path.Combine(Path.GetTempPath(), "transcribe.txt");
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "MyanBoardVoice.exe")}\" --transcribe \"{wav}\" \"{output}\"") { UseShellExecute = false };
            // The child process gets a minute to exit, and the output file is read only after it
            // has.
            using (var process = Process.Start(start)) Assert.True(process.WaitForExit(60000));
            var lines = File.ReadAllLines(output);
            Assert.Equal("မြန်မာ စာ", lines[0]);
            Assert.Matches(@"^\d+ ms$", lines[1]);
        }

        [Fact]
        public void TranscribeCollapsesRepeatsAndSpacesWordsAndLiftsQuietSound()
        {
            using (var asr = new Asr(Path.Combine(Folder, "Voice")))
            {
                string Hear(float amplitude, params (int, double)[] parts)
                {
                    var samples = Tones.Make(amplitude, parts);
                    return asr.Transcribe(samples, 0, samples.Length);
                }
                // 0.45 s of tone 1 (7200 samples) is expected to give no text, while 0.6 s (9600
                // samples) gives its word.
                Assert.Equal("", Hear(0.3f, (1, 0.45)));
                Assert.Equal("မြန်", Hear(0.3f, (1, 0.6)));
                // Silence between two runs of the same tone keeps both copies with no space
                // between them. Only tone 4 adds a space, and not when it is at the start or the
                // end.
                Assert.Equal("မြန်မြန်", Hear(0.3f, (1, 0.3), (0, 0.1), (1, 0.3)));
                Assert.Equal("မြန် မာ", Hear(0.3f, (4, 0.2), (1, 0.3), (4, 0.2), (2, 0.3), (4, 0.2)));
                Assert.Equal("စာ", Hear(0.004f, (3, 0.6)));
                var offset = Tones.Make(0.3f, (2, 0.6), (3, 0.6));
                // Make yields 9600 samples of tone 2 followed by 9600 of tone 3, so reading 9600
                // samples from index 9600 hears only tone 3.
                Assert.Equal("စာ", asr.Transcribe(offset, 9600, 9600));
            }
        }

        [Fact]
        public void PhraseCutWaitsForSevenSecondsAndAQuietGapOrTwelveSeconds()
        {
            var gap = Tones.Make(0.3f, (1, 6.5), (0, 0.5), (2, 1.0));
            // Counting from sample 32000 (two seconds in), the silent gap at 6.5 s comes too soon,
            // so there is no cut (-1).
            Assert.Equal(-1, Asr.PhraseCut(gap, gap.Length, Asr.SampleRate * 2));
            int cut = Asr.PhraseCut(gap, gap.Length, 0);
            Assert.InRange(cut, Asr.SampleRate * 6.5, Asr.SampleRate * 7);

            var steady = Tones.Make(0.3f, (1, 11.9));
            Assert.Equal(-1, Asr.PhraseCut(steady, steady.Length, 0));

            var dip = Tones.Make(0.3f, (1, 12));
            for (int i = 144000; i < 144320; i++) dip[i] *= 0.6f;
            // With 12 s of sound and no silent gap, the cut is expected halfway through the
            // 320-sample dip that starts at 144000 (9 s at 16 kHz), which is 144160.
            Assert.Equal(144160, Asr.PhraseCut(dip, dip.Length, 0));
        }
    }
}
