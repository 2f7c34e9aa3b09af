/*
 * Provides owner-drawn controls and a borderless setup window. Wizard tracks its page in _page: 0
 * is the welcome page with prerequisites, folder and shortcut choices; 1 is the working page; 2 is
 * success and 3 is failure. The main button always calls Advance, which starts the work on page 0
 * and closes the window on the result pages. The work runs on a background thread, and every
 * progress line and the final result are posted back through BeginInvoke to the log box, the
 * progress bar and ShowDone. _busy is true while that thread runs and makes closing ask for
 * confirmation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RapidoSetup {

// A step in the checklist: a small round mark.
class Mark : Control {
    /// <summary>
    /// Values other than 1 to 3 paint as a plain outline in the Line colour with no glyph inside.
    /// </summary>
    public int State;    // 0 unchecked · 1 ok · 2 warn · 3 fail

    public Mark() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(20, 20);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset so the 2 px pen stays inside the 20×20 bounds: the circle runs from 2 to 17 on
        // each axis.
        Rectangle r = new Rectangle(2, 2, Width - 5, Height - 5);

        Color c = State == 1 ? Theme.Ok :
                  State == 2 ? Theme.Warn :
                  State == 3 ? Theme.Danger : Theme.Line;
        using (Pen p = new Pen(c, 2f)) {
            g.DrawEllipse(p, r);
            if (State == 1) {
                // The check mark's three points are fractions of r, so it scales if the control is
                // resized.
                g.DrawLines(p, new[] {
                    new PointF(r.X + r.Width * .26f, r.Y + r.Height * .52f),
                    new PointF(r.X + r.Width * .44f, r.Y + r.Height * .70f),
                    new PointF(r.X + r.Width * .76f, r.Y + r.Height * .30f)
                });
            } else if (State == 3) {
                g.DrawLine(p, r.X + r.Width * .30f,
                               r.Y + r.Height * .30f,
                               r.X + r.Width * .70f,
                               r.Y + r.Height * .70f);
                g.DrawLine(p, r.X + r.Width * .70f,
                               r.Y + r.Height * .30f,
                               r.X + r.Width * .30f,
                               r.Y + r.Height * .70f);
            } else if (State == 2) {
                // The warning glyph is a vertical stroke plus a 3 px dot below it, filled in the
                // same colour as the ring.
                g.DrawLine(p, r.X + r.Width * .5f, r.Y + r.Height * .26f,
                              r.X + r.Width * .5f, r.Y + r.Height * .56f);
                using (SolidBrush b = new SolidBrush(c))
                    g.FillEllipse(b, r.X + r.Width * .44f,
                                     r.Y + r.Height * .68f, 3, 3);
            }
        }
    }
}

/// <summary>
/// A checkbox drawn with its box at the right edge and its label to the left of it, laid out
/// right-to-left.
/// </summary>
class Tick : Control {
    /// <summary>
    /// Hover only changes the outline of an unchecked box; a checked box looks the same either way.
    /// </summary>
    bool _hot;
    public bool Checked = true;

    public Tick() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Font = Theme.UI(10f);
        ForeColor = Theme.Fg;
        Cursor = Cursors.Hand;
        Height = 26;
    }

    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Clicking anywhere on the control, label included, toggles Checked; assigning Checked in code
    /// does not repaint it by itself.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; Invalidate(); base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // An 18 px box flush with the right edge and centred vertically; at Height 26 its top is
        // at y 4.
        Rectangle box = new Rectangle(Width - 20, (Height - 18) / 2, 18, 18);

        using (GraphicsPath path = Flat.Round(box, 5)) {
            if (Checked) {
                using (SolidBrush b = new SolidBrush(Theme.Brand)) g.FillPath(b, path);
                using (Pen p = new Pen(Color.FromArgb(4, 18, 31), 2f))
                    g.DrawLines(p, new[] {
                        new PointF(box.X + 4.5f, box.Y + 9f),
                        new PointF(box.X + 7.5f, box.Y + 12.5f),
                        new PointF(box.X + 13.5f, box.Y + 5.5f)
                    });
            } else {
                using (Pen p = new Pen(_hot ? Theme.Brand : Theme.Line, 1.6f))
                    g.DrawPath(p, path);
            }
        }

        // The text area stops 28 px from the right, which leaves an 8 px gap before the 20 px box.
        Rectangle text = new Rectangle(0, 0, Width - 28, Height);
        TextRenderer.DrawText(g, Text, Font, text, ForeColor,
            TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft |
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine);
    }
}

class Bar : Control {
    int _value;
    /// <summary>
    /// The setter clamps its input, so 150 is stored as 100 and -5 as 0, and it always repaints.
    /// </summary>
    public int Value { get { return _value; } set { _value = Math.Max(0, Math.Min(100, value)); Invalidate(); } }

    public Bar() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        Height = 6;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour lets the rounded corners of the track blend into the
        // page.
        g.Clear(Parent == null ? Theme.Bg : Parent.BackColor);
        using (GraphicsPath track = Flat.Round(new Rectangle(0, 0, Width - 1, Height - 1), 3))
        using (SolidBrush b = new SolidBrush(Theme.Field))
            g.FillPath(b, track);

        // For example, at Width 584 and Value 50 the fill is 583 × 0.5 = 291 px wide.
        int w = (int)((Width - 1) * (_value / 100f));
        // Fills narrower than 4 px are skipped, so very small values show only the track.
        if (w < 4) return;
        using (GraphicsPath fill = Flat.Round(new Rectangle(0, 0, w, Height - 1), 3))
        using (LinearGradientBrush b = new LinearGradientBrush(
            new Rectangle(0, 0, Math.Max(w, 2), Height), Theme.Brand, Theme.Brand2,
            LinearGradientMode.Horizontal))
            g.FillPath(b, fill);
    }
}

// ─────────────────────────────────────────────────────────── the window

class Wizard : Form {
    /// <summary>
    /// Every control position below is an absolute coordinate derived from this fixed 640×600
    /// client size.
    /// </summary>
    const int W = 640;
    const int H = 600;

    readonly bool _removing;
    Panel _body;
    Flat _go;
    Flat _cancel;
    Label _title;
    Label _sub;
    Bar _bar;
    TextBox _log;
    Tick _desktop;
    Tick _startMenu;
    Tick _launch;
    TextBox _path;
    /// <summary>
    /// Holds the page number described in the file's opening comment; Advance branches on it.
    /// </summary>
    int _page;
    /// <summary>
    /// Set on the UI thread in Start and cleared by the completion callback; TryClose reads it.
    /// </summary>
    bool _busy;
    /// <summary>
    /// May be null, which is why OnPaint checks it before drawing.
    /// </summary>
    Image _logo;

    public Wizard(bool removing) {
        _removing = removing;
        _logo = Payload.Logo();

        Text = (removing ? "حذف " : "نصب ") + Meta.Product;
        // With no system frame, the header drag, the ✕ label and the one-pixel border painted in
        // OnPaint take the place of window chrome.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(W, H);
        BackColor = Theme.Bg;
        ForeColor = Theme.Fg;
        Font = Theme.UI(9.75f);
        DoubleBuffered = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Build must run before ShowWelcome, because ShowWelcome sets the text and colour of _go
        // and _cancel.
        Build();
        ShowWelcome();
    }

    // ───────────────────────────────────────────────  dragging the chromeless window

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Only presses in the 96 px header band start a drag; presses on child controls do not
        // reach this handler.
        if (e.Button == MouseButtons.Left && e.Y < 96)
            Drag();
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);
    /// <summary>
    /// Releasing capture and then sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the
    /// press as one on a title bar and run its own window-move loop.
    /// </summary>
    void Drag() { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (LinearGradientBrush b = new LinearGradientBrush(
                 new Rectangle(0, 0, W, 96), Theme.Panel, Theme.Bg,
                 LinearGradientMode.Vertical))
            g.FillRectangle(b, 0, 0, W, 96);
        using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, 96, W, 96);

        if (_logo != null) g.DrawImage(_logo, 28, 20, 56, 56);

        // The product name and version start at x 100, to the right of the 56 px logo drawn at x
        // 28.
        TextRenderer.DrawText(g, Meta.Product, Theme.UI(17f, FontStyle.Bold),
            new Point(100, 26), Theme.Fg, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, "نسخه " + Meta.Version, Theme.UI(9.5f),
            new Point(100, 55), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.RightToLeft);

        using (Pen p = new Pen(Theme.Line))
            g.DrawRectangle(p, 0, 0, W - 1, H - 1);
    }

    // ───────────────────────────────────────────────  chrome

    void Build() {
        Label close = new Label {
            Text = "✕", Font = Theme.UI(12f), ForeColor = Theme.Muted,
            AutoSize = true, Location = new Point(W - 34, 12),
            Cursor = Cursors.Hand, BackColor = Color.Transparent
        };
        close.Click += delegate { TryClose(); };
        close.MouseEnter += delegate { close.ForeColor = Theme.Fg; };
        close.MouseLeave += delegate { close.ForeColor = Theme.Muted; };
        Controls.Add(close);

        // The body sits between the header line at y 96 and the buttons at y 538; it spans y 110
        // to 522, and every page is built inside it.
        _body = new Panel {
            Location = new Point(0, 110), Size = new Size(W, 412),
            BackColor = Theme.Bg
        };
        Controls.Add(_body);

        // 640 − 218 = 422, so the 190 px button ends at x 612 and leaves the same 28 px margin as
        // Cancel on the left.
        _go = new Flat {
            Size = new Size(190, 46),
            Location = new Point(W - 218, 538)
        };
        _go.Click += delegate { Advance(); };
        Controls.Add(_go);

        _cancel = new Flat {
            Size = new Size(120, 46), Location = new Point(28, 538),
            Ghost = true, Text = "انصراف"
        };
        _cancel.Click += delegate { TryClose(); };
        Controls.Add(_cancel);
    }

    void TryClose() {
        // While work is running, the window closes only on an explicit Yes, and No is the default
        // button.
        if (_busy && MessageBox.Show(this,
                "کار در حال انجام است. اگر الان ببندید ممکن است نصب ناتمام بماند.\n\nبستن؟",
                Meta.Product, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        Close();
    }

    // ───────────────────────────────────────────────  pages

    void Clear() { _body.Controls.Clear(); }

    /// <summary>
    /// Builds a full-width label (x 28 to 612), right-aligned and right-to-left, used for page
    /// titles and captions.
    /// </summary>
    Label Block(string text, Font f, Color c, int y, int height) {
        return new Label {
            Text = text, Font = f, ForeColor = c, BackColor = Color.Transparent,
            AutoSize = false, Location = new Point(28, y), Size = new Size(584, height),
            TextAlign = ContentAlignment.TopRight, RightToLeft = RightToLeft.Yes
        };
    }

    void ShowWelcome() {
        _page = 0;
        Clear();
        _title = Block(_removing ? "حذف برنامه" : "نصب روی این کامپیوتر",
            Theme.UI(15f, FontStyle.Bold), Theme.Fg, 4, 30);
        _body.Controls.Add(_title);

        _sub = Block(_removing
            ? "برنامه، میان‌برها و قوانین فایروال برداشته می‌شوند و DNS سیستم به همان چیزی که قبلاً بود برمی‌گردد."
            : "همه‌چیز داخل همین فایل است و چیز دیگری دانلود نمی‌شود. درایور شبکه و اجازه‌ی فایروال هم همین‌جا آماده می‌شوند.",
            Theme.UI(10f), Theme.Muted, 40, 46);
        _body.Controls.Add(_sub);

        // Set when any prerequisite is both failing and fatal; it disables the install button and
        // replaces the subtitle.
        bool blocked = false;
        if (!_removing) {
            _body.Controls.Add(Block("پیش‌نیازها", Theme.UI(9.5f, FontStyle.Bold),
                Theme.Muted, 96, 20));

            int y = 122;
            // Each row sits 27 px below the previous one, starting at y 122: the status mark on
            // the right, the name in a 190 px column, and the detail filling the space to the
            // left. The folder heading below stays fixed at y 272 however many rows there are.
            foreach (var req in Prereq.All()) {
                _body.Controls.Add(new Mark {
                    Location = new Point(W - 48, y + 3),
                    State = req.Ok ? 1 : (req.Fatal ? 3 : 2)
                });
                _body.Controls.Add(new Label {
                    Text = req.Name, Font = Theme.UI(9.5f),
                    ForeColor = req.Ok ? Theme.Fg : (req.Fatal ? Theme.Danger : Theme.Warn),
                    AutoSize = false, BackColor = Color.Transparent,
                    Location = new Point(W - 266, y), Size = new Size(190, 24),
                    TextAlign = ContentAlignment.MiddleRight,
                    RightToLeft = Rtl.Has(req.Name) ? RightToLeft.Yes : RightToLeft.No
                });
                Label d = new Label {
                    Text = req.Detail, Font = Theme.UI(9f),
                    ForeColor = Theme.Muted, AutoSize = false,
                    BackColor = Color.Transparent, Location = new Point(28, y),
                    Size = new Size(W - 64 - 240, 24), TextAlign = ContentAlignment.MiddleRight
                };
                if (Rtl.Has(req.Detail)) d.RightToLeft = RightToLeft.Yes;
                _body.Controls.Add(d);

                if (!req.Ok && req.Fatal) blocked = true;
                y += 27;
            }

            _body.Controls.Add(Block("محل نصب", Theme.UI(9.5f, FontStyle.Bold),
                Theme.Muted, 272, 20));
            _path = new TextBox {
                Text = Meta.DefaultDir, Location = new Point(28, 296),
                Size = new Size(W - 166, 28), BackColor = Theme.Field,
                ForeColor = Theme.Fg, BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.UI(9.5f)
            };
            _body.Controls.Add(_path);
            Flat br = new Flat {
                Text = "تغییر", Ghost = true, Size = new Size(96, 28),
                Location = new Point(W - 124, 296), Font = Theme.UI(9.5f)
            };
            br.Click += delegate {
                using (FolderBrowserDialog f = new FolderBrowserDialog { SelectedPath = _path.Text })
                    if (f.ShowDialog(this) == DialogResult.OK)
                        _path.Text = Path.Combine(f.SelectedPath, Meta.DirName);
            };
            _body.Controls.Add(br);

            // Both shortcut options start checked; Start reads them only when not removing.
            _startMenu = Check("میان‌بر در منوی استارت", 338);
            _desktop = Check("میان‌بر روی دسکتاپ", 366);
            _body.Controls.Add(_startMenu);
            _body.Controls.Add(_desktop);
        }

        _go.Text = _removing ? "حذف کن" : "نصب";
        _go.Fill = _removing ? Theme.Danger : Theme.Brand;
        _go.Enabled = !blocked;
        _cancel.Visible = true;
        if (blocked)
            _sub.Text = "این کامپیوتر یکی از پیش‌نیازها را ندارد — ردیف قرمز بالا.";
    }

    Tick Check(string text, int y) {
        return new Tick {
            Text = text, Checked = true, Location = new Point(28, y), Size = new Size(584, 26)
        };
    }

    /// <summary>
    /// Replaces the page with the progress bar and log box that the progress callback writes to.
    /// The main button is disabled so Advance cannot start a second run, while Cancel stays
    /// available through TryClose.
    /// </summary>
    void ShowWorking() {
        _page = 1;
        Clear();
        _title = Block(_removing ? "در حال حذف…" : "در حال نصب…",
            Theme.UI(15f, FontStyle.Bold), Theme.Fg, 4, 30);
        _body.Controls.Add(_title);
        _bar = new Bar { Location = new Point(28, 44), Size = new Size(584, 6) };
        _body.Controls.Add(_bar);
        // 412 − 80 gives a 332 px tall log below the bar.
        _log = new TextBox {
            Location = new Point(28, 64), Size = new Size(584, _body.Height - 80),
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Field, ForeColor = Theme.Muted,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f)
        };
        _body.Controls.Add(_log);
        _go.Enabled = false;
        _go.Text = "…";
    }

    void ShowDone(bool ok, string why) {
        // 2 means success and 3 failure; Advance's launch option depends only on page 2.
        _page = ok ? 2 : 3;
        Clear();
        _title = Block(ok ? (_removing ? "حذف شد" : "نصب شد") : "انجام نشد",
            Theme.UI(15f, FontStyle.Bold), ok ? Theme.Ok : Theme.Danger, 4, 30);
        _body.Controls.Add(_title);
        _sub = Block(ok
            ? (_removing ? "برنامه برداشته شد و DNS سیستم سر جای خودش برگشت."
                         : "برنامه در منوی استارت هست و در Add/Remove Programs ثبت شد.")
            : why,
            Theme.UI(10f), Theme.Muted, 40, 46);
        _body.Controls.Add(_sub);

        TextBox log = new TextBox {
            Location = new Point(28, 96), Size = new Size(W - 56, _body.Height - 112),
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Theme.Field, ForeColor = Theme.Muted,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f),
            Text = _log != null ? _log.Text : ""
        };
        _body.Controls.Add(log);

        _cancel.Visible = false;
        if (ok && !_removing) {
            // Added to the form rather than the body, at y 548 beside the buttons, and brought to
            // the front so the body panel does not cover it.
            _launch = Check("همین حالا اجرا کن", 0);
            _launch.Location = new Point(28, H - 52);
            _launch.Size = new Size(300, 26);
            Controls.Add(_launch);
            _launch.BringToFront();
        }
        // On either result page the main button becomes "finish", and Advance then closes the
        // window.
        _go.Text = "پایان";
        _go.Fill = Theme.Brand;
        _go.Enabled = true;
    }

    void Advance() {
        // Page 1 is never handled here because the main button is disabled while work runs.
        if (_page == 0) { Start(); return; }
        if (_page == 2 && !_removing && _launch != null && _launch.Checked)
            Launch();
        Close();
    }

    void Launch() {
        try {
            // Start wrote the folder it installed to back into the field. _path is null only when
            // removing, where no launch is offered.
            string dir = _path != null ? _path.Text.Trim() : Meta.DefaultDir;
            // Shell execution starts the installed program with the install folder as its working
            // directory.
            Process.Start(new ProcessStartInfo(Path.Combine(dir, Meta.ExeName)) {
                UseShellExecute = true, WorkingDirectory = dir
            });
        } catch (Exception e) {
            MessageBox.Show(this, "اجرا نشد: " + e.Message, Meta.Product);
        }
    }

    // ───────────────────────────────────────────────  the work

    void Start() {
        // All control values are read here on the UI thread, because the worker thread must not
        // touch controls.
        string dir = _removing ? null : _path.Text.Trim();
        bool desktop = !_removing && _desktop.Checked;
        bool startMenu = !_removing && _startMenu.Checked;
        if (!_removing) {
            // An empty field falls back to the default folder.
            if (dir.Length == 0) dir = Meta.DefaultDir;
            // GetFullPath resolves relative input against the current directory and throws on
            // malformed paths, in which case the user stays on the welcome page.
            try { dir = Path.GetFullPath(dir); }
            catch {
                MessageBox.Show(this, "مسیر درست نیست.", Meta.Product);
                return;
            }
            // Launch reads the field, so it must hold the folder installed to.
            _path.Text = dir;
        }

        ShowWorking();
        _busy = true;
        // Each progress line adds 8, capped at 96, so the bar reaches 96 after 12 lines and jumps
        // to 100 only on completion. The value is captured and changed only inside UI-thread
        // callbacks.
        int done = 0;
        Steps.Say say = delegate(string line) {
            try {
                // BeginInvoke only queues the update, so the worker never waits on the UI; the
                // catch drops lines once the window is gone.
                BeginInvoke(new MethodInvoker(delegate {
                    if (_log == null) return;
                    _log.AppendText(line + "\r\n");
                    done = Math.Min(96, done + 8);
                    if (_bar != null) _bar.Value = done;
                }));
            } catch { }
        };

        Thread t = new Thread(delegate() {
            string why = null;
            try {
                if (_removing) Steps.Uninstall(say);
                else Steps.Install(dir, desktop, startMenu, say);
            } catch (Exception e) {
                // The failure lines are queued before the completion callback, so they reach the
                // log before ShowDone copies its text.
                why = e.Message; say(""); say("FAILED: " + e.Message);
            }
            try {
                BeginInvoke(new MethodInvoker(delegate {
                    _busy = false;
                    if (_bar != null) _bar.Value = 100;
                    // A null why means no step threw.
                    ShowDone(why == null, why ?? "");
                }));
            } catch { }
        });
        // As a background thread it does not keep the process alive if the window is closed during
        // the work.
        t.IsBackground = true;
        // The steps run in a single-threaded apartment, like the silent path, which runs them on
        // the [STAThread] main thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }
}
}
