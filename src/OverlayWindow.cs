/*
 * The overlay's live window: layered, click-through, a tool window that never takes the focus,
 * kept on top. A timer picks up ini edits, draws the frame and presents it over the game's client
 * area (over the primary screen while a capture replays; nothing while no game is in front), sounds
 * the tones and keeps the menu pill current. The pill sits in a small window of its own; its menu
 * opens the history or the app window, moves the panels (click-through off until done, each drop
 * saved as the panel's new fraction of the frame), offers an update and closes the overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal sealed partial class Overlay {
    readonly Timer timer = new Timer { Interval = 200 };
    readonly Cues cues = new Cues();
    PillWindow menu;
    // the foreground window last looked at, and the game's processes then: (name, main window)
    IntPtr lastWindow;
    List<(string, IntPtr)> games = new List<(string, IntPtr)>();
    // moving the panels: the one held, where it was grabbed, and its place as a fraction meanwhile
    bool moving;
    string held;
    Size grab;
    PointF heldAt;

    protected override CreateParams CreateParams {
        get {
            CreateParams p = base.CreateParams;
            p.ExStyle |= Win.WS_EX_LAYERED | Win.WS_EX_TRANSPARENT | Win.WS_EX_TOOLWINDOW | Win.WS_EX_NOACTIVATE | Win.WS_EX_TOPMOST;
            return p;
        }
    }

    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        menu = new PillWindow();
        menu.Pill.Click += (s, a) => ShowMenu();
        timer.Tick += (s, a) => Tick();
        timer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        timer.Stop();
        menu.Close();
        base.OnFormClosed(e);
    }

    // The game's window: the foreground one, shown and not minimised, when it is the main window
    // of a process named in `windows`.
    internal static bool IsGame(IntPtr window, bool shown, bool minimised, IEnumerable<(string Name, IntPtr Main)> processes, List<string> windows) {
        return window != IntPtr.Zero && shown && !minimised
            && processes.Any(p => p.Main == window && windows.Contains(p.Name, StringComparer.OrdinalIgnoreCase));
    }

    // The game's client area on the screen, or empty when no game is in front. The game's
    // processes are looked up again only when another window comes to the front.
    Rectangle GameArea() {
        IntPtr window = Win.GetForegroundWindow();
        List<string> windows = settings.List("windows");
        if (window != lastWindow)
            games = Process.GetProcesses().Where(p => windows.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase))
                .Select(p => (p.ProcessName, p.MainWindowHandle)).ToList();
        lastWindow = window;
        if (!IsGame(window, Win.IsWindowVisible(window), Win.IsIconic(window), games, windows) || !Win.GetClientRect(window, out Win.RECT r))
            return Rectangle.Empty;
        var at = Point.Empty;
        Win.ClientToScreen(window, ref at);
        return new Rectangle(at, new Size(r.Right - r.Left, r.Bottom - r.Top));
    }

    void Tick() {
        settings.ReloadIfChanged();
        Rectangle area = Program.Replaying ? Screen.PrimaryScreen.Bounds : GameArea();
        if (area.Width <= 0 || area.Height <= 0) {
            Hide();
            menu.Hide();
            return;
        }
        if (Bounds != area)
            Bounds = area;
        using (Bitmap bmp = Frame(area.Size))
            Win.Present(Handle, bmp, area.Location);
        Show();
        PointF pos = settings.Pos("menu");
        menu.Location = new Point(area.X + (int)(pos.X * area.Width), area.Y + (int)(pos.Y * area.Height));
        List<Tone> due;
        lock (Program.Lock) {
            double now = Program.Now;
            menu.Pill.Dot = now - Program.Dec.LastPacket < 5 ? Ui.Go : Ui.Danger;
            Toon toon = Program.Dec.Current;
            due = toon == null ? new List<Tone>() : cues.Due(toon, ListFor(settings, "buffs", toon),
                ReadySkills(toon, ListFor(settings, "ready", toon), ListFor(settings, "ready.hide", toon), now), now);
        }
        // Updater sets Latest on its own thread; the pill tells of it for a minute.
        string text = moving ? "Moving the panels" : Updater.Latest != null && Updater.SecondsSinceFound < 60 ? "Update " + Updater.Latest : "Codex";
        if (menu.Pill.Text != text)
            menu.Pill.Text = text;
        menu.Show();
        if (settings["sound"] == "1")
            foreach (Tone tone in due)
                Tones.Play(tone, Num("volume"));
    }

    void ShowMenu() {
        var strip = new ContextMenuStrip { Renderer = new DarkMenu(), ShowImageMargin = false, Font = Ui.Body, BackColor = Ui.Card, ForeColor = Ui.Cream };
        void Add(string text, Action act, bool enabled = true) {
            strip.Items.Add(new ToolStripMenuItem(text, null, (s, a) => act()) { ForeColor = enabled ? Ui.Cream : Ui.Dim, Enabled = enabled });
        }
        Add("Fight history", () => Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--history") { UseShellExecute = false }));
        Add("Open the app", () => Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false }));
        Add(moving ? "Done moving" : "Move the panels", () => MovePanels(!moving));
        if (Updater.Latest != null)
            Add(Updater.Busy ? "Updating…" : "Update to " + Updater.Latest, Updater.Update, !Updater.Busy);
        if (Updater.Problem != null)
            Add(Updater.Problem, () => { }, false);
        Add("Close the overlay", Close);
        // closing the menu is what runs its item - disposing it there kills the click with it
        strip.Closed += (s, a) => BeginInvoke((Action)strip.Dispose);
        strip.Show(menu.Pill, new Point(0, menu.Pill.Height + 2));
    }

    // While moving, the window takes the mouse and every panel shows, empty or not.
    void MovePanels(bool on) {
        moving = on;
        int style = Win.GetWindowLong(Handle, Win.GWL_EXSTYLE);
        Win.SetWindowLong(Handle, Win.GWL_EXSTYLE, on ? style & ~Win.WS_EX_TRANSPARENT : style | Win.WS_EX_TRANSPARENT);
        Tick();
    }

    // A panel's place as a fraction of the frame; the one being dragged is where the mouse has it.
    PointF Pos(string panel) {
        return panel == held ? heldAt : settings.Pos(panel);
    }

    PointF Fraction(Point at) {
        return new PointF(Math.Max(0, Math.Min(frame.Width - 1, at.X)) / (float)frame.Width,
            Math.Max(0, Math.Min(frame.Height - 1, at.Y)) / (float)frame.Height);
    }

    // A panel let go with its top left at `at` in the frame keeps that place in the ini.
    internal void Drop(string panel, Point at) {
        settings.SetPos(panel, Fraction(at));
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // the last panel drawn is the one on top
        held = moving ? placed.LastOrDefault(p => p.Value.Contains(e.Location)).Key : null;
        if (held != null) {
            grab = new Size(e.X - placed[held].X, e.Y - placed[held].Y);
            heldAt = settings.Pos(held);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (held != null) {
            heldAt = Fraction(e.Location - grab);
            Tick();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (held != null)
            Drop(held, e.Location - grab);
        held = null;
    }

    // The pill's own small window: on top, out of the taskbar, never taking the game's focus.
    sealed class PillWindow : Form {
        public readonly Pill Pill = new Pill { Text = "Codex" };

        public PillWindow() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.Bg;
            ClientSize = Pill.Size;
            Pill.Resize += (s, e) => ClientSize = Pill.Size;
            Controls.Add(Pill);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            get {
                CreateParams p = base.CreateParams;
                p.ExStyle |= Win.WS_EX_TOOLWINDOW | Win.WS_EX_NOACTIVATE | Win.WS_EX_TOPMOST;
                return p;
            }
        }
    }
}

// Which tones are due, each once per event however many frames see it: a watched buff with a few
// seconds left (once per cast of it), a bad alert not heard before, a watched skill back from its
// cooldown.
internal sealed class Cues {
    readonly HashSet<(int, double)> warned = new HashSet<(int, double)>();
    readonly HashSet<int> cooling = new HashSet<int>();
    HashSet<Alert> heard;

    public List<Tone> Due(Toon toon, List<string> buffs, List<(int Id, double Left)> skills, double now) {
        var due = new List<Tone>();
        foreach (string entry in buffs) {
            var up = Overlay.BuffUp(entry, toon.Buffs, now);
            if (up != null && up.Value.Left < Overlay.Soon && warned.Add((up.Value.Id, toon.Buffs[up.Value.Id])))
                due.Add(Tone.Expiring);
        }
        // alerts there before the first look were never news
        if (heard != null && toon.Alerts.Any(a => a.Bad && !heard.Contains(a)))
            due.Add(Tone.Alert);
        heard = new HashSet<Alert>(toon.Alerts);
        foreach (var (id, left) in skills)
            if (left > 0)
                cooling.Add(id);
            else if (cooling.Remove(id))
                due.Add(Tone.Ready);
        return due.Distinct().ToList();
    }
}
