using System;
using System.Drawing;
using System.Windows.Forms;

namespace MyanBoardVoice
{
    /// <summary>
    /// The small top-most panel shown while voice typing: a status line, a level meter, the live
    /// text, a Done button and a close (×) button. It never takes focus, so the text is typed into
    /// whichever window has it.
    /// </summary>
    internal sealed class VoiceForm : Form
    {
        public event Action DoneClicked, CloseClicked;

        private readonly Label status, text;
        private readonly Panel meter, bar;
        private readonly Button done, close;
        private float level;

        public VoiceForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(380, 120);
            var screen = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(screen.Right - Width - 16, screen.Bottom - Height - 16);

            status = new Label { Location = new Point(10, 8), Size = new Size(200, 20) };
            close = new Button { Text = "×", Location = new Point(346, 4), Size = new Size(28, 26), FlatStyle = FlatStyle.Flat };
            close.Click += (s, e) => CloseClicked?.Invoke();
            meter = new Panel { Location = new Point(10, 32), Size = new Size(360, 6), BackColor = Color.Gainsboro };
            bar = new Panel { Location = Point.Empty, Size = new Size(0, 6), BackColor = Color.SeaGreen };
            meter.Controls.Add(bar);
            text = new Label { Location = new Point(10, 44), Size = new Size(280, 68), Font = new Font("Myanmar Text", 11f), UseMnemonic = false };
            done = new Button { Text = "Done", Location = new Point(296, 82), Size = new Size(74, 30) };
            done.Click += (s, e) => DoneClicked?.Invoke();
            Controls.AddRange(new Control[] { status, close, meter, text, done });
        }

        /// <summary>Shows the panel without taking focus from the window being typed into.</summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>The microphone level, 0..1, drawn as the width of the meter's bar.</summary>
        public float Level
        {
            get => level;
            set { level = Math.Max(0f, Math.Min(1f, value)); bar.Width = (int)(level * meter.ClientSize.Width); }
        }

        public string LiveText
        {
            get => text.Text;
            set => text.Text = value;
        }

        public void ShowListening() => ShowState("Listening…", "", true);

        public void ShowWriting() => ShowState("Writing…", text.Text, false);

        public void ShowMessage(string message) => ShowState("", message, false);

        public void HidePanel() => Hide();

        private void ShowState(string state, string body, bool canFinish)
        {
            status.Text = state;
            text.Text = body;
            done.Enabled = canFinish;
            Show();
        }
    }
}
