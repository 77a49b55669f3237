/*
 * Drives the whole program end to end. RunningProgram starts Main once, and all TakeTests share
 * it. The tests toggle, finish or cancel takes through named events and the panel's buttons.
 * MYANBOARD_MIC chooses the WAV the microphone plays, and MYANBOARD_TYPED names the file that
 * typed text is written to. Because the steps share one running program, ByName runs them in name
 * order, and the earlier steps leave it idle with the model folder back in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace MyanBoardVoice.Tests
{
    /// <summary>
    /// Runs Program.Main once, on a thread of this process as Mono keeps named events inside it, and
    /// drives it as the keyboard does: through the named events and the panel's buttons.
    /// </summary>
    public sealed class RunningProgram : IDisposable
    {
        public readonly string Folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        public readonly string Typed = Path.Combine(Path.GetTempPath(), "typed.txt");
        /// <summary>
        /// This is set once the program's own panel exists and has a handle. Reads go through
        /// OnPanel so they run on the panel's UI thread.
        /// </summary>
        internal VoiceForm Form;
        private readonly string[] hostArgs = Environment.GetCommandLineArgs();

        [DllImport("__Internal")] private static extern int mono_runtime_set_main_args(int argc, string[] argv);

        public RunningProgram()
        {
            // Main finds Voice/ beside the exe it was started as, so it is started as the exe here,
            // first with no model, to show the model error.
            mono_runtime_set_main_args(1, new[] { Path.Combine(Folder, "MyanBoardVoice.exe") });
            // With Voice/ moved away, the first full take in Step1 fails to load the model; Step1,
            // or Dispose, moves the folder back.
            Directory.Move(Voice, Voice + ".away");
            // The program writes typed text to this file, and TypedText reads it back.
            Environment.SetEnvironmentVariable("MYANBOARD_TYPED", Typed);
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Main is private, so it is reached by reflection. The thread is STA as Windows Forms
            // needs, and it is a background thread so it does not keep the test process alive.
            var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            var form = typeof(Program).GetField("form", BindingFlags.NonPublic | BindingFlags.Static);
            // Control.Invoke needs a created handle, so seeing the form field set is not enough.
            Wait(() => (Form = (VoiceForm)form.GetValue(null)) != null && Form.IsHandleCreated);
        }

        public string Voice => Path.Combine(Folder, "Voice");

        /// <summary>
        /// Polls every 50 ms for up to 20 s, and on timeout fails with the caller's line number.
        /// </summary>
        public static void Wait(Func<bool> condition, [CallerLineNumber] int line = 0)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!condition()) { Assert.True(DateTime.Now < end, "timed out waiting at line " + line); Thread.Sleep(50); }
        }

        /// <summary>
        /// The tests use the names Toggle, Done and Cancel. OpenExisting throws unless the running
        /// program has already created the event.
        /// </summary>
        public void Signal(string name) => EventWaitHandle.OpenExisting(@"Local\MyanBoardVoice" + name).Set();

        /// <summary>
        /// WaitOne(0) reads the event's state without blocking.
        /// </summary>
        public bool Listening => EventWaitHandle.OpenExisting(@"Local\MyanBoardVoiceListening").WaitOne(0);

        internal T OnPanel<T>(Func<VoiceForm, T> read) => (T)Form.Invoke(new Func<T>(() => read(Form)));

        /// <summary>
        /// Returns the button's Enabled state after the click, which shows whether the panel
        /// disabled it.
        /// </summary>
        public bool Click(string button) => OnPanel(f => { var b = VoiceFormTests.ButtonOf(f, button); b.PerformClick(); return b.Enabled; });

        public string TypedText => File.Exists(Typed) ? File.ReadAllText(Typed) : "";

        /// <summary>
        /// A null path removes the variable, which is how Step1 simulates a missing microphone.
        /// Deleting the typed file keeps TypedText empty until the next take is typed.
        /// </summary>
        public void Microphone(string wav)
        {
            Environment.SetEnvironmentVariable("MYANBOARD_MIC", wav);
            File.Delete(Typed);
        }

        public void Dispose()
        {
            // Puts the model folder back if a step failed before doing so, then gives Mono back
            // the test host's own arguments.
            if (Directory.Exists(Voice + ".away")) Directory.Move(Voice + ".away", Voice);
            mono_runtime_set_main_args(hostArgs.Length, hostArgs);
        }
    }

    /// <summary>
    /// Ordering by method name makes Step1, Step2 and Step3 run in sequence against the one shared
    /// program.
    /// </summary>
    public sealed class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase => cases.OrderBy(c => c.TestMethod.Method.Name);
    }

    [TestCaseOrderer("MyanBoardVoice.Tests.ByName", "MyanBoardVoice.Tests")]
    public class TakeTests : IClassFixture<RunningProgram>
    {
        private readonly RunningProgram program;
        /// <summary>
        /// 0.5 s of tone 1, a 0.2 s break and 0.5 s of tone 2 make two words separated by a space.
        /// </summary>
        private static readonly string Short = Tones.Wav("short.wav", Tones.Make(0.3f, (1, 0.5), (4, 0.2), (2, 0.5)));

        public TakeTests(RunningProgram program) { this.program = program; }

        [Fact]
        public void Step1_MissingMicrophoneAndModelShowTheirMessages()
        {
            program.Microphone(null);
            program.Signal("Toggle");
            // With no microphone, the panel shows the microphone error and listening never starts.
            RunningProgram.Wait(() => program.OnPanel(f => f.Visible && f.LiveText.StartsWith("The microphone could not start.")));
            Assert.False(program.Listening);
            program.Click("×");
            RunningProgram.Wait(() => !program.OnPanel(f => f.Visible));

            program.Microphone(Short);
            program.Signal("Toggle");
            RunningProgram.Wait(() => program.Listening);
            // Done reaches the model load while Voice/ is still moved away. The take ends in the
            // model error, the panel stays up and nothing is typed.
            program.Signal("Done");
            RunningProgram.Wait(() => program.OnPanel(f => f.LiveText.StartsWith("Voice typing could not start: ")));
            Assert.True(program.OnPanel(f => f.Visible));
            Assert.Equal("", program.TypedText);
            // Restored here so that Step2 and Step3 find the model.
            Directory.Move(program.Voice + ".away", program.Voice);
            program.Click("×");
        }

        [Fact]
        public void Step2_TakeShowsLiveTextAndTypesEveryPhraseOnDone()
        {
            // Ten seconds of sound: 3 s of tone 1, 3 s of tone 2, 1 s of silence and 3 s of tone
            // 3. The live text grows from the first word to all three before Done.
            program.Microphone(Tones.Wav("take.wav", Tones.Make(0.3f, (1, 3), (2, 3), (0, 1), (3, 3))));
            program.Signal("Toggle");
            RunningProgram.Wait(() => program.OnPanel(f => f.LiveText) == "မြန်");
            Assert.True(program.Listening);
            // A tone at 0.3 amplitude is expected to push the meter past half.
            Assert.True(program.OnPanel(f => f.Visible && f.Level > 0.5f));
            RunningProgram.Wait(() => program.OnPanel(f => f.LiveText) == "မြန်မာ စာ");

            // After Done the panel leaves Done disabled, so Click returns false. The take is then
            // typed, the panel hides and the meter drops to 0.
            Assert.False(program.Click("Done"));
            Assert.False(program.Listening);
            RunningProgram.Wait(() => program.TypedText == "မြန်မာ စာ");
            Assert.False(program.OnPanel(f => f.Visible));
            Assert.Equal(0f, program.OnPanel(f => f.Level));
        }

        [Fact]
        public void Step3_CancelTypesNothingAndToggleFinishes()
        {
            program.Microphone(Short);
            program.Signal("Toggle");
            RunningProgram.Wait(() => program.OnPanel(f => f.LiveText) == "မြန် မာ");
            program.Signal("Cancel");
            RunningProgram.Wait(() => !program.OnPanel(f => f.Visible));
            Assert.False(program.Listening);
            // × while the finished take is still being written drops it as well.
            program.Signal("Toggle");
            RunningProgram.Wait(() => program.Listening);
            RunningProgram.Wait(() => program.OnPanel(f => f.LiveText) == "မြန် မာ");
            // Both clicks run in one UI call, so × lands while the finished take is still being
            // written.
            program.OnPanel(f => { VoiceFormTests.ButtonOf(f, "Done").PerformClick(); VoiceFormTests.ButtonOf(f, "×").PerformClick(); return 0; });
            // Gives any late typing one second to reach the file before it is checked.
            Thread.Sleep(1000);
            Assert.Equal("", program.TypedText);

            program.Signal("Toggle");
            RunningProgram.Wait(() => program.Listening);
            RunningProgram.Wait(() => program.OnPanel(f => f.LiveText) == "မြန် မာ");
            // A second Toggle while listening finishes the take as Done would, and the take is
            // typed.
            program.Signal("Toggle");
            RunningProgram.Wait(() => program.TypedText == "မြန် မာ");
            Assert.False(program.Listening);
        }
    }
}
