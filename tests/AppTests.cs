// The app window, driven through its own controls under Xvfb: a second start hands its page to the
// running window, and the history page writes history.tsv.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[Collection("history")]
public class AppTests {
    static void Pump(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 10) {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    static List<Summary> Stored() {
        var all = new List<Summary>();
        HistoryFile.Load(all, 100);
        return all;
    }

    [Fact]
    public void SecondStartHandsItsPageToTheWindowAndExits() {
        string saved = HistoryFile.Path;
        HistoryFile.Path = Path.GetTempFileName();
        Assert.True(AppLink.Claim(""));
        var window = new AppWindow(new Settings());
        try {
            window.Show();
            Assert.True(window.home.Visible);
            var (code, output) = Exe.Run(Exe.Folder(), "--history", 20);
            Assert.True(code == 0, output);
            Pump(() => window.history.Visible);
            Assert.True(window.history.Visible);
            Assert.False(window.home.Visible);

            AppLink.Started();
            Pump(() => window.status.Text == "The overlay is running");
            Assert.Equal("The overlay is running", window.status.Text);
        } finally {
            AppLink.Release();
            window.Dispose();
            HistoryFile.Path = saved;
        }
        // released, as before an update's restart: the next start takes the claim
        Assert.True(AppLink.Claim(""));
        AppLink.Release();
    }

    [Fact]
    public void HistoryPageLabelsMovesAndDeletesInTheFile() {
        string saved = HistoryFile.Path;
        HistoryFile.Path = Path.GetTempFileName();
        AppLink.Page = "history";
        AppWindow window = null;
        try {
            foreach (var (t, tpl) in new[] { (1.0, 77), (2.0, 501), (3.0, 503) }) {
                var s = new Summary { T = t, Secs = 60, Level = 200, Tpl = tpl, Name = Data.Mob(tpl), Title = Data.Mob(tpl) + " (200)", Who = "Tester" };
                s.Avg.Add(new StatRow { Stat = "Heat", Change = -1000, Applied = -1000, Uptime = 1, Peak = -1000 });
                s.Lines.Add("You: 1,000 damage");
                HistoryFile.Append(s);
            }
            window = new AppWindow(new Settings());
            window.Show();
            Assert.True(window.history.Visible);
            Assert.Equal(new[] { "Marsh Lurker (200)", "Bloodthorn the Ravenous (200)", "Mob 77 (200)" }, window.list.Items.Cast<string>());

            window.label.Box.Text = "Lurker try";
            window.SaveLabel();
            Assert.Equal("Lurker try", Stored().Single(s => s.T == 3).Label);
            Assert.Equal("Lurker try", window.list.Items[0]);

            window.list.ClearSelected();
            window.list.SelectedIndex = 2;
            window.MoveTo(window.mob.Items.IndexOf("Proteus Prime"));
            var moved = Stored().Single(s => s.T == 1);
            Assert.Equal(("Proteus Prime", 502, 3500.0), (moved.Name, moved.Tpl, moved.Avg.Single().Base));
            Assert.Contains(moved.Lines, l => l.StartsWith("  Heat: average") && l.Contains("base ~3,500"));
            Assert.Equal(3, Stored().Count);

            window.Copy();
            Assert.Equal(Decoder.BuilderText(moved), Clipboard.GetText());

            window.list.ClearSelected();
            window.list.SetSelected(0, true);
            window.list.SetSelected(1, true);
            window.Delete();
            Assert.Equal(new[] { "Proteus Prime" }, Stored().Select(s => s.Name));
            Assert.Equal(1, window.list.Items.Count);
        } finally {
            window?.Dispose();
            AppLink.Page = "";
            File.Delete(HistoryFile.Path);
            HistoryFile.Path = saved;
        }
    }
}
