/*
 * Runs Linesmith.exe as a separate mono process and checks its exit codes, its standard output and
 * the files it leaves behind. AppCopy builds a throwaway app folder from the test output
 * directory. Run starts the program with extra environment pairs and waits up to a minute for it.
 * Result asks for an unattended setup whose outcome the program writes to result.json. The
 * assembly attribute makes the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs as a user runs them: Linesmith.exe under Mono, each in a fresh copy of the built app
// folder, with the stand-ins of stubs/ that the README's test command puts on PATH.
public class JobTests
{
    static string AppCopy()
    {
        // The GUID in "N" form (32 hex digits, no dashes) gives each call its own folder, so tests
        // never see each other's files.
        string dir = Path.Combine(Path.GetTempPath(), "linesmith-" + Guid.NewGuid().ToString("N"));
        foreach (string file in new[] { "Linesmith.exe", "run.py", "windows/install.ps1", "ceviri_v4/__init__.py" })
        {
            // Subfolders such as windows/ and ceviri_v4/ must exist before copying, because
            // File.Copy does not create folders and throws if the target file already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
        }
        return dir;
    }

    static int Run(string dir, out string output, string[] env, params string[] args)
    {
        // The exe path and each argument go in double quotes, and inner quotes become \", so say
        // "hi" is passed as "say \"hi\"" and reaches the app as one argument.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Linesmith.exe") + "\"" +
            string.Concat(args.Select(a => " \"" + a.Replace("\"", "\\\"") + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true };
        // The caller's pairs are applied after this line, so they could replace it.
        psi.EnvironmentVariables["LINESMITH_NO_PING"] = "1";
        // env is read as flat name/value pairs: even indexes are names, odd ones values, and an
        // odd-length array throws at env[i + 1].
        for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
        using (Process process = Process.Start(psi))
        {
            // After 60000 ms the process is killed and the test fails rather than hanging the run.
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail("Linesmith.exe did not close"); }
            output = process.StandardOutput.ReadToEnd();
            return process.ExitCode;
        }
    }

    static string Result(string dir, string lang, out int code)
    {
        string output, record = Path.Combine(dir, "result.json");
        // LINESMITH_SETUP_AUTOSTART carries the record path. LANG selects the language: the tests
        // expect English text for "C" and Turkish for tr_TR.UTF-8.
        code = Run(dir, out output, new[] { "LINESMITH_SETUP_AUTOSTART", record, "LANG", lang });
        return File.ReadAllText(record);
    }

    [Fact]
    public void InstallRunsUnattendedAndLeavesTheAppReady()
    {
        string dir = AppCopy();
        int code;
        Assert.Equal("{\"exit\": 0, \"message\": \"Setup complete. The app will run on the CPU.\"}", Result(dir, "C", out code));
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(dir, "install-report.json")));
        Assert.True(File.Exists(Path.Combine(dir, ".venv/Scripts/pythonw.exe")));
    }

    [Fact]
    public void FailedInstallShowsTheInstallersReasonInTurkish()
    {
        string dir = AppCopy();
        // A plain file named .venv sits where the environment folder belongs, so the installer's
        // Python step cannot succeed.
        File.WriteAllText(Path.Combine(dir, ".venv"), "");
        int code;
        string result = Result(dir, "tr_TR.UTF-8", out code);
        Assert.Equal(1, code);
        Assert.StartsWith("{\"exit\": 1, \"message\": \"Kurulum tamamlanamadı: Python ortamı kurulamadı (çıkış 1) Ayrıntılı kayıt: ", result);
    }

    [Fact]
    public void InstalledAppStartsRunPyWithEachArgumentWhole()
    {
        string dir = AppCopy(), output;
        // The report file plus a pythonw.exe linked to python3 make the folder look installed, so
        // the app goes straight to run.py.
        File.WriteAllText(Path.Combine(dir, "install-report.json"), "{}");
        Directory.CreateDirectory(Path.Combine(dir, ".venv/Scripts"));
        Process.Start("ln", "-s /usr/bin/python3 \"" + Path.Combine(dir, ".venv/Scripts/pythonw.exe") + "\"").WaitForExit();
        // Each argument is expected on its own line of output, which shows that spaces and quotes
        // survived intact.
        Assert.Equal(0, Run(dir, out output, new string[0], "two words", "say \"hi\""));
        Assert.Equal("two words\nsay \"hi\"\n", output);
        // --setup opens setup instead: the scan's plan closes it (a failed scan leaves it open) and
        // run.py prints nothing.
        Assert.Equal(1, Run(dir, out output, new[] { "LINESMITH_SETUP_AUTOCLOSE", "1" }, "--setup"));
        Assert.Equal("", output);
    }

    [Fact]
    public void ScreenshotModeSavesFourScreensAndRunsNoInstaller()
    {
        string dir = AppCopy(), output;
        // This replacement installer would leave a marker file if it ever ran.
        File.WriteAllText(Path.Combine(dir, "windows/install.ps1"), "New-Item \"$PSScriptRoot/../installer-ran\"");
        Assert.Equal(0, Run(dir, out output, new[] { "LINESMITH_SETUP_SCREENSHOT", Path.Combine(dir, "shot") }));
        // The screenshot files are named from the given prefix: shot-1.png through shot-4.png.
        for (int i = 1; i <= 4; i++) Assert.True(File.Exists(Path.Combine(dir, "shot-" + i + ".png")));
        Assert.False(File.Exists(Path.Combine(dir, "installer-ran")));
    }
}
