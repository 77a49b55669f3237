/*
 * Runs a hidden, single-instance voice typing helper: later launches only signal the running one,
 * and named events set from outside toggle, finish or cancel dictation. Recorder captures audio on
 * its own thread, while every model call runs as a job on one speech thread, so jobs execute one
 * at a time in the order the UI thread posts them. During a take a timer queues previews that
 * split off finished phrases so each is transcribed once; Finish transcribes the final snapshot
 * and types it into the focused window with SendInput. A --transcribe mode instead writes one WAV
 * file's text to a file and exits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MyanBoardVoice
{
    internal static class Program
    {
        private static VoiceForm form;
        private static EventWaitHandle toggleEvent, doneEvent, cancelEvent, listeningEvent;
        private static readonly Recorder recorder = new Recorder();
        private static System.Windows.Forms.Timer previewTimer, idleTimer;
        private static Asr asr;
        private static string asrError;
        /// <summary>
        /// doneUpTo counts samples of the current take already turned into text in early; take
        /// advances on each start and cancel so stale preview results can be told apart. Both, like
        /// early, change only inside queued work jobs.
        /// </summary>
        private static int doneUpTo, take;
        /// <summary>
        /// True while a preview job is queued or running, so at most one exists at a time.
        /// </summary>
        private static bool previewBusy;
        /// <summary>
        /// Sample count of the snapshot last sent for preview in this take.
        /// </summary>
        private static int previewedUpTo;
        private static bool listening;
        /// <summary>Counts Cancel calls on the UI thread, so a take cancelled while being written types nothing.</summary>
        private static int cancels;
        /// <summary>
        /// Refreshed on each start and delivery; the idle timer exits once 30 minutes pass after it
        /// while not listening.
        /// </summary>
        private static DateTime lastUse = DateTime.Now;
        private static readonly TimeSpan IdleExit = TimeSpan.FromMinutes(30);
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// Text of the phrases already split off in the current take.
        /// </summary>
        private static string early = "";

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "--transcribe")
            {
                using (var asr = new Asr(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Voice")))
                {
                    // Feed the file the way the live recorder feeds the engine: its 16-bit PCM samples.
                    var wav = File.ReadAllBytes(args[1]);
                    // Used when no data chunk is found, matching a canonical 44-byte header.
                    int dataAt = 44;
                    // Walks RIFF chunks from byte 12, each an id and a 4-byte size followed by its
                    // data. With a 16-byte fmt chunk at 12 the next chunk starts at 36, so samples
                    // begin at 44. Samples are read as 16-bit values and used as 16 kHz mono
                    // without conversion.
                    for (int i = 12; i + 8 <= wav.Length; i += 8 + BitConverter.ToInt32(wav, i + 4))
                        if (wav[i] == 'd' && wav[i + 1] == 'a' && wav[i + 2] == 't' && wav[i + 3] == 'a') { dataAt = i + 8; break; }
                    var samples = new float[(wav.Length - dataAt) / 2];
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wav, dataAt + 2 * i) / 32768f;
                    var start = DateTime.Now;
                    var text = asr.Transcribe(samples, 0, samples.Length);
                    // Writes the text, then the transcription time in whole milliseconds on a
                    // second line.
                    File.WriteAllText(args[2], text + Environment.NewLine + (DateTime.Now - start).TotalMilliseconds.ToString("0") + " ms", new UTF8Encoding(false));
                }
                return;
            }
            bool first;
            // first is true only in the process that created the mutex; holding it for the whole
            // run sends every later launch down the !first path.
            using (new Mutex(true, @"Local\MyanBoardVoice", out first))
            {
                toggleEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MyanBoardVoiceToggle");
                if (!first) { toggleEvent.Set(); return; }

                doneEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MyanBoardVoiceDone");
                cancelEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MyanBoardVoiceCancel");
                // Manual reset, so it stays set for as long as a take is listening and can be
                // observed from other processes.
                listeningEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\MyanBoardVoiceListening");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                form = new VoiceForm();
                form.DoneClicked += Finish;
                form.CloseClicked += Cancel;
                // Reading Handle creates the window, which BeginInvoke needs even though the form
                // is never shown here; 0 keeps it hidden.
                ShowWindow(form.Handle, 0); // SW_HIDE

                new Thread(WorkLoop) { IsBackground = true, Name = "Speech" }.Start();
                // Loading is the first job, so the model loads off the UI thread while the app
                // starts.
                work.Add(LoadModel);
                new Thread(WaitForKeyboard) { IsBackground = true, Name = "Signals" }.Start();

                previewTimer = new System.Windows.Forms.Timer { Interval = 500 };
                previewTimer.Tick += (s, e) => Preview();
                idleTimer = new System.Windows.Forms.Timer { Interval = 60000 };
                idleTimer.Tick += (s, e) => { if (!listening && DateTime.Now - lastUse > IdleExit) Application.Exit(); };
                idleTimer.Start();
                // These callbacks fire on the recorder thread, so their UI work is marshalled with
                // BeginInvoke.
                recorder.OnLevel = level => form.BeginInvoke(new Action(() => form.Level = level));
                recorder.OnFull = () => form.BeginInvoke(new Action(Finish));
                // Queued so the take starts once the message loop below is running.
                if (Array.IndexOf(args, "--toggle") >= 0) form.BeginInvoke(new Action(Toggle));
                // Runs the message loop without a main form until Application.Exit.
                Application.Run();
                recorder.Stop();
                listeningEvent.Reset();
            }
        }

        private static void WaitForKeyboard()
        {
            var handles = new WaitHandle[] { toggleEvent, doneEvent, cancelEvent };
            while (true)
            {
                int which = WaitHandle.WaitAny(handles);
                // WaitAny returns the index of the signalled handle: 0 toggles, 1 finishes, 2
                // cancels.
                Action action = which == 1 ? (Action)Finish : which == 2 ? Cancel : Toggle;
                form.BeginInvoke(action);
            }
        }

        private static void WorkLoop()
        {
            foreach (var job in work.GetConsumingEnumerable())
            {
                // Exceptions are swallowed so one failed job cannot end the speech thread.
                try { job(); } catch { }
            }
        }

        private static void LoadModel()
        {
            // After a failure asr stays null with the message in asrError, and TextSoFar tries
            // again.
            if (asr != null) return;
            try { asr = new Asr(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Voice")); }
            catch (Exception ex) { asrError = ex.Message; }
        }

        private static void Toggle() { if (listening) Finish(); else Start(); }

        private static void Start()
        {
            lastUse = DateTime.Now;
            try { recorder.Start(); }
            catch { form.ShowMessage("The microphone could not start. Check Settings → Privacy & security → Microphone → Let desktop apps access your microphone."); return; }
            listening = true;
            listeningEvent.Set();
            previewedUpTo = 0;
            previewBusy = false;
            // Resets per-take state as a job so it lands after any job still queued from the
            // previous take; the take increment makes any older preview result arriving later fail
            // its mine == take check.
            work.Add(() => { take++; early = ""; doneUpTo = 0; });
            form.ShowListening();
            previewTimer.Start();
        }

        private static void Preview()
        {
            if (!listening || previewBusy) return;
            var audio = recorder.Snapshot();
            // Skips until at least 0.25 s (4000 samples) of new audio has arrived since the last
            // preview.
            if (audio.Length < previewedUpTo + Asr.SampleRate / 4) return;
            previewedUpTo = audio.Length;
            previewBusy = true;
            work.Add(() =>
            {
                int mine = take;
                // A failed transcription still clears previewBusy below, so previews go on.
                string text;
                try { text = TextSoFar(audio); } catch { text = null; }
                form.BeginInvoke(new Action(() =>
                {
                    previewBusy = false;
                    // Shown only if the take that produced it is still the one listening.
                    if (text != null && listening && mine == take) form.LiveText = text;
                }));
            });
        }

        /// <summary>The complete utterances found so far, read straight from where the recording is.</summary>
        private static string TextSoFar(float[] audio)
        {
            if (asr == null) LoadModel();
            // With no model or no new audio, only the already split-off text is returned.
            if (asr == null || audio.Length <= doneUpTo) return early;
            int cut = Asr.PhraseCut(audio, audio.Length, doneUpTo);
            if (cut > 0)
            {
                // The split-off phrase is transcribed once and kept in early, so later calls rerun
                // the model only on audio after doneUpTo. Example: at 8 s with the quietest frame
                // at 104000, cut is 104160 and only the last 1.5 s is redone each time.
                early = Join(early, asr.Transcribe(audio, doneUpTo, cut - doneUpTo));
                doneUpTo = cut;
            }
            // The tail is retranscribed on every call; under 8000 samples Transcribe returns an
            // empty string.
            string rest = audio.Length > doneUpTo ? asr.Transcribe(audio, doneUpTo, audio.Length - doneUpTo) : "";
            return Join(early, rest);
        }

        private static string Join(string a, string b)
        {
            a = a.Trim(); b = b.Trim();
            return a.Length == 0 ? b : b.Length == 0 ? a : a + " " + b;
        }

        private static void Finish()
        {
            // Repeated Finish calls do nothing once listening is false.
            if (!listening) return;
            listening = false;
            listeningEvent.Reset();
            previewTimer.Stop();
            // Taken before Stop so the final transcription covers everything recorded.
            var audio = recorder.Snapshot();
            recorder.Stop();
            form.ShowWriting();
            // Finish and Cancel run on the UI thread, so any Cancel after this point changes
            // cancels before the result arrives and drops the text.
            int mine = cancels;
            work.Add(() =>
            {
                string text = "", error;
                // A model that never loaded reports its load error instead of typing nothing
                // silently.
                try { text = TextSoFar(audio); error = asr == null ? asrError : null; }
                catch (Exception ex) { error = ex.Message; }
                form.BeginInvoke(new Action(() => { if (mine == cancels) Deliver(text, error); }));
            });
        }

        private static void Cancel()
        {
            // Runs even when not listening, so it also drops a take already being written.
            listening = false;
            cancels++;
            listeningEvent.Reset();
            previewTimer.Stop();
            recorder.Stop();
            work.Add(() => take++);
            form.HidePanel();
        }

        private static void Deliver(string text, string error)
        {
            lastUse = DateTime.Now;
            // On error nothing is typed and the message is shown instead.
            if (error != null) { form.ShowMessage("Voice typing could not start: " + error); return; }
            form.HidePanel();
            text = text.Trim();
            if (text.Length > 0) TypeText(text);
        }

        private static void TypeText(string text)
        {
            // Each character becomes a Unicode key down and key up, typed into whatever window has
            // focus.
            var inputs = new INPUT[text.Length * 2];
            for (int i = 0; i < text.Length; i++)
            {
                inputs[2 * i].type = INPUT_KEYBOARD; inputs[2 * i].u.ki.wScan = text[i]; inputs[2 * i].u.ki.dwFlags = KEYEVENTF_UNICODE;
                inputs[2 * i + 1].type = INPUT_KEYBOARD; inputs[2 * i + 1].u.ki.wScan = text[i]; inputs[2 * i + 1].u.ki.dwFlags = KEYEVENTF_UNICODE | KEYEVENTF_KEYUP;
            }
            // The struct size is passed so SendInput can check it against the expected INPUT
            // layout.
            SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, INPUT[] inputs, int size);
        private const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4;
        private struct INPUT { public uint type; public InputUnion u; }
        /// <summary>
        /// The mouse member is included so the union, and INPUT, have the size the Win32 INPUT
        /// structure has.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
    }
}
