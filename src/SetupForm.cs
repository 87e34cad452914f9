/*
 * Runs a first-run setup window for Linesmith. It starts the bundled install.ps1 through Windows
 * PowerShell, first with -DetectOnly to get a plan and then for the real install, and shows the
 * plan, per-step progress and a log. The script reports through output lines that start with "@@"
 * and carry the tags PLAN, STEP, BYTES, DONE or FAIL; OnLine routes these and logs every other
 * line. Output and exit events are moved onto the UI thread through Post, and a 500 ms timer
 * flushes the log and recomputes progress, speed and remaining time. Success requires exit code 0
 * and Program.Ready(), and stopping or closing kills the script's whole process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal class SetupForm : Form
{
    /// <summary>
    /// Set to true only by PrimaryClicked after a successful install, right before the form closes.
    /// </summary>
    public bool LaunchAfter = false;

    /// <summary>
    /// Read once at construction; T then returns the Turkish text when the UI language is "tr" and
    /// the English text for any other language.
    /// </summary>
    private readonly bool turkish = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
    private string T(string tr, string en) { return turkish ? tr : en; }

    /// <summary>
    /// This form only quotes this path in the failure message; nothing here writes to it.
    /// </summary>
    private readonly string logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Linesmith\\install.log");

    /// <summary>
    /// Estimated download sizes in decimal MB. They weight the steps in the overall bar and the
    /// remaining-time estimate. ShowPlan's fixed 110 covers FFmpeg plus Python (86 + 22 = 108).
    /// </summary>
    private const double PackagesMB = 700;
    private const double ModelMB = 3090;
    private const double FfmpegMB = 86;
    private const double PythonMB = 22;

    private Label title, subtitle, lead, status, message;
    private Panel intro, work;
    private CardPanel card;
    private TableLayoutPanel rows;
    private CheckBox modelBox;
    private Button primary, cancel, detailsToggle;
    private Bar bar, stepBar;
    private FlowLayoutPanel stepsBox;
    private TextBox details;
    private Timer timer;

    /// <summary>
    /// The install run. OnExited tells it apart from the detect-only run by reference, so events
    /// from any other process are ignored.
    /// </summary>
    private Process child;
    private Process scanner;
    private readonly List<StepInfo> steps = new List<StepInfo>();
    /// <summary>
    /// Stays null until a PLAN line arrives. When the scanner exits with no plan, the scan is
    /// reported as failed.
    /// </summary>
    private Dictionary<string, string> plan;
    /// <summary>
    /// Index into steps. It is -1 until a STEP line with a known id arrives, and OnDone sets it to
    /// steps.Count so every row paints as done.
    /// </summary>
    private int current = -1;
    private bool finished, failed, cancelled, detecting, demo;

    /// <summary>
    /// Latest STEP text from the script, shown in place of the step's own label when non-empty.
    /// </summary>
    private string stepText = "";
    /// <summary>
    /// Body of the last FAIL line. It is only displayed once the process exits, and "exit N" is
    /// used when it is empty.
    /// </summary>
    private string failText = "";
    /// <summary>
    /// Id of the last STEP that carried one. It becomes the suffix of the stop-, fail- and close-
    /// signals.
    /// </summary>
    private string lastStep = "start";
    /// <summary>
    /// Lines collect here and reach the TextBox only on FlushLog, so a burst of output does not
    /// repaint the box once per line.
    /// </summary>
    private readonly StringBuilder pendingLog = new StringBuilder();
    /// <summary>
    /// -1 means the script has sent no BYTES report for the current step. In that case progress
    /// falls back to network counters. It is reset on every step change.
    /// </summary>
    private long bytesDone = -1, bytesTotal;

    // 工程開始時と直近のネット受信量、最後にデータが動いた時刻
    private long stepStartNet, lastNet;
    private DateTime lastData = DateTime.Now;

    // 直近の実測ダウンロード速度（移動平均用）
    private readonly Queue<KeyValuePair<DateTime, long>> samples = new Queue<KeyValuePair<DateTime, long>>();
    private DateTime stepStarted = DateTime.Now;

    // 終わった工程の実測。残り時間を推測サイズではなく実測で見積もる
    private double measuredMB, measuredSeconds;

    /// <summary>
    /// Stays 1 unless OnDone runs. AutoFinish writes it into the CI record.
    /// </summary>
    public int ExitCode = 1;

    public SetupForm()
    {
        Text = T("Linesmith kurulumu", "Linesmith setup");
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        BackColor = Theme.Back;
        ForeColor = Theme.Text;
        Font = Theme.Font(10f);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(640, 560);
        ClientSize = new Size(700, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // A missing or unreadable icon file only leaves the default icon.
        try { Icon = new Icon(Path.Combine(Program.AppDir, "linesmith.ico")); } catch { }

        Build();

        // Created here but started only in Start, after the install process launches.
        timer = new Timer { Interval = 500 };
        timer.Tick += delegate { Tick(); };

        // With LINESMITH_SETUP_SCREENSHOT set, the form runs the scripted demo instead of
        // scanning. BeginInvoke defers it until the Shown handler has returned, so the window is
        // fully painted before the first capture.
        Shown += delegate
        {
            Activate();
            string autoshot = Environment.GetEnvironmentVariable("LINESMITH_SETUP_SCREENSHOT");
            if (!string.IsNullOrEmpty(autoshot))
            {
                BeginInvoke((Action)(delegate { Screenshots(autoshot); }));
                return;
            }
            Signal(Program.Ready() ? "open-repair" : "open");
            Detect();
        };
        FormClosing += OnClosing;
    }

    // ---------------- ビルド ----------------
    private Label NewLabel(string text, float size, Color color, FontStyle style = FontStyle.Regular)
    {
        // Transparent background and zero margin. Callers set their own margins afterwards.
        return new Label
        {
            Text = text, AutoSize = true, Font = Theme.Font(size, style),
            ForeColor = color, BackColor = Color.Transparent, Margin = new Padding(0)
        };
    }

    private Button NewButton(string text, bool isPrimary)
    {
        // The primary button gets the green bold style and a 190 px minimum width. The others use
        // the neutral style.
        Button b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, AutoSize = true,
            Cursor = Cursors.Hand, Padding = new Padding(14, 6, 14, 6),
            Margin = new Padding(10, 0, 0, 0),
            BackColor = isPrimary ? Theme.Green : Theme.Button,
            ForeColor = isPrimary ? Theme.GreenText : Theme.Text,
            Font = isPrimary ? Theme.Font(11.5f, FontStyle.Bold) : Theme.Font(10f)
        };
        b.FlatAppearance.BorderColor = isPrimary ? Theme.Green : Theme.ButtonBorder;
        b.FlatAppearance.MouseOverBackColor = isPrimary ? Theme.GreenHover : Color.FromArgb(37, 54, 62);
        if (isPrimary) b.MinimumSize = new Size(190, 0);
        return b;
    }

    private void Build()
    {
        // Three rows: header (auto), middle (fills), buttons (auto). The middle panel stacks the
        // intro and work panels, and Start swaps which one is visible.
        TableLayoutPanel outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            Padding = new Padding(34, 28, 34, 24), BackColor = Theme.Back
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(outer);

        // 見出し
        TableLayoutPanel head = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, AutoSize = true,
            Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 18)
        };
        head.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        PictureBox logo = new PictureBox
        {
            Size = new Size(56, 56), SizeMode = PictureBoxSizeMode.Zoom,
            Margin = new Padding(0, 0, 14, 0)
        };
        // A missing logo only leaves the picture box empty.
        try { logo.Image = Image.FromFile(Path.Combine(Program.AppDir, "ceviri_v4\\assets\\linesmith-128.png")); }
        catch { }
        head.Controls.Add(logo, 0, 0);

        FlowLayoutPanel titles = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Margin = new Padding(0, 4, 0, 0)
        };
        title = NewLabel(T("Linesmith'e hoş geldin", "Welcome to Linesmith"), 16f, Theme.Text, FontStyle.Bold);
        subtitle = NewLabel(T("Sürüm " + Version() + " · ilk açılış kurulumu",
            "Version " + Version() + " · first-run setup"), 9.5f, Theme.Muted, FontStyle.Regular);
        titles.Controls.Add(title);
        titles.Controls.Add(subtitle);
        head.Controls.Add(titles, 1, 0);
        outer.Controls.Add(head, 0, 0);

        // ゲージ部
        Panel mid = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        outer.Controls.Add(mid, 0, 1);

        // 準備前
        intro = new Panel { Dock = DockStyle.Fill };
        TableLayoutPanel introCol = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        introCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        introCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 導入
        introCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 一覧
        introCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // モデル事前取得
        introCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        lead = NewLabel(T("Bilgisayarın taranıyor…", "Scanning this computer…"), 11f,
            Color.FromArgb(160, 173, 182), FontStyle.Regular);
        // FitText overwrites this width on every resize.
        lead.MaximumSize = new Size(620, 0);
        lead.Margin = new Padding(0, 0, 0, 14);
        introCol.Controls.Add(lead, 0, 0);

        card = new CardPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            Padding = new Padding(18, 14, 18, 14), Margin = new Padding(0, 0, 0, 14)
        };
        rows = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Theme.Card
        };
        rows.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.Controls.Add(rows);
        // Hidden until ShowPlan fills the rows.
        card.Visible = false;
        introCol.Controls.Add(card, 0, 1);

        // Checked by default. Start reads it both to add the "model" step and to decide whether
        // -SkipModel is passed to the script.
        modelBox = new CheckBox
        {
            Text = T("Konuşma modelini şimdi indir (ilk çeviride beklemezsin)",
                     "Download the speech model now (no wait on the first job)"),
            Checked = true, AutoSize = true, FlatStyle = FlatStyle.Flat,
            ForeColor = Theme.Text, Visible = false, Margin = new Padding(0, 0, 0, 6)
        };
        modelBox.FlatAppearance.CheckedBackColor = Theme.Green;
        modelBox.FlatAppearance.BorderColor = Theme.ButtonBorder;
        introCol.Controls.Add(modelBox, 0, 2);

        intro.Controls.Add(introCol);
        mid.Controls.Add(intro);

        // 実行中
        work = new Panel { Dock = DockStyle.Fill, Visible = false };
        TableLayoutPanel workCol = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6
        };
        workCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0–3 (steps, overall bar, status with step bar, details toggle) size to content. Row
        // 4, the log box, takes the remaining height, and row 5 holds the final message.
        for (int i = 0; i < 4; i++) workCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        workCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        workCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        stepsBox = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Margin = new Padding(0, 0, 0, 12)
        };
        workCol.Controls.Add(stepsBox, 0, 0);

        bar = new Bar { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 8) };
        workCol.Controls.Add(bar, 0, 1);

        // 全体バーの下に現在ステップ専用のバー
        FlowLayoutPanel stat = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true,
            WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8)
        };
        status = NewLabel("", 10f, Theme.Muted, FontStyle.Regular);
        status.MaximumSize = new Size(620, 0);
        status.Margin = new Padding(0, 0, 0, 6);
        stat.Controls.Add(status);
        // Width comes from FitText, and each Tick then sets it to the overall bar's width.
        stepBar = new Bar { Height = 5, Width = 300, Margin = new Padding(0) };
        stat.Controls.Add(stepBar);
        workCol.Controls.Add(stat, 0, 2);

        detailsToggle = NewButton(T("Ayrıntıları göster", "Show details"), false);
        detailsToggle.Font = Theme.Font(9f);
        detailsToggle.Padding = new Padding(8, 2, 8, 2);
        detailsToggle.Margin = new Padding(0, 0, 0, 8);
        detailsToggle.Click += delegate { ToggleDetails(!details.Visible); };
        workCol.Controls.Add(detailsToggle, 0, 3);

        details = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Visible = false,
            BackColor = Theme.Log, ForeColor = Color.FromArgb(201, 212, 217),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9f), WordWrap = false
        };
        workCol.Controls.Add(details, 0, 4);

        message = NewLabel("", 10.5f, Theme.Green, FontStyle.Regular);
        message.MaximumSize = new Size(620, 0);
        message.Margin = new Padding(0, 8, 0, 0);
        workCol.Controls.Add(message, 0, 5);

        work.Controls.Add(workCol);
        mid.Controls.Add(work);

        // ボタン
        FlowLayoutPanel buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Dock = DockStyle.Fill, Margin = new Padding(0, 16, 0, 0)
        };
        primary = NewButton(T("Kur", "Install"), true);
        // Stays disabled until ShowPlan confirms the disk has room.
        primary.Enabled = false;
        cancel = NewButton(T("Vazgeç", "Cancel"), false);
        buttons.Controls.Add(primary);
        buttons.Controls.Add(cancel);
        outer.Controls.Add(buttons, 0, 2);

        primary.Click += delegate { PrimaryClicked(); };
        cancel.Click += delegate { CancelClicked(); };
        Resize += delegate { FitText(); };
        // Applied once here so the label widths are already set before the first Resize event.
        FitText();
    }

    // 長いテキストはウィンドウの外へ出さず折り返す
    private void FitText()
    {
        // Keeps a DPI-scaled 80 px margin with a 300 px floor. Example: a 700 px client at 96 DPI
        // gives 620. At 144 DPI the margin is 120, giving 580.
        int width = Math.Max(300, ClientSize.Width - (int)(80f * ScreenDpi() / 96f));
        foreach (Label label in new Label[] { lead, status, message })
            if (label != null) label.MaximumSize = new Size(width, 0);
        if (stepBar != null) stepBar.Width = width;
    }

    private float ScreenDpi()
    {
        // Creates a Graphics object on each call just to read the horizontal DPI.
        using (Graphics graphics = CreateGraphics()) return graphics.DpiX;
    }

    private void ToggleDetails(bool shown)
    {
        details.Visible = shown;
        detailsToggle.Text = shown ? T("Ayrıntıları gizle", "Hide details") : T("Ayrıntıları göster", "Show details");
        // When shown, the log scrolls to its end so the newest lines are visible.
        if (shown) { details.SelectionStart = details.TextLength; details.ScrollToCaret(); }
    }

    private void AddRow(string name, string value, Color color)
    {
        // rows has two columns, so adding the name label and then the value label fills one new
        // table row per call.
        Label a = NewLabel(name, 9.5f, Theme.Muted, FontStyle.Regular);
        a.Margin = new Padding(0, 4, 8, 4);
        Label b = NewLabel(value, 10.5f, color, FontStyle.Regular);
        b.Margin = new Padding(0, 3, 0, 3);
        b.MaximumSize = new Size(440, 0);
        rows.Controls.Add(a);
        rows.Controls.Add(b);
    }

    private static string Version()
    {
        try
        {
            // Pulls the quoted value of __version__ from the Python package's __init__.py. A
            // missing file or a failed match yields "".
            Match match = Regex.Match(
                File.ReadAllText(Path.Combine(Program.AppDir, "ceviri_v4\\__init__.py")),
                "__version__\\s*=\\s*\"([^\"]+)\"");
            if (match.Success) return match.Groups[1].Value;
        }
        catch { }
        return "";
    }

    // ---------------- 監視 ----------------
    private string version;

    private System.Threading.WaitHandle Signal(string ev)
    {
        // The version is read once, on first use.
        if (version == null) version = Version();
        // Returns the handle from Ping.Send. Only OnClosing waits on it, for at most 1.5 s; other
        // callers ignore it.
        return Ping.Send(version, ev);
    }

    // ---------------- 処理 ----------------
    private Process Run(string extra)
    {
        // Uses Windows PowerShell from the system directory with a bypassed execution policy.
        // extra is "-DetectOnly", "-SkipModel" or empty.
        string powershell = Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell\\v1.0\\powershell.exe");
        string script = Path.Combine(Program.AppDir, "windows\\install.ps1");

        ProcessStartInfo startInfo = new ProcessStartInfo(powershell);
        startInfo.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script +
            "\" -AppDir \"" + Program.AppDir + "\" -NoShortcuts -NoPause -Gui " + extra;
        startInfo.WorkingDirectory = Program.AppDir;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // Both streams are decoded as UTF-8 without a BOM, matching the Turkish and English text
        // in the script's output.
        startInfo.StandardOutputEncoding = new UTF8Encoding(false);
        startInfo.StandardErrorEncoding = new UTF8Encoding(false);

        Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // stdout and stderr go through the same SafeLine path, so an "@@" marker counts on either
        // stream. Each line is handed to the UI thread.
        process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            if (e.Data != null) Post(delegate { SafeLine(e.Data); });
        };
        process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
        {
            if (e.Data != null) Post(delegate { SafeLine(e.Data); });
        };
        process.Exited += delegate(object s, EventArgs e)
        {
            // Waits until both outputs are read to the end, so every line is posted before the exit.
            process.WaitForExit();
            Post(delegate { OnExited(process); });
        };
        // Start can throw, for example when PowerShell is missing. Detect and Start catch this and
        // show the message.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private void Post(Action action)
    {
        // Posting is skipped once the form is disposed or has no handle. The catch covers the form
        // closing between the check and BeginInvoke, so late output is dropped.
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void Detect()
    {
        // Set before launching so CancelClicked treats this phase as "close the window" rather
        // than "stop the install". ShowPlan, ShowScanError and OnExited clear it.
        detecting = true;
        try { scanner = Run("-DetectOnly"); }
        catch (Exception exc) { ShowScanError(exc.Message); }
    }

    private void ShowScanError(string text)
    {
        // primary stays disabled here, so after a failed scan the user can only close the window.
        detecting = false;
        Signal("scan-failed");
        lead.Text = T("Bilgisayar taranamadı: ", "Could not scan this computer: ") + text;
        lead.ForeColor = Theme.Red;
    }

    private void SafeLine(string line)
    {
        // A malformed marker that throws during parsing is logged raw with the exception type and
        // message, and the remaining lines keep flowing.
        try { OnLine(line); }
        catch (Exception exc) { AppendLog(line + "   [" + exc.GetType().Name + ": " + exc.Message + "]"); }
    }

    private void OnLine(string line)
    {
        // 合図以外の行はそのままログへ
        if (!line.StartsWith("@@"))
        {
            if (line.Trim().Length > 0) AppendLog(line);
            return;
        }

        int split = line.IndexOf('|');
        // Example: "@@STEP|torch|Installing…" has its first '|' at index 6, giving tag "STEP" and
        // body "torch|Installing…". "@@DONE" with no pipe gives tag "DONE" and body "". Tags not
        // listed below are ignored.
        string tag = split > 2 ? line.Substring(2, split - 2) : line.Substring(2);
        string body = split > 0 ? line.Substring(split + 1) : "";

        if (tag == "PLAN") { ShowPlan(Json.Flat(body)); return; }
        // The step id comes before the next '|' and the display text after it. A body with no '|'
        // becomes text with an empty id, which OnStep shows without changing the step.
        if (tag == "STEP") { int idEnd = body.IndexOf('|'); OnStep(idEnd >= 0 ? body.Substring(0, idEnd) : "",
                                 idEnd >= 0 ? body.Substring(idEnd + 1) : body); return; }
        if (tag == "BYTES")
        {
            string[] parts = body.Split('|');
            long done, total;
            // Expects exactly "done|total" as integers, and anything else is ignored. lastData
            // moves only when the count changes, so a repeated count still counts toward the stall
            // timer.
            if (parts.Length == 2 && long.TryParse(parts[0], out done) && long.TryParse(parts[1], out total))
            {
                if (done != bytesDone) lastData = DateTime.Now;
                bytesDone = done; bytesTotal = total;
            }
            return;
        }
        if (tag == "DONE") { OnDone(Json.Flat(body)); return; }
        // Only recorded here. The failure itself takes effect when the process exits.
        if (tag == "FAIL") { failText = body; return; }
    }

    private void AppendLog(string line)
    {
        pendingLog.AppendLine(line);
        // Trims the TextBox itself, not the pending buffer: past 400,000 characters only the last
        // 200,000 are kept.
        if (details.TextLength > 400000) details.Text = details.Text.Substring(details.TextLength - 200000);
    }

    private void FlushLog()
    {
        if (pendingLog.Length == 0) return;
        details.AppendText(pendingLog.ToString());
        pendingLog.Clear();
    }

    private void OnExited(Process process)
    {
        // Flushed first so the script's final lines are visible before any result message.
        FlushLog();
        int code = -1;
        // ExitCode can throw for a process whose exit code is unavailable, and -1 stands in for it
        // then.
        try { code = process.ExitCode; } catch { }

        if (process == scanner)
        {
            detecting = false;
            // A plan that arrived means the scan succeeded whatever the exit code was.
            if (plan == null)
                ShowScanError(failText.Length > 0 ? failText : "exit " + code);
            return;
        }
        if (process != child) return;
        // A DONE marker may already have completed the run before the process exited.
        if (finished) return;

        if (cancelled) { Fail(T("Kurulum durduruldu. İndirilen dosyalar saklandı; yeniden denersen kaldığı yerden sürer.",
            "Setup was stopped. Downloaded files were kept; trying again continues from there.")); return; }
        // 成功判定は終了コードと実際に置かれたファイルで行い、画面の文言を信じない
        if (code == 0 && Program.Ready()) { OnDone(null); return; }
        Fail(failText.Length > 0 ? failText : "exit " + code);
    }

    // ---------------- 見積もり ----------------
    private void ShowPlan(Dictionary<string, string> p)
    {
        // Expected keys are variant, gpus, reason, freeGB and needGB. Missing ones read as "" or
        // 0.
        plan = p;
        detecting = false;

        lead.Text = T("Bilgisayarını taradım. Gerekenleri bu bilgisayara uygun biçimde indirip kuracağım; sistem dosyalarına dokunulmaz, yönetici şifresi gerekmez.",
                      "I scanned this computer and will download what fits it. System files are not touched and no administrator password is needed.");

        string variant = Get(p, "variant");
        bool cpu = variant == "cpu";
        string gpuName = Get(p, "gpus");
        AddRow(T("Ekran kartı", "Graphics card"), gpuName.Length > 0 ? gpuName : "—", Theme.Text);
        AddRow(T("Seçilen paket", "Chosen package"), variant + " · " + Get(p, "reason"), cpu ? Theme.Amber : Theme.Green);
        AddRow(T("İndirilecek", "Download"), TorchText(variant) + T(" + konuşma modeli ~3 GB", " + speech model ~3 GB"), Theme.Text);

        double free = Num(Get(p, "freeGB"));
        double need = Num(Get(p, "needGB"));
        // A free size of 0 or less (missing or unparsable) is treated as unknown and allowed.
        // Example: 367.6 free against 14 needed fits. 10 free against 14 needed shows red and
        // blocks Install.
        bool fits = free <= 0 || free >= need;
        AddRow(T("Disk", "Disk"), T(need + " GB gerekli · " + free + " GB boş", need + " GB needed · " + free + " GB free"),
               fits ? Theme.Text : Theme.Red);

        double totalMb = TorchMB(variant) + PackagesMB + ModelMB + 110; // ffmpeg+python
        // Assumes 12.5 MB/s (100 Mbit/s) plus 25% slack, and always counts the model. Example for
        // cu128: 3520+700+3090+110 = 7420 MB → 593.6 s → 9.9 min → ×1.25 = 12.4 → "~12 min". For
        // cpu: 4580 MB → 7.6 → 8.
        int minutes = Math.Max(1, (int)Math.Round((totalMb / 12.5) / 60 * 1.25));
        AddRow(T("Tahmini süre", "Estimated time"), T("~" + minutes + " dk (100 Mbit/s bağlantıda; yavaş internette daha uzun)",
                                                      "~" + minutes + " min on a 100 Mbit/s connection; longer on slower ones"), Theme.Text);
        AddRow(T("Kurulum yeri", "Location"), Program.AppDir, Theme.Text);

        card.Visible = true;
        modelBox.Visible = true;
        primary.Enabled = fits;
        Signal("plan-" + variant);
        if (!fits)
        {
            primary.Text = T("Diskte yer yok", "Not enough disk space");
            Signal("no-disk");
        }

        // CI hook: LINESMITH_SETUP_AUTOCLOSE=1 closes right after the plan is shown, so no install
        // runs.
        if (Environment.GetEnvironmentVariable("LINESMITH_SETUP_AUTOCLOSE") == "1")
        {
            BeginInvoke((Action)(delegate { Close(); }));
            return;
        }
        // 自動実行はCI専用のトグルで、通常の利用では無効（誰もいない画面に進まない）
        if (Environment.GetEnvironmentVariable("LINESMITH_SETUP_AUTOSTART") != null)
            BeginInvoke((Action)(delegate { Start(); }));
    }

    private static string Get(Dictionary<string, string> p, string key)
    {
        string value;
        // Returns "" for a null dictionary, a missing key or a null value. OnDone(null) relies on
        // this.
        return p != null && p.TryGetValue(key, out value) && value != null ? value : "";
    }

    private static double Num(string text)
    {
        double value;
        // Parsed with the invariant culture so "367.6" reads the same under a Turkish locale,
        // which uses a decimal comma. Failures yield 0.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
    }

    // PyTorchのおおよその容量
    private static double TorchMB(string variant)
    {
        // Any variant other than cu128 or cu126, including cpu and unknown names, is counted as
        // 680 MB.
        return variant == "cu128" ? 3520 : variant == "cu126" ? 2970 : 680;
    }

    private string TorchText(string variant)
    {
        if (variant == "cpu") return "~0.7 GB";
        return variant == "cu126" ? "~3 GB" : "~3.5 GB";
    }

    // ---------------- 実行 ----------------
    private void Start()
    {
        // Ignores a second click while an install process is still running.
        if (child != null && !child.HasExited) return;
        string variant = Get(plan, "variant");

        steps.Clear();
        stepsBox.Controls.Clear();
        // Step ids must match the ids the script sends in STEP lines. A STEP with an unknown id
        // updates the text but never moves the step pointer.
        Action<string, string, double> add = delegate(string id, string text, double size)
        {
            StepRow row = new StepRow(text);
            stepsBox.Controls.Add(row);
            steps.Add(new StepInfo { Id = id, Text = text, SizeMB = size, Row = row });
        };
        add("ffmpeg", T("FFmpeg indiriliyor (~90 MB)", "Downloading FFmpeg (~90 MB)"), FfmpegMB);
        add("python", T("Python 3.12 hazırlanıyor (yalnız bu program için)", "Preparing Python 3.12 (private to this app)"), PythonMB);
        add("torch", T("PyTorch (" + variant + ") kuruluyor, " + TorchText(variant) + " indirilecek",
                       "Installing PyTorch (" + variant + "), downloading " + TorchText(variant)), TorchMB(variant));
        add("packages", T("Konuşma tanıma ve arayüz paketleri kuruluyor", "Installing speech recognition and interface packages"), PackagesMB);
        if (modelBox.Checked)
            add("model", T("Konuşma modeli indiriliyor (~3 GB)", "Downloading the speech model (~3 GB)"), ModelMB);
        // Zero size: the check step gets no step bar and no time estimate, only the per-step
        // weight in the overall bar.
        add("check", T("Kurulum denetleniyor", "Checking the installation"), 0);

        // The "retry" signal is sent only when a previous run had failed.
        if (failed && !demo) Signal("retry");
        finished = failed = cancelled = false;
        failText = "";
        lastStep = "start";
        current = -1;
        bytesDone = -1;
        measuredMB = measuredSeconds = 0;
        samples.Clear();
        details.Clear();
        message.Text = "";
        bar.Value = 0;
        stepBar.Value = 0;
        status.Text = T("Başlıyor…", "Starting…");
        title.Text = T("Linesmith kuruluyor…", "Installing Linesmith…");
        intro.Visible = false;
        work.Visible = true;
        primary.Visible = false;
        cancel.Text = T("Durdur", "Stop");

        // Network baselines for the first step, before any STEP line has arrived.
        lastNet = stepStartNet = NetBytes();
        lastData = stepStarted = DateTime.Now;

        // Demo mode shows the running layout but launches no script and leaves the timer stopped.
        if (demo) return; // 見栄え確認用は実機へ触れない

        Signal("install");
        try { child = Run(modelBox.Checked ? "" : "-SkipModel"); }
        catch (Exception exc) { Fail(exc.Message); return; }
        timer.Start();
    }

    private void OnStep(string id, string text)
    {
        // The text always replaces the status line, even when the id is empty or unknown.
        stepText = text;
        if (id.Length > 0) // IDの無い合図で直前の工程を上書きしない
        {
            lastStep = id;
            if (!demo) Signal("step-" + id);
        }

        int index = steps.FindIndex(delegate(StepInfo s) { return s.Id == id; });
        // Only a change to a different known step resets the counters. A repeated id just
        // refreshes the text.
        if (index >= 0 && index != current)
        {
            // The finished step's traffic is added to the long-run average before the baseline
            // moves.
            if (current >= 0) Measure();
            current = index;
            stepStartNet = NetBytes();
            // The stall timer restarts at each step, so the new step gets its own 20 s before the
            // warning appears.
            stepStarted = lastData = DateTime.Now;
            bytesDone = -1; bytesTotal = 0;
        }
        PaintSteps();
        Tick();
    }

    private void Measure()
    {
        // Uses the script's byte count when one was reported, otherwise the network delta.
        // Example: 500 MB over 50 s adds 10 MB/s to the average.
        double mb = StepReceivedMB();
        double seconds = (DateTime.Now - stepStarted).TotalSeconds;
        // 小さい工程・キャッシュで速すぎたものは混ぜない
        if (mb >= 30 && seconds > 1) { measuredMB += mb; measuredSeconds += seconds; }
    }

    private void PaintSteps()
    {
        for (int i = 0; i < steps.Count; i++)
        {
            StepInfo s = steps[i];
            // Order of checks: done wins over failed, so after a failure at current = 2, rows 0–1
            // show done, row 2 failed, and the rest wait. A failure before any step marks row 0.
            bool done = i < current || (finished && !failed);
            bool active = i == current && !finished;
            bool broke = failed && i == Math.Max(0, current);
            s.Row.State = done ? StepRow.Mark.Done : broke ? StepRow.Mark.Failed : active ? StepRow.Mark.Now : StepRow.Mark.Wait;
        }
    }

    private static long NetBytes()
    {
        long total = 0;
        try
        {
            // Sums bytes received on every up, non-loopback adapter. This is machine-wide traffic,
            // not only the script's. Per-adapter errors skip that adapter.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                try { total += nic.GetIPStatistics().BytesReceived; } catch { }
            }
        }
        catch { }
        return total;
    }

    private double StepReceivedMB()
    {
        // Decimal MB. The fallback uses lastNet, which only Tick refreshes, so it lags by up to
        // one timer interval.
        if (bytesDone >= 0) return bytesDone / 1000000.0;
        return Math.Max(0, lastNet - stepStartNet) / 1000000.0; // 容量不明の工程は確認できるネット受信で測る
    }

    private void Tick()
    {
        // The log is flushed on every tick, even before the first step and after the end.
        FlushLog();
        if (finished || current < 0) return;

        long net = NetBytes();
        DateTime now = DateTime.Now;
        // Without a BYTES report, more than 20 KB of new machine traffic since the last tick
        // counts as activity for the stall check.
        if (net > lastNet + 20000 && bytesDone < 0) lastData = now; // 文字にならないダウンロードも動いている
        lastNet = net;

        samples.Enqueue(new KeyValuePair<DateTime, long>(now, net));
        while (samples.Count > 0 && (now - samples.Peek().Key).TotalSeconds > 10) samples.Dequeue();

        double mbps = 0;
        if (samples.Count > 1)
        {
            KeyValuePair<DateTime, long> first = samples.Peek();
            double seconds = (now - first.Key).TotalSeconds;
            if (seconds >= 2) mbps = (net - first.Value) / seconds;
        }

        // 現在のダウンロードを見る
        StepInfo step = steps[current];
        double ratio;
        string sizeText = "";
        if (bytesDone >= 0 && bytesTotal > 0)
        {
            // Example: 41,200,000 of 90,086,959 bytes gives a ratio of 0.457 and "41 / 90 MB".
            ratio = (double)bytesDone / bytesTotal;
            sizeText = string.Format(CultureInfo.CurrentCulture, "{0:N0} / {1:N0} MB", bytesDone / 1000000.0, bytesTotal / 1000000.0);
        }
        else if (step.SizeMB > 0)
        {
            double done = StepReceivedMB();
            ratio = Math.Min(0.97, done / step.SizeMB); // 完了合図の前に100%にしない
            sizeText = done >= 1000
                ? string.Format(CultureInfo.CurrentCulture, "{0:N1} / ~{1:N1} GB", done / 1000, step.SizeMB / 1000)
                : string.Format(CultureInfo.CurrentCulture, "{0:N0} / ~{1:N0} MB", done, step.SizeMB);
        }
        else ratio = 0;

        stepBar.Value = ratio;
        stepBar.Width = bar.Width;
        stepBar.Visible = step.SizeMB > 0 || bytesTotal > 0;

        double totalSize = steps.Sum(delegate(StepInfo s) { return s.SizeMB; }) + 30;
        double doneBefore = steps.Take(current).Sum(delegate(StepInfo s) { return s.SizeMB; }) + step.SizeMB * ratio;
        // Each step also carries a fixed weight of 3, and 30 MB of padding is added. Example, cpu
        // with model: 4578+30 = 4608, denominator 4608+18 = 4626. Halfway through torch (current
        // 2): 108+340+6 = 454 → 9.8%. Capped at 99% until OnDone.
        bar.Value = Math.Min(0.99, (doneBefore + current * 3) / (totalSize + steps.Count * 3));

        // 残り時間は最近の速度優先
        List<string> parts = new List<string>();
        if (sizeText.Length > 0) parts.Add(sizeText);
        if (mbps > 0) parts.Add(string.Format(CultureInfo.CurrentCulture, "{0:N1} MB/s", mbps / 1000000));

        double remainMb = Math.Max(0, totalSize - doneBefore);
        double elapsed = samples.Count > 1 ? (now - samples.Peek().Key).TotalSeconds : 0;
        double measured = measuredSeconds > 0 ? measuredMB * 1000000 / measuredSeconds : 0;
        // The recent rate is used only after 8 s of samples and is averaged with the finished-step
        // average when one exists. Otherwise only the average is used.
        double speed = mbps > 0 && elapsed >= 8 ? (measured > 0 ? (mbps + measured) / 2 : mbps) : measured;
        if (speed > 50000 && step.SizeMB > 0)
        {
            // Rates under 50 KB/s show no estimate. Example: 3000 MB left at 10 MB/s → 300 s ×1.15
            // + 20 = 365 s → 6 min. From 90 minutes on, it is shown in hours.
            int remain = Math.Max(1, (int)Math.Round((remainMb * 1000000 / speed * 1.15 + 20) / 60));
            parts.Add(remain < 90 ? T("kalan süre yaklaşık " + remain + " dk", "about " + remain + " min left")
                                  : T("kalan süre yaklaşık " + Math.Round(remain / 60.0) + " saat (bağlantı yavaş)",
                                      "about " + Math.Round(remain / 60.0) + " h left (slow connection)"));
        }

        // 長いダウンロードが止まっていないか可視化
        double idle = (now - lastData).TotalSeconds;
        string extra = string.Join(" · ", parts.ToArray());
        // Only steps with an expected size show the stall note, after 20 s without new data, and
        // the status line turns amber.
        if (step.SizeMB > 0 && idle >= 20)
        {
            extra = (extra.Length > 0 ? extra + "\n" : "") +
                    T(string.Format("{0:N0} sn'dir veri gelmiyor; bağlantı bekleniyor (kurulum kendiliğinden yeniden dener).", idle),
                      string.Format("No data for {0:N0} s; waiting for the connection (setup retries by itself).", idle));
            status.ForeColor = Theme.Amber;
        }
        else status.ForeColor = Theme.Muted;

        string shown = stepText.Length > 0 ? stepText : step.Text;
        status.Text = extra.Length > 0 ? shown + "\n" + extra : shown;
    }

    private void OnDone(Dictionary<string, string> result)
    {
        // DONE can arrive both as a marker and through a successful exit, and only the first one
        // counts.
        if (finished) return;
        finished = true;
        if (!demo) Signal("done");
        ExitCode = 0;
        timer.Stop();
        FlushLog();
        // Setting current past the last index makes PaintSteps mark every row done.
        current = steps.Count;
        PaintSteps();
        bar.Value = 1;
        stepBar.Visible = false;

        title.Text = T("Linesmith hazır", "Linesmith is ready");
        // result is null when success comes from the exit check, and then the CPU message is
        // shown.
        bool cuda = Get(result, "cuda").ToLowerInvariant() == "true";
        string device = Get(result, "device");
        message.ForeColor = Theme.Green;
        message.Text = T("Kurulum tamamlandı. ", "Setup complete. ") +
                       (cuda ? T("Ekran kartı hazır: " + device + ".", "Graphics card ready: " + device + ".")
                             : T("Program işlemciyle (CPU) çalışacak.", "The app will run on the CPU."));

        status.Text = "";
        cancel.Text = T("Kapat", "Close");
        primary.Text = T("Linesmith'i aç", "Open Linesmith");
        primary.Enabled = true;
        primary.Visible = true;
        primary.Focus();
        AutoFinish();
    }

    private void Fail(string text)
    {
        // Does nothing after success or a previous failure, so a late exit cannot overwrite the
        // result.
        if (finished) return;
        finished = failed = true;
        if (!demo) Signal((cancelled ? "stop-" : "fail-") + CurrentStepId());
        timer.Stop();
        FlushLog();
        PaintSteps();
        title.Text = T("Kurulum tamamlanamadı", "Setup did not finish");
        stepBar.Visible = false;
        // The log is opened automatically so the user sees the script's last output.
        ToggleDetails(true);
        message.ForeColor = Theme.Red;
        message.Text = cancelled ? text
            : T("Kurulum tamamlanamadı: " + text + "\nAyrıntılı kayıt: " + logPath,
                "Setup failed: " + text + "\nFull log: " + logPath);
        status.Text = "";
        cancel.Text = T("Kapat", "Close");
        primary.Text = T("Yeniden dene", "Try again");
        primary.Enabled = true;
        primary.Visible = true;
        AutoFinish();
    }

    private void PrimaryClicked()
    {
        // After success the button opens the app. Otherwise it starts the first install or a
        // retry.
        if (finished && !failed) { LaunchAfter = true; Close(); return; }
        Start();
    }

    private void CancelClicked()
    {
        // Stops the script only while an install is actually running. In every other state,
        // including during the scan, the button closes the window.
        if (child != null && !finished && !detecting && work.Visible && !child.HasExited)
        {
            cancelled = true;
            cancel.Enabled = false;
            status.Text = T("Durduruluyor…", "Stopping…");
            // Synchronous, waiting up to 10 s. The exit that follows reaches OnExited, which shows
            // the "stopped" message because cancelled is set.
            KillTree(child);
            cancel.Enabled = true;
        }
        else Close();
    }

    private void OnClosing(object sender, FormClosingEventArgs e)
    {
        // 閉じる前に監視側へ知らせ、送信を少し待つ
        if (!demo && !finished && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LINESMITH_SETUP_SCREENSHOT")))
            Signal(work.Visible ? "close-" + CurrentStepId() : "close-before-install").WaitOne(1500);

        if (child != null && !child.HasExited)
        {
            cancelled = true;
            KillTree(child);
        }
        // Both the install and the scanner are killed so no script keeps running after the window
        // is gone.
        if (scanner != null && !scanner.HasExited) KillTree(scanner);
    }

    private string CurrentStepId() { return lastStep; }

    private static void KillTree(Process process)
    {
        try
        {
            // /T /F force-kills the PowerShell process and every child it started, waiting at most
            // 10 s.
            ProcessStartInfo ki = new ProcessStartInfo("taskkill.exe", "/T /F /PID " + process.Id);
            ki.CreateNoWindow = true;
            ki.UseShellExecute = false;
            using (Process kill = Process.Start(ki)) kill.WaitForExit(10000);
        }
        catch { }
        // If taskkill failed or timed out, only the PowerShell process itself is killed. All
        // errors are ignored.
        try { if (!process.HasExited) process.Kill(); } catch { }
    }

    // 見た目の確認用。ダウンロードを伴わず、画面の進み方だけ試す
    private void Screenshots(string prefix)
    {
        Action<string> shot = delegate(string suffix)
        {
            FlushLog();
            Refresh();
            // Lets pending layout and queued BeginInvoke calls run so the capture shows the
            // updated state.
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                bmp.Save(prefix + suffix + ".png");
            }
        };

        // A fixed plan with 367.6 GB free against 14 GB needed, so the first capture shows an
        // enabled Install button.
        ShowPlan(Json.Flat("{\"variant\":\"cu128\",\"reason\":\"" + T("NVIDIA ekran kartı kullanılacak.", "The NVIDIA graphics card will be used.") +
            "\",\"gpus\":\"NVIDIA GeForce RTX 5070 · 12 GB · " + T("sürücü", "driver") + " 610.88\",\"freeGB\":367.6,\"needGB\":14}"));
        shot("-1");

        // Set after the first shot. From here Start, OnStep, OnDone and Fail skip signals, and no
        // script is run.
        demo = true;
        Start();
        OnStep("ffmpeg", T("FFmpeg indiriliyor (video ve ses işlemleri için, ~90 MB)", "Downloading FFmpeg (video and audio processing, ~90 MB)"));
        timer.Stop();
        bytesDone = 41200000;
        bytesTotal = 90086959;
        samples.Clear();
        // A sample 9 s old and 47 MB back gives about 5.2 MB/s. Since 9 ≥ 8 s, this rate drives
        // the time estimate.
        samples.Enqueue(new KeyValuePair<DateTime, long>(DateTime.Now.AddSeconds(-9), lastNet - 47000000));
        Tick();
        shot("-2");

        OnStep("torch", T("PyTorch (cu128) kuruluyor, ~3 GB indirilecek", "Installing PyTorch (cu128), downloading ~3 GB"));
        timer.Stop();
        // Moves the baseline 1,240 MB back so torch shows about 1.2 of ~3.5 GB. The 27 s since the
        // last data passes the 20 s stall threshold.
        stepStartNet = lastNet - 1240000000;
        lastData = DateTime.Now.AddSeconds(-27);
        samples.Clear();
        samples.Enqueue(new KeyValuePair<DateTime, long>(DateTime.Now.AddSeconds(-9), lastNet));
        AppendLog("$ uv pip install torch==2.8.0 torchvision==0.23.0 torchaudio==2.8.0 --index-url https://download.pytorch.org/whl/cu128");
        AppendLog("Resolved 14 packages in 1.21s");
        ToggleDetails(true);
        Tick();
        shot("-3");

        ToggleDetails(false);
        OnDone(Json.Flat("{\"cuda\":true,\"device\":\"NVIDIA GeForce RTX 5070\"}"));
        shot("-4");
        // The screenshot variable is still set, so OnClosing sends no signal.
        Close();
    }

    // CI用：結果を記録して静かに閉じる（AUTOSTARTが無ければ何もしない）
    private void AutoFinish()
    {
        // The variable's value is a file path. A JSON-like record of ExitCode and the message goes
        // there, with backslashes doubled, double quotes changed to apostrophes and newlines to
        // spaces.
        string record = Environment.GetEnvironmentVariable("LINESMITH_SETUP_AUTOSTART");
        if (string.IsNullOrEmpty(record)) return;
        try
        {
            File.WriteAllText(record, "{\"exit\": " + ExitCode + ", \"message\": \"" +
                message.Text.Replace("\\", "\\\\").Replace("\"", "'").Replace("\n", " ") + "\"}");
            using (Bitmap bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                // The window capture goes next to the record with a .png extension, for example
                // r.json → r.png. Errors are ignored, and the form closes either way.
                bmp.Save(Path.ChangeExtension(record, ".png"));
            }
        }
        catch { }
        Close();
    }
}
