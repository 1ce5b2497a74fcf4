/*
 * Owner-drawn dark controls. Each one turns on user painting with double buffering and repaints
 * itself through Ui.Box whenever a state field changes. Dropdown builds a fresh ContextMenuStrip
 * on every click, styles it with DarkMenu and its colour table, and reports picks through Changed.
 * TextField and Frame are panels that dock a child inside their padding and paint the area around
 * it. Toggle flips and reports its state on click, and Pill sizes itself to its text. Property
 * setters only store the value and invalidate; only user actions raise the Changed events.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// A dropdown that fits the dark browser theme instead of standing out like a native list.
internal sealed class Dropdown : Control {
    /// <summary>
    /// Items is read on each open and each paint, so edits show up at the next click or repaint;
    /// changing the list does not invalidate the control by itself.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Items = new System.Collections.Generic.List<string>();
    public event Action<int> Changed;

    /// <summary>
    /// -1 means nothing is picked; any value outside Items is painted as an empty label rather than
    /// failing.
    /// </summary>
    private int selected = -1;
    private bool hover;

    /// <summary>
    /// Setting this repaints but does not raise Changed; only a pick from the menu does.
    /// </summary>
    public int SelectedIndex {
        get { return selected; }
        set { selected = value; Invalidate(); }
    }

    public Dropdown() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Ui.Body;
        Height = Ui.S(34);
        Width = Ui.S(240);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnClick(EventArgs e) {
        base.OnClick(e);
        // A new menu is built on every click so it always reflects the current Items and
        // selection, with the selected entry coloured gold.
        var menu = new ContextMenuStrip {
            Renderer = new DarkMenu(),
            ShowImageMargin = false,
            ShowCheckMargin = false,
            Font = Ui.Body,
            BackColor = Ui.Card,
            ForeColor = Ui.Cream,
            Padding = Ui.Pad(0, 4, 0, 4)
        };
        for (int i = 0; i < Items.Count; i++) {
            // Copying the loop variable gives each click handler its own index; sharing i would
            // leave every handler seeing Items.Count by the time any item is clicked.
            int index = i;
            var item = new ToolStripMenuItem(Items[i]) {
                ForeColor = i == selected ? Ui.Gold : Ui.Cream,
                AutoSize = false,
                Size = new Size(Width - 2, Ui.S(32)),
                Padding = Ui.Pad(4, 0, 4, 0)
            };
            item.Click += (s, a) => {
                selected = index;
                Invalidate();
                if (Changed != null) Changed(index);
            };
            menu.Items.Add(item);
        }
        // closing the menu is what runs this item - disposing it there kills the click with it.
        menu.Closed += (s, a) => BeginInvoke((Action)menu.Dispose);
        // The menu opens directly under the control with a two-pixel gap.
        menu.Show(this, new Point(0, Height + 2));
    }

    protected override void OnPaint(PaintEventArgs e) {
        Ui.Box(e.Graphics, this, ClientRectangle, hover ? Ui.FieldHover : Ui.Field, hover ? Ui.Edge : Ui.Line, 8);
        string label = selected >= 0 && selected < Items.Count ? Items[selected] : "";
        TextRenderer.DrawText(e.Graphics, label, Font,
            new Rectangle(Ui.S(12), 0, Width - Ui.S(44), Height),
            Ui.Cream, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, "\uE70D", Ui.Glyphs,
            new Rectangle(Width - Ui.S(32), 0, Ui.S(22), Height),
            Ui.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

// The popup list styled instead of Windows' white default.
internal sealed class DarkMenu : ToolStripProfessionalRenderer {
    public DarkMenu() : base(new Colors()) { RoundedEdges = true; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        e.TextColor = e.Item.ForeColor;   // the setting of each item, not black
        base.OnRenderItemText(e);
    }

    /// <summary>
    /// The selection gradient's begin and end share one colour, so the hover highlight is flat; the
    /// image margin colours match the card even though Dropdown hides that margin.
    /// </summary>
    private sealed class Colors : ProfessionalColorTable {
        public override Color MenuItemSelected { get { return Ui.Pick; } }
        public override Color MenuItemBorder { get { return Ui.Edge; } }
        public override Color MenuBorder { get { return Ui.Edge; } }
        public override Color ToolStripDropDownBackground { get { return Ui.Card; } }
        public override Color MenuItemSelectedGradientBegin { get { return Ui.Pick; } }
        public override Color MenuItemSelectedGradientEnd { get { return Ui.Pick; } }
        public override Color ImageMarginGradientBegin { get { return Ui.Card; } }
        public override Color ImageMarginGradientMiddle { get { return Ui.Card; } }
        public override Color ImageMarginGradientEnd { get { return Ui.Card; } }
    }
}

// A text input with no white frame around it.
internal sealed class TextField : Panel {
    /// <summary>
    /// The box is borderless and filled with the field colour so it blends into the surround the
    /// panel paints.
    /// </summary>
    public readonly TextBox Box = new TextBox {
        BorderStyle = BorderStyle.None,
        BackColor = Ui.Field,
        ForeColor = Ui.Cream,
        Font = Ui.Body
    };

    private bool focused;
    private bool error;

    public bool Error {
        get { return error; }
        set { error = value; Invalidate(); }
    }

    public TextField(string cue = null) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = Ui.S(36);
        Width = Ui.S(240);
        // The padding is the gap between the painted surround and the text box, which fills
        // whatever space is left.
        Padding = Ui.Pad(12, 8, 12, 4);
        BackColor = Ui.Bg;
        Box.Dock = DockStyle.Fill;
        Controls.Add(Box);

        Box.GotFocus += (s, e) => { focused = true; Invalidate(); };
        Box.LostFocus += (s, e) => { focused = false; Invalidate(); };
        // Any edit clears the error state, so validation must set Error again after the text
        // changes.
        Box.TextChanged += (s, e) => Error = false;
        // Clicks on the padding around the text box forward focus into it.
        Click += (s, e) => Box.Focus();
        // a faint hint that clears itself the moment there's something there
        if (cue != null) Box.HandleCreated += (s, e) => SendMessage(Box.Handle, EM_SETCUEBANNER, (IntPtr)1, cue);
    }

    /// <summary>
    /// The panel tracks its parent's colour so its background blends with whatever it is placed on.
    /// </summary>
    protected override void OnParentBackColorChanged(EventArgs e) { BackColor = Parent.BackColor; base.OnParentBackColorChanged(e); }

    protected override void OnPaint(PaintEventArgs e) {
        // For the border colour, an error wins over focus, and focus wins over the idle line.
        Ui.Box(e.Graphics, this, ClientRectangle, Ui.Field,
            error ? Ui.Danger : focused ? Ui.Edge : Ui.Line, 8);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
    private const int EM_SETCUEBANNER = 0x1501;
}

// Wraps a control in a shadow and rounded card, the same treatment as everywhere else.
internal sealed class Frame : Panel {
    public Frame(Control inner) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Padding = Ui.Pad(2, 6, 2, 6);   // room for the shadow underneath
        BackColor = Ui.Bg;
        // The wrapped control fills the frame inside its padding.
        inner.Dock = DockStyle.Fill;
        Controls.Add(inner);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Ui.Box(e.Graphics, this, ClientRectangle, Ui.Field, Ui.Line, 10);
    }
}

// An on/off switch - the green for "on" is the one small loud colour on the page.
internal sealed class Toggle : Control {
    public event Action<bool> Changed;

    private bool on;
    private bool hover;

    public bool On {
        get { return on; }
        set { on = value; Invalidate(); }
    }

    /// <summary>
    /// The starting state is written to the field directly, so construction raises no Changed.
    /// </summary>
    public Toggle(bool on) {
        this.on = on;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = Ui.Sz(46, 26);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnClick(EventArgs e) {
        // The state flips before Changed fires, so handlers receive the new value; the On setter
        // never raises Changed.
        on = !on;
        Invalidate();
        if (Changed != null) Changed(on);
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Ui.Box(e.Graphics, this, ClientRectangle,
            on ? Ui.Go : Ui.Field,
            on ? Color.FromArgb(100, 160, 88) : (hover ? Ui.Edge : Ui.Line), Height / 2f);
        // The knob diameter is the height minus the padding on both sides. If the pad is 4 and the
        // height 26, the diameter is 18, and when on the knob sits at x = 46 - 18 - 4 = 24, flush
        // right.
        float pad = Ui.S(4f), d = Height - pad * 2;
        float x = on ? Width - d - pad : pad;
        using (var dot = new SolidBrush(on ? Color.FromArgb(240, 248, 232) : Ui.Dim))
            e.Graphics.FillEllipse(dot, x, pad, d, d);
    }
}

// The soft pill label floating over the game.
internal sealed class Pill : Control {
    public Color Dot {
        get { return dot; }
        set { dot = value; Invalidate(); }
    }

    /// <summary>
    /// The dot starts dim; assigning Dot repaints it with the new colour.
    /// </summary>
    private Color dot = Ui.Dim;

    public Pill() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = Ui.Strong;
        Height = Ui.S(32);
    }

    protected override void OnTextChanged(EventArgs e) {
        // The width follows the text: its measured width plus Ui.S(44) for the dot and the side
        // room, since the dot starts at Ui.S(14) and the text at Ui.S(32).
        Width = Ui.TextWidth(Text, Font) + Ui.S(44);
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Ui.Box(e.Graphics, this, ClientRectangle, Ui.Card, Ui.Line, Height / 2f);
        using (var dot = new SolidBrush(this.dot))
            e.Graphics.FillEllipse(dot, Ui.S(14f), Height / 2f - Ui.S(5f), Ui.S(10f), Ui.S(10f));
        TextRenderer.DrawText(e.Graphics, Text, Font,
            new Rectangle(Ui.S(32), 0, Width - Ui.S(36), Height),
            Ui.Cream, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }
}
