/*
 * Checks VoiceForm on its own: Done and × raise their events, Done is disabled while writing, and
 * a message shows as the live text.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyanBoardVoice.Tests
{
    public class VoiceFormTests
    {
        /// <summary>
        /// First throws when no button has that text.
        /// </summary>
        internal static Button ButtonOf(Form form, string text) => form.Controls.OfType<Button>().First(b => b.Text == text);

        [Fact]
        public void PanelButtonsRaiseTheirEventsAndMessagesShow()
        {
            using (var form = new VoiceForm())
            {
                int done = 0, closed = 0;
                form.DoneClicked += () => done++;
                form.CloseClicked += () => closed++;

                form.ShowListening();
                Assert.True(form.Visible);
                ButtonOf(form, "Done").PerformClick();
                Assert.Equal(1, done);

                form.ShowWriting();
                ButtonOf(form, "Done").PerformClick();
                // ShowWriting disabled Done, so this click raises nothing and the count stays at
                // 1.
                Assert.Equal(1, done);

                form.HidePanel();
                form.ShowMessage("The microphone could not start.");
                Assert.True(form.Visible);
                Assert.Equal("The microphone could not start.", form.LiveText);
                ButtonOf(form, "×").PerformClick();
                Assert.Equal(1, closed);
            }
        }
    }
}
