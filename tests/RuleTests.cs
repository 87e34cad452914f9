/*
 * Drives SetupForm through reflection: private methods are called by name and private fields are
 * read and written. The tests feed the form the installer's @@-prefixed lines (PLAN, FAIL, STEP,
 * BYTES, DONE) and already-exited processes, then check its labels, its primary button and the
 * states of its step rows. A few tests run the window for real with Application.Run against a
 * small install.ps1 in a temporary folder set through Program.AppDir. Environment variables switch
 * on autostart, autoclose and the ping endpoint for those runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The rules the jobs rest on, through the setup window's own methods.
public class RuleTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so pings are off again at the start of each one.
    /// The variable is process-wide, so the code under test sees it too.
    /// </summary>
    public RuleTests() { Environment.SetEnvironmentVariable("LINESMITH_NO_PING", "1"); }

    static object Call(object form, string method, params object[] args)
    {
        // If no such private instance method exists, GetMethod returns null and the call fails.
        // Exceptions thrown inside the method arrive wrapped in TargetInvocationException.
        return typeof(SetupForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
    }

    static T Field<T>(object form, string name)
    {
        // The cast throws if the field's type is not T.
        return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static void SetField(object form, string name, object value)
    {
        typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);
    }

    // A window whose step list is built with no installer run, as the screenshot mode does it.
    static SetupForm Installing(bool model = true)
    {
        var form = new SetupForm();
        SetField(form, "demo", true);
        // The tick decides whether the model step is in the list: six rows when ticked, five when
        // unticked.
        Field<CheckBox>(form, "modelBox").Checked = model;
        Call(form, "Start");
        return form;
    }

    static string Marks(SetupForm form)
    {
        // Row states are joined with spaces, for example "Done Done Now Wait Wait Wait".
        return string.Join(" ", Field<List<StepInfo>>(form, "steps").Select(s => s.Row.State));
    }

    [Fact]
    public void FlatReadsStringsNumbersBooleansAndNull()
    {
        var values = Json.Flat("{\"a\":\"say \\\"hi\\\" \\\\ \\/ \\u00e7\\n\",\"free\":367.6,\"need\":14,\"cuda\":true,\"gpu\":null}");
        Assert.Equal("say \"hi\" \\ / ç\n", values["a"]);
        Assert.Equal("367.6", values["free"]);
        Assert.Equal("14", values["need"]);
        Assert.Equal("true", values["cuda"]);
        Assert.Null(values["gpu"]);
        Assert.ThrowsAny<Exception>(() => Json.Flat("not json"));
    }

    [Fact]
    public void PlanFillsTheCardAndDisablesInstallWithoutDiskSpace()
    {
        var form = new SetupForm();
        // Here freeGB 5.5 is below needGB 13, so the install button must be disabled.
        Call(form, "OnLine", "@@PLAN|{\"variant\":\"cu126\",\"reason\":\"Driver 565\",\"gpus\":\"RTX 3060 · 12 GB\",\"freeGB\":5.5,\"needGB\":13}");
        string card = string.Join("|", Field<TableLayoutPanel>(form, "rows").Controls.Cast<Control>().Select(c => c.Text));
        Assert.Contains("Graphics card|RTX 3060 · 12 GB|Chosen package|cu126 · Driver 565|Download|~3 GB + speech model ~3 GB|Disk|13 GB needed · 5.5 GB free|Estimated time|~11 min", card);
        Button install = Field<Button>(form, "primary");
        Assert.False(install.Enabled);
        Assert.Equal("Not enough disk space", install.Text);

        var unknown = new SetupForm();
        // A free size of 0 does not block the install, unlike 5.5 against 13 above.
        Call(unknown, "OnLine", "@@PLAN|{\"variant\":\"cpu\",\"freeGB\":0,\"needGB\":8}");
        Assert.True(Field<Button>(unknown, "primary").Enabled);
    }

    [Fact]
    public void ScanThatEndsWithoutAPlanShowsItsFailText()
    {
        var form = new SetupForm();
        Process exited = Process.Start(new ProcessStartInfo("sh", "-c \"exit 1\"") { UseShellExecute = false });
        exited.WaitForExit();
        // An already-exited process is set as the scanner, so OnExited treats it as the scan
        // ending.
        SetField(form, "scanner", exited);
        // The FAIL line comes before the exit, and its text is what the lead label shows.
        Call(form, "OnLine", "@@FAIL|nvidia-smi crashed");
        Call(form, "OnExited", exited);
        Label lead = Field<Label>(form, "lead");
        Assert.Equal("Could not scan this computer: nvidia-smi crashed", lead.Text);
        Assert.Equal(Theme.Red, lead.ForeColor);
    }

    [Fact]
    public void StepLinesMoveTheCurrentRowAndBytesLinesSetTheSize()
    {
        var form = Installing();
        Call(form, "OnLine", "@@STEP|torch|Installing PyTorch (cpu)");
        // torch is the third row, so the two rows before it become Done and the rows after it stay
        // Wait.
        Assert.Equal("Done Done Now Wait Wait Wait", Marks(form));
        // Without an id the text changes and the step stays.
        Call(form, "OnLine", "@@STEP|Resolving packages");
        Assert.Equal("Done Done Now Wait Wait Wait", Marks(form));
        Assert.Equal("torch", Call(form, "CurrentStepId"));
        Assert.StartsWith("Resolving packages\n", Field<Label>(form, "status").Text);

        // 41,200,000 of 90,086,959 bytes is shown as "41 / 90 MB". The next two lines, one with a
        // non-numeric total and one with no total, must leave that size unchanged.
        Call(form, "OnLine", "@@BYTES|41200000|90086959");
        Call(form, "OnLine", "@@BYTES|12|x");
        Call(form, "OnLine", "@@BYTES|12");
        // Tick is what writes the size into the status text.
        Call(form, "Tick");
        Assert.Contains("41 / 90 MB", Field<Label>(form, "status").Text);
    }

    [Fact]
    public void FailedExitShowsTheFailTextElseTheExitCodeAndTryAgainStartsAnew()
    {
        var form = Installing();
        Process exited = Process.Start(new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false });
        exited.WaitForExit();
        // Set as child, the exited process counts as the installer ending with code 3.
        SetField(form, "child", exited);
        Call(form, "OnLine", "@@STEP|python|Preparing Python");
        Call(form, "OnLine", "@@FAIL|No Python here");
        Call(form, "OnExited", exited);
        Assert.Equal("Setup did not finish", Field<Label>(form, "title").Text);
        Assert.StartsWith("Setup failed: No Python here\nFull log: ", Field<Label>(form, "message").Text);
        Assert.Equal("Done Failed Wait Wait Wait Wait", Marks(form));
        // The form reports 1 even though the child exited with 3.
        Assert.Equal(1, form.ExitCode);

        // After a failure the primary button restarts setup, which rebuilds every row as Wait.
        Call(form, "PrimaryClicked");
        Assert.Equal("Installing Linesmith…", Field<Label>(form, "title").Text);
        Assert.Equal("Wait Wait Wait Wait Wait Wait", Marks(form));
        // A failure before any step marks the first row.
        Call(form, "OnExited", exited);
        Assert.StartsWith("Setup failed: exit 3\n", Field<Label>(form, "message").Text);
        Assert.Equal("Failed Wait Wait Wait Wait Wait", Marks(form));
    }

    [Fact]
    public void DoneLineMarksEveryStepDoneAndNamesTheCard()
    {
        // With the model box unticked the model step is left out.
        var form = Installing(false);
        Call(form, "OnLine", "@@STEP|ffmpeg|Downloading FFmpeg");
        // cuda true together with the device name produces the "Graphics card ready" message.
        Call(form, "OnLine", "@@DONE|{\"cuda\":true,\"device\":\"RTX 5070\"}");
        Assert.Equal("ffmpeg python torch packages check", string.Join(" ", Field<List<StepInfo>>(form, "steps").Select(s => s.Id)));
        Assert.Equal("Done Done Done Done Done", Marks(form));
        Assert.Equal("Setup complete. Graphics card ready: RTX 5070.", Field<Label>(form, "message").Text);
        Assert.Equal("Open Linesmith", Field<Button>(form, "primary").Text);
        Assert.Equal(0, form.ExitCode);
    }

    // Points the program at a fresh app folder whose installer is the given script.
    static string AppDirWith(string installer)
    {
        string dir = Path.Combine(Path.GetTempPath(), "linesmith-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "windows"));
        File.WriteAllText(Path.Combine(dir, "windows/install.ps1"), installer);
        // Program.AppDir is static, so it keeps this folder for later tests until another call
        // replaces it.
        return Program.AppDir = dir;
    }

    [Fact]
    public void PlanLineThatArrivesAfterTheScannerExitsStillMakesThePlan()
    {
        // The scanner exits at once; the PLAN line comes from a process it left writing to its output.
        AppDirWith("Start-Process sh -NoNewWindow -ArgumentList \"-c `\"sleep 1; echo '@@PLAN|{}'`\"\"");
        // Autoclose lets the plan close the window, which is what makes Application.Run return.
        Environment.SetEnvironmentVariable("LINESMITH_SETUP_AUTOCLOSE", "1");
        try
        {
            var form = new SetupForm();
            Application.Run(form);
            Assert.StartsWith("I scanned this computer", Field<Label>(form, "lead").Text);
            Assert.NotEqual(Theme.Red, Field<Label>(form, "lead").ForeColor);
        }
        finally { Environment.SetEnvironmentVariable("LINESMITH_SETUP_AUTOCLOSE", null); }
    }

    [Fact]
    public void StopDuringAnInstallEndsTheInstaller()
    {
        // An installer still busy in its python step when Stop comes.
        string dir = AppDirWith("if ($args -contains '-DetectOnly') { '@@PLAN|{}'; exit }\n'@@STEP|python|Preparing Python'; Start-Sleep 30; '@@DONE|{}'");
        // Autostart begins the install without a click and names the result record.
        Environment.SetEnvironmentVariable("LINESMITH_SETUP_AUTOSTART", Path.Combine(dir, "result.json"));
        try
        {
            var form = new SetupForm();
            // A Windows Forms timer ticks on the UI thread during Application.Run, every 20 ms
            // here.
            var poll = new Timer { Interval = 20 };
            poll.Tick += delegate
            {
                // It waits until python is the current step, then stops itself so Stop is clicked
                // only once.
                if ((string)Call(form, "CurrentStepId") != "python") return;
                poll.Stop();
                Call(form, "CancelClicked");
            };
            poll.Start();
            Application.Run(form);
            Assert.Equal("Setup was stopped. Downloaded files were kept; trying again continues from there.", Field<Label>(form, "message").Text);
            Assert.Equal(1, form.ExitCode);
        }
        finally { Environment.SetEnvironmentVariable("LINESMITH_SETUP_AUTOSTART", null); }
    }

    [Fact]
    public void PingGetsBaseVersionAndEventOnceAndNoneWhenTurnedOff()
    {
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("LINESMITH_NO_PING", null);
        Environment.SetEnvironmentVariable("LINESMITH_PING_BASE", "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port + "/setup/");
        try
        {
            // "4.0 Beta" and "Step-Torch!" must arrive as the path segments 4.0beta and
            // step-torch: lowercased, with the space and the "!" removed.
            var sent = Ping.Send("4.0 Beta", "Step-Torch!");
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            {
                Assert.Equal("GET /setup/4.0beta/step-torch HTTP/1.1", reader.ReadLine());
                // The 204 reply completes the request, and the returned handle must then be set
                // within 8 s.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(answer, 0, answer.Length);
                Assert.True(sent.WaitOne(8000));
            }
            // A repeated event and any event with LINESMITH_NO_PING=1 come back set, with no request.
            Assert.True(Ping.Send("4.0 Beta", "step-torch").WaitOne(0));
            Environment.SetEnvironmentVariable("LINESMITH_NO_PING", "1");
            Assert.True(Ping.Send("4.0 Beta", "done").WaitOne(0));
            // The 300 ms pause gives any unwanted request time to connect before Pending is
            // checked.
            System.Threading.Thread.Sleep(300);
            Assert.False(listener.Pending());
        }
        finally
        {
            // LINESMITH_NO_PING stays "1", the same state the constructor sets for each test.
            listener.Stop();
            Environment.SetEnvironmentVariable("LINESMITH_PING_BASE", null);
        }
    }
}
