/*
 * The app window, two pages. The overlay page starts the overlay (this exe with --overlay) and
 * shows it running once AppLink hears it started, holds the start-without-the-admin-prompt toggle
 * (the scheduled task, set by this exe run elevated) and the update banner. The history page lists
 * the stored fights newest first; the chosen one can be labelled, moved to another mob, copied as
 * builder text, and any chosen can be deleted, each straight into history.tsv.
 * Titled with the name Program's process loop spares, so starting the overlay never ends it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal sealed class AppWindow : Form {
    internal readonly Panel home = new Panel(), history = new Panel();
    private readonly Button homeTab, historyTab, updateButton;
    internal readonly Label status, title, note;
    internal readonly Toggle task = new Toggle(Elevation.Enabled());
    private readonly Panel banner = new Panel { BackColor = Ui.Card, Visible = false };
    private readonly Label bannerText;

    internal readonly List<Summary> fights = new List<Summary>();
    internal readonly ListBox list = new ListBox {
        SelectionMode = SelectionMode.MultiExtended, BorderStyle = BorderStyle.None,
        BackColor = Ui.Field, ForeColor = Ui.Cream, Font = Ui.Body, IntegralHeight = false
    };
    private readonly TextBox lines = new TextBox {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
        BackColor = Ui.Field, ForeColor = Ui.Cream, Font = Ui.Body
    };
    internal readonly TextField label = new TextField("Label this fight, Enter saves it");
    internal readonly Dropdown mob = new Dropdown();
    private readonly List<int> tpls = Data.Mobs.Keys.ToList();

    public AppWindow(Settings settings) {
        Text = "The Codex Overlay";
        BackColor = Ui.Bg;
        ForeColor = Ui.Cream;
        Font = Ui.Body;
        ClientSize = Ui.Sz(800, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        homeTab = Btn(this, "Overlay", 24, 12, 120, () => Open(""));
        historyTab = Btn(this, "History", 152, 12, 120, () => Open("history"));
        foreach (Panel page in new[] { home, history }) {
            page.SetBounds(0, Ui.S(56), ClientSize.Width, ClientSize.Height - Ui.S(56));
            Controls.Add(page);
        }

        status = Caption(home, "The overlay is not running", 24, 16, 500, Ui.Strong);
        Btn(home, "Start the overlay", 24, 52, 200, StartOverlay);
        task.Location = new Point(Ui.S(24), Ui.S(116));
        home.Controls.Add(task);
        Caption(home, "Start without the admin prompt", 84, 116, 400, Ui.Body);
        task.Changed += SetTask;
        banner.SetBounds(Ui.S(24), Ui.S(172), Ui.S(752), Ui.S(48));
        home.Controls.Add(banner);
        bannerText = Caption(banner, "", 12, 12, 560, Ui.Body);
        updateButton = Btn(banner, "Update now", 600, 8, 140, Updater.Update);
        // The updated copy starts as this one exits, and must find the claim free.
        Updater.BeforeRestart = AppLink.Release;
        var poll = new System.Windows.Forms.Timer { Interval = 500 };
        poll.Tick += (s, e) => ShowUpdate();
        poll.Start();
        Disposed += (s, e) => poll.Dispose();

        var frame = new Frame(list);
        frame.SetBounds(Ui.S(24), Ui.S(8), Ui.S(280), Ui.S(488));
        history.Controls.Add(frame);
        title = Caption(history, "", 320, 8, 456, Ui.Strong);
        title.Height = Ui.S(44);
        var box = new Frame(lines);
        box.SetBounds(Ui.S(320), Ui.S(56), Ui.S(456), Ui.S(300));
        history.Controls.Add(box);
        Caption(history, "Label", 320, 376, 60, Ui.Body).ForeColor = Ui.Dim;
        label.SetBounds(Ui.S(384), Ui.S(368), Ui.S(392), Ui.S(36));
        history.Controls.Add(label);
        Caption(history, "Mob", 320, 422, 60, Ui.Body).ForeColor = Ui.Dim;
        mob.Location = new Point(Ui.S(384), Ui.S(414));
        mob.Width = Ui.S(392);
        mob.Items.AddRange(tpls.Select(Data.Mob));
        history.Controls.Add(mob);
        Btn(history, "Copy builder text", 320, 462, 180, Copy);
        Btn(history, "Delete", 512, 462, 100, Delete);
        note = Caption(history, "", 624, 468, 152, Ui.Body);
        note.ForeColor = Ui.Dim;

        list.SelectedIndexChanged += (s, e) => ShowFight();
        label.Box.KeyDown += (s, e) => {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            SaveLabel();
        };
        mob.Changed += MoveTo;
        Open(AppLink.Page);
    }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        AppLink.Listen(this, Take);
    }

    // A line from AppLink: another start's page, or the overlay saying it is up.
    private void Take(string line) {
        if (line == "started") {
            status.Text = "The overlay is running";
            return;
        }
        Open(line.Substring(line.IndexOf(' ') + 1));
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    internal void Open(string page) {
        bool h = page == "history";
        home.Visible = !h;
        history.Visible = h;
        homeTab.ForeColor = h ? Ui.Dim : Ui.Gold;
        historyTab.ForeColor = h ? Ui.Gold : Ui.Dim;
        // the overlay adds fights while it runs
        if (h) Reload();
    }

    private void StartOverlay() {
        // Mono runs a managed .exe started this way too; Program elevates the overlay itself.
        Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--overlay") { UseShellExecute = false });
        status.Text = "Starting the overlay…";
    }

    private void SetTask(bool on) {
        task.Enabled = false;
        new Thread(() => {
            try {
                using (Process p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--set-task " + (on ? "on" : "off")) { Verb = "runas", UseShellExecute = true }))
                    p.WaitForExit();
            } catch (Win32Exception) {
                // the admin prompt was refused: the state below is the old one
            }
            bool now = Elevation.Enabled();
            BeginInvoke((Action)(() => { task.On = now; task.Enabled = true; }));
        }) { IsBackground = true }.Start();
    }

    private void ShowUpdate() {
        banner.Visible = Updater.Latest != null;
        bannerText.Text = Updater.Problem ?? (Updater.Busy ? "Updating to version " + Updater.Latest + "…" : "Version " + Updater.Latest + " is ready");
        updateButton.Enabled = !Updater.Busy;
    }

    private void Reload() {
        fights.Clear();
        HistoryFile.Load(fights, 200);
        fights.Reverse();
        list.Items.Clear();
        list.Items.AddRange(fights.Select(Entry).ToArray());
        if (fights.Count > 0) list.SelectedIndex = 0;
        ShowFight();
    }

    private static string Entry(Summary s) { return s.Label ?? s.Title; }

    private Summary Chosen { get { return list.SelectedIndex >= 0 ? fights[list.SelectedIndex] : null; } }

    private void ShowFight() {
        Summary s = Chosen;
        title.Text = s == null ? "No fight chosen" : s.Title;
        lines.Text = s == null ? "" : string.Join(Environment.NewLine, s.Lines);
        label.Box.Text = s?.Label ?? "";
        mob.SelectedIndex = s == null ? -1 : tpls.IndexOf(s.Tpl);
        note.Text = "";
    }

    internal void SaveLabel() {
        Summary s = Chosen;
        if (s == null) return;
        string text = label.Box.Text.Trim();
        HistoryFile.SetLabel(s, text);
        s.Label = text.Length > 0 ? text : null;
        list.Items[list.SelectedIndex] = Entry(s);
        note.Text = "Label saved";
    }

    // Re-reads the fight's resists against the mob's bases; the file's block is found by its old name.
    internal void MoveTo(int index) {
        Summary s = Chosen;
        if (s == null) return;
        string old = s.Name;
        Decoder.Reassign(s, tpls[index]);
        HistoryFile.Replace(s, old);
        list.Items[list.SelectedIndex] = Entry(s);
        ShowFight();
    }

    internal void Delete() {
        List<Summary> doomed = list.SelectedIndices.Cast<int>().Select(i => fights[i]).ToList();
        if (doomed.Count == 0) return;
        HistoryFile.Delete(doomed);
        Reload();
    }

    internal void Copy() {
        if (Chosen == null) return;
        Clipboard.SetText(Decoder.BuilderText(Chosen));
        note.Text = "Builder text copied";
    }

    private static Label Caption(Control parent, string text, int x, int y, int w, Font font) {
        var l = new Label { Text = text, Font = font, ForeColor = Ui.Cream, AutoEllipsis = true };
        l.SetBounds(Ui.S(x), Ui.S(y), Ui.S(w), Ui.S(24));
        parent.Controls.Add(l);
        return l;
    }

    private static Button Btn(Control parent, string text, int x, int y, int w, Action click) {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Ui.Field, ForeColor = Ui.Cream, Font = Ui.Body, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Ui.Line;
        b.SetBounds(Ui.S(x), Ui.S(y), Ui.S(w), Ui.S(34));
        b.Click += (s, e) => click();
        parent.Controls.Add(b);
        return b;
    }
}
