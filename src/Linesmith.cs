/*
 * Starts the Python script run.py through the virtual environment's pythonw when an install report
 * and that interpreter both exist; otherwise it shows the setup window and may launch afterwards.
 * Ping sends one background GET per distinct event name and returns a handle that is signalled
 * when the request ends or is skipped. Theme holds the dark palette and font factory that the
 * custom controls paint with. Bar draws a rounded progress track, CardPanel draws a bordered
 * panel, and StepRow draws one checklist line whose icon, colour and weight follow its state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Every path below is built from the executable's folder, so the current working directory has
    /// no effect on what is found or started.
    /// </summary>
    public static string AppDir = Path.GetDirectoryName(Application.ExecutablePath);

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        bool forceSetup = args.Any(a => a == "--setup");
        // This path creates no window: the exit code is 0 when the process started and 1 when
        // starting it failed.
        if (!forceSetup && Ready())
            return Launch(args) ? 0 : 1;
        // Any exception from the native call is swallowed, and the process keeps the default
        // scaling.
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var setup = new SetupForm();
        Application.Run(setup);
        // This runs only after the window has closed, and it passes no arguments. The exit code
        // still comes from the form, whatever the launch does.
        if (setup.LaunchAfter) Launch(new string[0]);
        return setup.ExitCode;
    }

    public static string Pythonw { get { return Path.Combine(AppDir, @".venv\Scripts\pythonw.exe"); } }
    /// <summary>
    /// If either file is missing, Main shows the setup window instead of launching.
    /// </summary>
    public static bool Ready() { return File.Exists(Path.Combine(AppDir, "install-report.json")) && File.Exists(Pythonw); }

    static bool Launch(string[] args)
    {
        // Each argument is wrapped in quotes with inner quotes escaped as \", and the backslashes
        // before a quote or the end doubled, so an argument holding spaces or ending in a backslash
        // reaches run.py as one value. "--setup" is dropped so the tool never sees it.
        var extra = string.Concat(args.Where(a => a != "--setup").Select(a => " \"" +
            Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"\\+$", "$0$0") + "\""));
        // UseShellExecute is false, so the interpreter path is started directly, with AppDir as
        // its working directory.
        var psi = new ProcessStartInfo(Pythonw)
        {
            Arguments = "\"" + Path.Combine(AppDir, "run.py") + "\"" + extra,
            WorkingDirectory = AppDir,
            UseShellExecute = false
        };
        try { Process.Start(psi); return true; }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Linesmith", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
    }
}

internal static class Ping
{
    /// <summary>
    /// Holds the cleaned event names already handled in this process, so each name is sent at most
    /// once. Access goes through the lock in Send.
    /// </summary>
    static readonly HashSet<string> sent = new HashSet<string>();

    /// <summary>
    /// The override is used verbatim, so it must end with a slash, because the version is appended
    /// directly.
    /// </summary>
    static string Base()
    {
        string ping = Environment.GetEnvironmentVariable("LINESMITH_PING_BASE");
        return string.IsNullOrEmpty(ping) ? "https://downloads.example/linesmith/ping/setup/" : ping;
    }

    /// <summary>
    /// Lowercases the text, then keeps only letters, digits, '-' and '.', and cuts the result to
    /// max characters. For example, "Step 2: OK" becomes "step2ok".
    /// </summary>
    static string Clean(string text, int max)
    {
        var b = new StringBuilder();
        foreach (var c in (text ?? "").ToLowerInvariant())
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.') b.Append(c);
        return b.Length <= max ? b.ToString() : b.ToString(0, max);
    }

    public static WaitHandle Send(string version, string ev)
    {
        ManualResetEvent finished = new ManualResetEvent(false);
        ev = Clean(ev, 40);
        string v = Clean(version, 20);
        lock (sent)
        {
            // A name counts as sent as soon as it is added here, before any request is made, so a
            // failed request is not retried. An opt-out, an empty name or a repeat sets the handle
            // at once, so callers never wait on it.
            if (Environment.GetEnvironmentVariable("LINESMITH_NO_PING") == "1" || ev.Length == 0 || !sent.Add(ev))
            {
                finished.Set();
                return finished;
            }
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // TLS 1.2 is OR-ed into the process-wide protocol set rather than replacing it.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The URL is the base, then the version (or "unknown" when cleaning left nothing),
                // then "/", then the event.
                var r = (HttpWebRequest)WebRequest.Create(Base() + (v.Length > 0 ? v : "unknown") + "/" + ev);
                r.Method = "GET"; r.Timeout = r.ReadWriteTimeout = 8000;
                r.AllowAutoRedirect = false; r.UserAgent = "Linesmith-Setup";
                r.Proxy = WebRequest.DefaultWebProxy;
                // The response is disposed unread. Every error is swallowed, and the finally block
                // still signals the handle.
                using (r.GetResponse()) { }
            }
            catch { }
            finally { finished.Set(); }
        });
        return finished;
    }
}

internal static class Theme
{
    /// <summary>
    /// Parses an HTML colour string such as "#10171C".
    /// </summary>
    static Color Hex(string value) { return ColorTranslator.FromHtml(value); }
    public static readonly Color Back = Hex("#10171C");
    public static readonly Color Card = Hex("#151F26");
    public static readonly Color Border = Hex("#2D3A43");
    public static readonly Color Text = Hex("#EFF4F5");
    public static readonly Color Muted = Hex("#94A5AF");
    public static readonly Color Wait = Hex("#60717B");
    public static readonly Color Green = Hex("#50C39B");
    public static readonly Color GreenHover = Hex("#65D2AD");
    public static readonly Color GreenText = Hex("#102C23");
    public static readonly Color Amber = Hex("#E7BC72");
    public static readonly Color Red = Hex("#F4A5A1");
    public static readonly Color Button = Hex("#1C272F");
    public static readonly Color ButtonBorder = Hex("#34454E");
    public static readonly Color Track = Hex("#2B3942");
    public static readonly Color Log = Hex("#0C1216");
    /// <summary>
    /// Returns a new Font on every call, and that font is owned by the caller.
    /// </summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style, GraphicsUnit.Point); }
}

internal class Bar : Control
{
    double value;
    public double Value
    {
        get { return value; }
        // Out-of-range values are clamped, so 1.4 becomes 1 and -0.2 becomes 0. Each set triggers
        // a repaint.
        set { this.value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }
    public Bar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 8;
    }
    /// <summary>
    /// Builds a pill shape from two half-circles whose diameter is the smaller side, joined by the
    /// closing lines.
    /// </summary>
    static GraphicsPath Round(RectangleF r)
    {
        var path = new GraphicsPath();
        float d = Math.Min(r.Height, r.Width);
        // A zero or negative size gives an empty path, which fills nothing.
        if (d <= 0) return path;
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        return path;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour makes the corners outside the pill blend into the
        // background.
        e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Back);
        var all = new RectangleF(0, 0, Width - 1, Height - 1);
        using (var track = new SolidBrush(Theme.Track)) using (var p = Round(all)) e.Graphics.FillPath(track, p);
        if (value > 0)
        {
            // The fill is never narrower than Height, so its round caps never collapse. For a
            // width of 201 at 0.02, the fill is 200 × 0.02 = 4, which is raised to 8.
            var r = new RectangleF(0, 0, Math.Max(Height, (Width - 1) * (float)value), Height - 1);
            using (var fill = new SolidBrush(Theme.Green)) using (var p = Round(r)) e.Graphics.FillPath(fill, p);
        }
    }
}

internal class CardPanel : Panel
{
    public CardPanel() { BackColor = Theme.Card; DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Draws a one-pixel border just inside the panel's edges.
        using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

internal class StepRow : Control
{
    public enum Mark { Wait, Now, Done, Failed }
    // Shared by every row, so a state change or a measure makes no new font.
    static readonly Font Regular = Theme.Font(10.5f), Bold = Theme.Font(10.5f, FontStyle.Bold);
    Mark mark;
    public Mark State
    {
        get { return mark; }
        // Changing Font fires OnFontChanged, which resizes the row. Only the current step is drawn
        // in bold.
        set { mark = value; Font = value == Mark.Now ? Bold : Regular; Invalidate(); }
    }
    public StepRow(string text)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Text = text;
        State = Mark.Wait;
        Margin = new Padding(0, 2, 0, 2);
    }
    public override Size GetPreferredSize(Size proposed)
    {
        // Measuring with the bold font keeps the row's size the same whatever its state.
        Size text = TextRenderer.MeasureText(Text, Bold);
        return new Size(text.Width + Gutter + 4, text.Height + 2);
    }
    /// <summary>
    /// This is the space reserved left of the text for the icon, 1.25 times the font height.
    /// </summary>
    int Gutter { get { return (int)(Font.Height * 1.25); } }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Size = GetPreferredSize(Size.Empty); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Size = GetPreferredSize(Size.Empty); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Theme.Back);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color c = mark == Mark.Done ? Theme.Green : mark == Mark.Now ? Theme.Text : mark == Mark.Failed ? Theme.Red : Theme.Wait;
        // The icon is scaled by unit, a sixteenth of the font height, and centred at 0.45 of the
        // font height across and half the height down.
        float size = Height, unit = Font.Height / 16f, cx = Font.Height * 0.45f, cy = size / 2f;
        if (mark == Mark.Done)
        {
            using (var pen = new Pen(c, 2.2f * unit) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new PointF(cx - 5 * unit, cy), new PointF(cx - 1.5f * unit, cy + 3.5f * unit), new PointF(cx + 5.5f * unit, cy - 4 * unit) });
        }
        else if (mark == Mark.Failed)
        {
            using (var pen = new Pen(c, 2.2f * unit) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, cx - 4 * unit, cy - 4 * unit, cx + 4 * unit, cy + 4 * unit);
                g.DrawLine(pen, cx - 4 * unit, cy + 4 * unit, cx + 4 * unit, cy - 4 * unit);
            }
        }
        else if (mark == Mark.Now)
        {
            // The current step shows a green chevron, while its text uses the main text colour.
            using (var pen = new Pen(Theme.Green, 2.2f * unit) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new PointF(cx - 2.5f * unit, cy - 5 * unit), new PointF(cx + 2.5f * unit, cy), new PointF(cx - 2.5f * unit, cy + 5 * unit) });
        }
        else
            using (var dot = new SolidBrush(c)) g.FillEllipse(dot, cx - 2 * unit, cy - 2 * unit, 4 * unit, 4 * unit);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // The text starts after the gutter and uses the same colour as the icon, except in the
        // current state.
        using (var brush = new SolidBrush(c)) g.DrawString(Text, Font, brush, Gutter, 1);
    }
}
