using System;
using System.Threading;
using System.Windows.Forms;
using WinFormssever;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("watched")]
    public class WatchedCollection : ICollectionFixture<WatchedForm>
    {
    }

    /// <summary>A shown Form1, as the program starts it, whose "watch" button has been clicked once.</summary>
    public sealed class WatchedForm : IDisposable
    {
        public Form1 Form;
        public string TitleShown, ButtonBefore, ButtonAfter;
        public bool LogBoxShown;

        public WatchedForm()
        {
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Form = new Form1();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(TimeSpan.FromMinutes(1)));
            Form.Invoke(new Action(() =>
            {
                TitleShown = Form.Text;
                LogBoxShown = Form.Controls["textBox1"] is TextBox box && box.Visible;
                var button = (Button)Form.Controls["button1"];
                ButtonBefore = button.Text;
                button.PerformClick();
                ButtonAfter = button.Text;
            }));
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
        }
    }

    [Collection("watched")]
    public class StartTests
    {
        private readonly WatchedForm watched;

        public StartTests(WatchedForm watched)
        {
            this.watched = watched;
        }

        [Fact]
        public void WindowShowsLogBoxAndWatchButtonThatTurnsToWatching()
        {
            Assert.Equal("音频转写srt", watched.TitleShown);
            Assert.True(watched.LogBoxShown);
            Assert.Equal("watch", watched.ButtonBefore);
            Assert.Equal("Watching", watched.ButtonAfter);
        }
    }
}
