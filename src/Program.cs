/*
 * Runs a small always-on-top desktop clock that shows local time beside a fixed UTC−4 clock, with
 * a day or night picture chosen by the UTC−4 hour or by the user. Main picks one of three modes
 * from its arguments: a headless PNG render, a self-test that checks the time conversion and
 * embedded resources and then writes a JSON report, or the normal single-instance tray app.
 * Program holds the shared helpers for language choice, resource loading and the UTC−4 conversion.
 * ClockForm owns the tray icon, menu, timer and saved preferences, and draws everything through
 * Render in a 390×430 design space that is scaled for DPI.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    public const string Version = "1.0";
    /// <summary>
    /// Read once at type initialisation, so changing the UI language later has no effect until
    /// restart; T then picks the Italian or English string from this flag alone.
    /// </summary>
    public static bool Italian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";
    public static string T(string it, string en) { return Italian ? it : en; }
    /// <summary>
    /// Image.FromStream needs its stream for the image's lifetime, so the picture is copied into a
    /// new Bitmap and both the stream and the source image can be disposed.
    /// </summary>
    public static Image Resource(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (Image source = Image.FromStream(stream)) return new Bitmap(source);
    }
    public static Icon Compass() { using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bussola.ico")) return new Icon(s); }

    // Fixed, traveller-independent Caribbean clock. It does not observe DST anywhere.
    public static DateTimeOffset Caribbean(DateTimeOffset instant) { return instant.ToOffset(TimeSpan.FromHours(-4)); }
    /// <summary>
    /// The day window is half-open, from 06:00 up to but not including 18:00 at UTC−4, so 06:00
    /// counts as day and 18:00 as night.
    /// </summary>
    public static bool Day(DateTimeOffset instant) { int h = Caribbean(instant).Hour; return h >= 6 && h < 18; }

    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Both special modes need exactly two arguments, the second being an output path; any
        // other argument list starts the interactive clock.
        if (args.Length == 2 && args[0] == "--render-preview") {
            using (ClockForm form = new ClockForm(false))
            using (Bitmap bitmap = new Bitmap(780, 860)) {
                // A fixed instant makes the image the same on every run, and the 2× transform
                // draws the 390×430 layout onto the 780×860 bitmap.
                using (Graphics g = Graphics.FromImage(bitmap)) { g.ScaleTransform(2, 2); form.Render(g, new DateTimeOffset(2026, 11, 5, 20, 48, 0, TimeSpan.Zero)); }
                bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
            }
        } else if (args.Length == 2 && args[0] == "--self-test") {
            DateTimeOffset winter = new DateTimeOffset(2026, 1, 1, 1, 30, 0, TimeSpan.FromHours(1));
            DateTimeOffset summer = new DateTimeOffset(2026, 7, 1, 1, 30, 0, TimeSpan.FromHours(2));
            // Worked cases: 01:30 at UTC+1 becomes 20:30 the previous day at UTC−4, and 01:30 at
            // UTC+2 becomes 19:30 the previous day, so the input's offset never leaks into the
            // result. 10:00Z is 06:00 and counts as day, while 22:00Z is 18:00 and counts as
            // night.
            if (Caribbean(winter).ToString("yyyy-MM-dd HH:mm") != "2025-12-31 20:30" ||
                Caribbean(summer).ToString("yyyy-MM-dd HH:mm") != "2026-06-30 19:30" ||
                !Day(DateTimeOffset.Parse("2026-01-01T10:00:00Z")) || Day(DateTimeOffset.Parse("2026-01-01T22:00:00Z")))
                throw new Exception("Clock test failed");
            using (Image day = Resource("giorno.png")) using (Image night = Resource("notte.png")) using (Icon icon = Compass())
                if (day.Width != 760 || night.Width != 760 || icon.Width != 64) throw new Exception("Resource test failed");
            // The report is reached only when every check above passed, because any failure throws
            // first.
            File.WriteAllText(args[1], "{\"version\":\"" + Version + "\",\"timeConversions\":true,\"yearRollover\":true,\"dayNightBoundaries\":true,\"embeddedResources\":true}");
        } else {
            // The Local\ prefix scopes the mutex to the current logon session, so each signed-in
            // user can run one copy.
            using (Mutex mutex = new Mutex(false, @"Local\ZenleTra.OraCaraibi.v1")) {
                // A zero timeout tests ownership without blocking; false means another instance
                // already holds the mutex.
                if (!mutex.WaitOne(0, false)) { MessageBox.Show(T("L'orologio è già aperto: cerca la bussola accanto all'orologio di Windows (anche fra le icone nascoste).", "The clock is already running. Look for the compass in the Windows notification area, including hidden icons."), "ZenleTra"); return; }
                // Release runs in finally so the mutex is freed even if the message loop throws.
                try { Application.Run(new ClockForm(true)); } finally { mutex.ReleaseMutex(); }
            }
        }
    }
}

internal class ClockForm : Form {
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
    readonly Image day, night; readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// scene holds one of "auto", "day" or "night"; scale is the DPI factor that maps the 390×430
    /// design units to real pixels.
    /// </summary>
    NotifyIcon tray; ContextMenuStrip menu; bool seconds, quit; string scene = "auto", prefs; float scale = 1;

    /// <summary>
    /// With live false the form only loads images and preferences, so Render works without a tray
    /// icon, menu or timer. menu stays null, which OnMouseDown checks before use.
    /// </summary>
    public ClockForm(bool live) {
        day = Program.Resource("giorno.png"); night = Program.Resource("notte.png");
        prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenleTra", "OraCaraibi", "settings.txt");
        Text = "L'ora dei Caraibi · ZenleTra"; FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; DoubleBuffered = true; AutoScaleMode = AutoScaleMode.None;
        // Scale never drops below 1; at 144 DPI it is 1.5 and the client area becomes 585×645.
        using (Graphics graphics = CreateGraphics()) scale = Math.Max(1f, graphics.DpiX / 96f);
        ClientSize = new Size((int)(390 * scale), (int)(430 * scale)); Icon = Program.Compass(); KeyPreview = true;
        AccessibleName = Program.T("Orologio dei Caraibi", "Caribbean clock");
        // Unknown lines are ignored, and a later scene line overrides an earlier one. A missing
        // file or folder raises an IOException subtype, so defaults remain.
        try { foreach (string line in File.ReadAllLines(prefs)) { if (line == "seconds=true") seconds = true; if (line == "scene=day") scene = "day"; if (line == "scene=night") scene = "night"; } }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        if (!live) return;
        menu = new ContextMenuStrip(); menu.Items.Add(Program.T("Apri / chiudi orologio", "Show / hide clock"), null, (s, e) => Toggle());
        ToolStripMenuItem sec = new ToolStripMenuItem(Program.T("Mostra i secondi", "Show seconds")) { Checked = seconds, CheckOnClick = true };
        sec.CheckedChanged += (s, e) => { seconds = sec.Checked; Save(); Invalidate(); }; menu.Items.Add(sec);
        ToolStripMenuItem modes = new ToolStripMenuItem(Program.T("Veduta", "Scene"));
        string[] keys = new string[]{"auto","day","night"}, labels = new string[]{Program.T("Automatica (ora dei Caraibi)", "Automatic (Caribbean time)"), Program.T("Giorno", "Day"), Program.T("Notte", "Night")};
        // key and item are copied inside the loop so each click handler keeps its own mode;
        // clicking one item unchecks every other item in the submenu.
        for (int i = 0; i < keys.Length; i++) { string key = keys[i]; ToolStripMenuItem item = new ToolStripMenuItem(labels[i]) { Checked = scene == key }; item.Click += (s, e) => { scene = key; foreach (ToolStripMenuItem other in modes.DropDownItems) other.Checked = other == item; Save(); Invalidate(); }; modes.DropDownItems.Add(item); }
        // Exit sets quit first so OnFormClosing lets this close go through instead of hiding.
        menu.Items.Add(modes); menu.Items.Add("ZenleTra", null, (s, e) => Website()); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(Program.T("Esci", "Exit"), null, (s, e) => { quit = true; Close(); });
        tray = new NotifyIcon { Icon = Icon, Text = "L'ora dei Caraibi · ZenleTra", ContextMenuStrip = menu, Visible = true };
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
        // Repainting once a second keeps the clock current, but only while the window is shown.
        timer.Interval = 1000; timer.Tick += (s, e) => { if (Visible) Invalidate(); }; timer.Start();
        // Apps or O opens the menu at the form's centre, giving keyboard access without the tray.
        Shown += (s, e) => Position(); KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Hide(); if (e.KeyCode == Keys.Apps || e.KeyCode == Keys.O) menu.Show(this, new Point(Width / 2, Height / 2)); };
    }
    /// <summary>
    /// The file is rewritten whole with both keys, in the same format the constructor parses; write
    /// failures are swallowed, so settings only last for this session.
    /// </summary>
    void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(prefs)); File.WriteAllLines(prefs, new string[]{"seconds=" + seconds.ToString().ToLowerInvariant(), "scene=" + scene}); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    void Website() { Process.Start(new ProcessStartInfo("https://www.zenletra.example/") { UseShellExecute = true }); }
    /// <summary>
    /// Places the form at the bottom right of the working area of the screen under the cursor, 12
    /// px from the edges, clamped so a form larger than the area starts at its top-left corner.
    /// </summary>
    void Position() { Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea; Location = new Point(Math.Max(area.Left, area.Right - Width - 12), Math.Max(area.Top, area.Bottom - Height - 12)); }
    void Toggle() { if (Visible) Hide(); else { Position(); base.Show(); Activate(); } }
    /// <summary>
    /// A user close, such as Alt+F4, only hides the window; the app ends through Exit or any other
    /// close reason.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { if (!quit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } base.OnFormClosing(e); }
    /// <summary>
    /// The tray icon is hidden before disposal so it leaves the notification area. tray and menu
    /// are null-checked because preview forms never create them.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); if (tray != null) { tray.Visible = false; tray.Dispose(); } if (menu != null) menu.Dispose(); day.Dispose(); night.Dispose(); } base.Dispose(disposing); }

    protected override void OnMouseDown(MouseEventArgs e) {
        // Dividing by scale turns pixel positions back into design units, so the hit regions below
        // match the layout Render draws.
        base.OnMouseDown(e); float x = e.X / scale, y = e.Y / scale;
        // The top strip right of x=350 is the × glyph and hides the form; the rest of the strip
        // releases capture and hands the press to the window with SendMessage. In the button row,
        // x<174 selects day, x<330 selects night, and the gear area opens the menu without saving.
        // The click row never returns to auto, so the auto menu item ends up unchecked. The area
        // below y=395 opens the website.
        if (y < 45 && x > 350) Hide(); else if (y < 45) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        else if (y >= 355 && y < 390) { if (x < 174) scene = "day"; else if (x < 330) scene = "night"; else { if (menu != null) menu.Show(this, e.Location); return; } Save(); if (menu != null) { ToolStripMenuItem modes = (ToolStripMenuItem)menu.Items[2]; for (int i = 0; i < modes.DropDownItems.Count; i++) ((ToolStripMenuItem)modes.DropDownItems[i]).Checked = (i == 1 && scene == "day") || (i == 2 && scene == "night"); } Invalidate(); }
        else if (y >= 395) Website();
    }
    protected override void OnPaint(PaintEventArgs e) {
        // The scale is set here rather than in Render so the preview path can apply its own
        // transform.
        e.Graphics.ScaleTransform(scale, scale);
        Render(e.Graphics, DateTimeOffset.Now);
    }
    void Txt(Graphics g, string text, float size, Color color, float x, float y, float w, float h, bool bold = false, bool center = false) {
        // A new font, brush and format are made and disposed on every call. Sizes use
        // GraphicsUnit.Pixel so they are in design units under the current transform.
        using (Font font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel)) using (SolidBrush b = new SolidBrush(color)) using (StringFormat f = new StringFormat { Alignment = center ? StringAlignment.Center : StringAlignment.Near, LineAlignment = StringAlignment.Center }) g.DrawString(text, font, b, new RectangleF(x, y, w, h), f);
    }
    public void Render(Graphics g, DateTimeOffset now) {
        g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Color bg = Color.FromArgb(43,31,24), gold = Color.FromArgb(210,172,93), brown = Color.FromArgb(64,47,31), muted = Color.FromArgb(119,93,61);
        g.Clear(bg); using (Pen p = new Pen(gold, 1)) { g.DrawRectangle(p, 5,5,379,419); g.DrawLine(p, 20,44,370,44); }
        Txt(g, "✦  L'ora dei Caraibi", 21, gold, 20, 8, 335, 34, true); Txt(g, "×", 23, gold, 353, 8, 24, 30, false, true);
        // Automatic mode uses the UTC−4 hour through Program.Day; a fixed scene ignores the time.
        bool daytime = scene == "day" || (scene == "auto" && Program.Day(now));
        g.DrawImage(daytime ? day : night, new Rectangle(10, 51, 370, 136));
        using (SolidBrush panel = new SolidBrush(Color.FromArgb(241,225,188))) g.FillRectangle(panel, 10, 187, 370, 232);
        Txt(g, Program.T("DIARIO DI BORDO", "SHIP'S LOG"), 11, muted, 24, 198, 342, 20, true, true);
        using (Pen p = new Pen(Color.FromArgb(192,165,117))) { g.DrawLine(p, 195, 233, 195, 319); g.DrawLine(p, 26, 329, 364, 329); }
        Txt(g, Program.T("A CASA TUA", "YOUR LOCAL TIME"), 11, muted, 22, 233, 169, 22, true, true);
        Txt(g, Program.T("NEI CARAIBI", "IN THE CARIBBEAN"), 11, muted, 199, 233, 169, 22, true, true);
        string format = seconds ? "HH:mm:ss" : "HH:mm"; float size = seconds ? 29 : 38;
        // The local side uses the machine's time zone, while the Caribbean side always uses the −4
        // h offset.
        DateTimeOffset local = now.ToLocalTime(), caribbean = Program.Caribbean(now);
        Txt(g, local.ToString(format), size, brown, 22, 255, 169, 48, true, true); Txt(g, caribbean.ToString(format), size, brown, 199, 255, 169, 48, true, true);
        CultureInfo culture = CultureInfo.GetCultureInfo(Program.Italian ? "it-IT" : "en-GB");
        Txt(g, local.ToString("ddd d MMM", culture), 12, muted, 22, 300, 169, 22, false, true); Txt(g, caribbean.ToString("ddd d MMM", culture), 12, muted, 199, 300, 169, 22, false, true);
        // Worked case: at UTC+1 the difference is 5, shown as "−5", and at UTC−5 it is −1, shown
        // as "+1". "0.##" keeps half-hour zones readable, for example 5.5.
        double diff = (local.Offset - caribbean.Offset).TotalHours;
        string between = diff == 0 ? Program.T("La stessa ora, un altro porto", "Same time, another harbour") : Program.T("Caraibi: ", "Caribbean: ") + (diff > 0 ? "−" : "+") + Math.Abs(diff).ToString("0.##", CultureInfo.InvariantCulture) + Program.T(" ore · UTC−4", " hours · UTC−4");
        Txt(g, between, 12, muted, 22, 332, 346, 22, false, true);
        // The filled dot marks only an explicit day or night choice; in automatic mode both dots
        // are hollow.
        Txt(g, (scene == "day" ? "● " : "○ ") + Program.T("Giorno","Day"), 14, brown, 28, 361, 145, 25, true, true);
        Txt(g, (scene == "night" ? "● " : "○ ") + Program.T("Notte","Night"), 14, brown, 176, 361, 145, 25, true, true);
        Txt(g, "⚙", 21, brown, 332, 360, 35, 26, false, true);
        Txt(g, "ZENLETRA  ·  1999—2026", 10, muted, 22, 396, 346, 18, true, true);
    }
}
