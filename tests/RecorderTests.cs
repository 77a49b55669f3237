/*
 * Gives Recorder a 2.5 s WAV (40000 samples) through the MYANBOARD_MIC variable. After three
 * seconds, a snapshot must hold the whole file, in order, plus at most one more second.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace MyanBoardVoice.Tests
{
    public class RecorderTests
    {
        [Fact]
        public void RecorderKeepsTheMicrophoneSamplesInOrder()
        {
            var sound = Tones.Make(0.3f, (1, 0.5), (2, 0.5), (3, 0.5), (4, 0.5), (1, 0.5));
            Environment.SetEnvironmentVariable("MYANBOARD_MIC", Tones.Wav("recorder.wav", sound));
            // A slow level meter makes each wake find several finished buffers.
            var recorder = new Recorder { OnLevel = level => Thread.Sleep(50) };
            recorder.Start();
            Thread.Sleep(3000);
            var heard = recorder.Snapshot();
            recorder.Stop();
            Assert.InRange(heard.Length, sound.Length, sound.Length + 16000);
            // The WAV stores each sample times 32767 as a short, so the recorder's floats times
            // 32768 must give back exactly those shorts.
            Assert.Equal(sound.Select(s => (short)(s * 32767)), heard.Take(sound.Length).Select(s => (short)(s * 32768)));
        }
    }
}
