/*
 * Turns 16 kHz mono float audio into text using an ONNX model and a token table read from a JSON
 * file in the given folder. Transcribe levels the audio with Louder, runs the model once on the
 * whole span as a [1, n] tensor, and collapses the returned token ids into words with Decode.
 * PhraseCut is a separate static helper that finds a quiet point where a long recording can be
 * split, so earlier audio need not be transcribed again. The session and vocabulary are built once
 * in the constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace MyanBoardVoice
{
    internal sealed class Asr : IDisposable
    {
        public const int SampleRate = 16000;
        /// <summary>
        /// Half a second (8000 samples); shorter spans are not sent to the model at all.
        /// </summary>
        private const int MinSamples = SampleRate / 2;
        /// <summary>
        /// Seven seconds (112000 samples), the least pending audio PhraseCut will consider
        /// splitting.
        /// </summary>
        private const int MinPhrase = SampleRate * 7;
        private const float TargetPeak = 0.15f;

        private readonly InferenceSession session;
        private readonly string inputName;
        private readonly string[] vocab;

        public Asr(string folder)
        {
            // Uses between one and four threads inside each operator, bounded by the processor
            // count.
            var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL, IntraOpNumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount)) };
            session = new InferenceSession(Path.Combine(folder, "freococo-int8.onnx"), options);
            // The waveform tensor is bound to the model's first declared input; any other inputs
            // are not fed.
            inputName = session.InputMetadata.Keys.First();
            // Index i holds the token for id i, with null wherever the file gives no token.
            vocab = ParseVocab(File.ReadAllText(Path.Combine(folder, "vocab.json"), Encoding.UTF8));
        }

        public string Transcribe(float[] samples, int start, int count)
        {
            if (count < MinSamples) return "";
            var audio = Louder(samples, start, count);
            var tensor = new DenseTensor<float>(audio, new[] { 1, audio.Length });
            using (var result = session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) }))
            {
                var first = result.First();
                // Accepts 64-bit or 32-bit integer ids from the first output; any other output
                // type decodes to an empty string.
                IEnumerable<long> ids = first.Value is Tensor<long> longs ? longs
                    : first.Value is Tensor<int> ints ? ints.Select(x => (long)x)
                    : Enumerable.Empty<long>();
                return Decode(ids);
            }
        }

        private string Decode(IEnumerable<long> ids)
        {
            var sb = new StringBuilder();
            long previous = -1;
            foreach (var id in ids)
            {
                // A run of equal ids gives one token, id 0 gives nothing, and ids without a
                // vocabulary entry are skipped. Because previous updates on every id, a 0 splits a
                // run: ids 5 5 0 5 7 emit the tokens for 5, 5 and 7.
                if (id != previous && id != 0 && id >= 0 && id < vocab.Length && vocab[id] != null)
                {
                    var token = vocab[id];
                    // Word-boundary tokens become spaces, other tokens wrapped in angle brackets
                    // are dropped, and U+2581 inside a token also becomes a space.
                    if (token == "<space>" || token == "|" || token == "\u2581") sb.Append(' ');
                    else if (!token.StartsWith("<") || !token.EndsWith(">")) sb.Append(token.Replace('\u2581', ' '));
                }
                previous = id;
            }
            // Collapses runs of spaces and trims the ends, so " a  b " becomes "a b".
            return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Returns a scaled copy of samples[start..start+count) whose 98th-percentile 20 ms peak
        /// lands near TargetPeak. Example: with that level at 0.03 the gain is 5; the gain is held
        /// to 0.5..30, left at 1 for near-silence below 0.001, and output is clipped to -1..1.
        /// </summary>
        private static float[] Louder(float[] samples, int start, int count)
        {
            const int frame = 320;
            var levels = new List<float>(count / frame + 1);
            for (int offset = 0; offset < count; offset += frame)
            {
                float peak = 0f;
                for (int i = offset, end = Math.Min(offset + frame, count); i < end; i++)
                    peak = Math.Max(peak, Math.Abs(samples[start + i]));
                levels.Add(peak);
            }
            levels.Sort();
            // Takes the 98th-percentile frame so a few loud clicks don't set the gain: 100 frames
            // give index 98, the second loudest; the Min keeps small counts in range, so 10 frames
            // give index 9.
            float level = levels[Math.Min(levels.Count - 1, levels.Count * 98 / 100)];
            var result = new float[count];
            float gain = level < 0.001f ? 1f : Math.Min(Math.Max(TargetPeak / level, 0.5f), 30f);
            for (int i = 0; i < count; i++) result[i] = Math.Max(-1f, Math.Min(1f, samples[start + i] * gain));
            return result;
        }

        /// <summary>Where the phrase in samples[from..length) should be cut, or -1 if it is not clearly time to.</summary>
        public static int PhraseCut(float[] samples, int length, int from)
        {
            // The last 0.3 s (4800 samples) is never chosen as the cut point.
            const int frame = 320, tail = SampleRate * 3 / 10;
            int spoken = length - from;
            if (spoken < MinPhrase) return -1;
            // The search starts one second before the 7 s mark, so every phrase is at least 6 s.
            // Example: from 0 and length 128000 (8 s) search frames from 96000 up to 123200.
            int first = from + MinPhrase - SampleRate;
            int last = length - tail;
            if (last - first < frame) return -1;
            double energy = 0;
            for (int i = from; i < length; i++) energy += samples[i] * samples[i];
            double mean = energy / spoken;
            int best = first;
            double quietest = double.MaxValue;
            for (int offset = first; offset + frame <= last; offset += frame)
            {
                double sum = 0;
                for (int i = offset; i < offset + frame; i++) sum += samples[i] * samples[i];
                sum /= frame;
                // Using <= lets a later frame win a tie, so the cut falls as late as the quietest
                // stretch allows.
                if (sum <= quietest) { quietest = sum; best = offset; }
            }
            // Cuts only when the quietest frame has under 5% of the mean power, unless 12 s
            // (192000 samples) or more are pending, when the quietest frame is used anyway.
            if (quietest >= mean * 0.05 && spoken < SampleRate * 12) return -1;
            return best + frame / 2;
        }

        /// <summary>
        /// Scans a flat object of string keys to integer values, taking each quoted string as a
        /// token and the number after the next colon as its id; i then moves past that number, so
        /// the next quote found is the next key. A repeated id keeps the later token, and a file
        /// with no entries makes Max throw.
        /// </summary>
        private static string[] ParseVocab(string json)
        {
            var entries = new List<KeyValuePair<int, string>>();
            int i = 0;
            while (true)
            {
                int quote = json.IndexOf('"', i);
                if (quote < 0) break;
                string token = ReadString(json, ref quote);
                int colon = json.IndexOf(':', quote) + 1;
                while (colon < json.Length && char.IsWhiteSpace(json[colon])) colon++;
                int end = colon;
                while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
                entries.Add(new KeyValuePair<int, string>(int.Parse(json.Substring(colon, end - colon)), token));
                i = end;
            }
            var result = new string[entries.Max(x => x.Key) + 1];
            foreach (var entry in entries) result[entry.Key] = entry.Value;
            return result;
        }

        private static string ReadString(string s, ref int i)
        {
            var sb = new StringBuilder();
            for (i++; s[i] != '"'; i++)
            {
                if (s[i] == '\\')
                {
                    char c = s[++i];
                    if (c == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else sb.Append(s[i]);
            }
            i++;
            return sb.ToString();
        }

        public void Dispose() { session.Dispose(); }
    }
}
