/*
 * Starts the built program in its probe modes the way a user does (mono LiveAssistant.exe MODE in
 * a fresh folder, under the Xvfb display the test command provides) and reads its exit code and
 * .cowork-temp/run.log.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

// 每个测试都起真浏览器：一个一个跑
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TikTokLiveAssistant.Tests;

public sealed class ProgramModeTests
{
    [Fact]
    public void Smoke_RunsEveryProbe_AndLeavesNoBrowserBehind()
    {
        // Start is given no folder, so each run gets a new GUID-named temp folder and the program
        // starts with nothing left from earlier runs.
        var run = ProgramRun.Start("smoke");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("OK awaitPromise=42", run.Log);
        Assert.Contains("OK cookie roundtrip 0 -> ", run.Log);
        Assert.Contains("OK isLoggedIn=False", run.Log);
        Assert.Contains("OK grabber null=True", run.Log);
        // The check runs after the program has exited, so any process whose command line still
        // contains the run folder outlived it and fails the test. An empty list passes.
        Assert.Empty(ProgramRun.ProcessesMentioning(run.Folder));
    }
}

/// <summary>一次 `mono LiveAssistant.exe …` 运行。</summary>
public sealed class ProgramRun
{
    public string Folder { get; private set; } = "";
    public int ExitCode { get; private set; }
    public string Log { get; private set; } = "";

    /// <summary>
    /// A null folder becomes a fresh temp folder. Each env entry is written over the inherited
    /// environment, so it replaces any variable of the same name.
    /// </summary>
    public static ProgramRun Start(string args, string? folder = null, IDictionary<string, string>? env = null)
    {
        var run = new ProgramRun { Folder = folder ?? Path.Combine(Path.GetTempPath(), "la-run-" + Guid.NewGuid().ToString("N")) };
        Directory.CreateDirectory(run.Folder);
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveAssistant.exe");
        // The exe path is quoted so a base directory with spaces stays one argument. The args
        // string is appended as is, so a mode and its parameters are split on spaces.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            WorkingDirectory = run.Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        // The handlers throw every line away, but reading both pipes asynchronously keeps them
        // drained, so a chatty child cannot block on a full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // After 180 seconds the process is killed and the test fails with the mode named in the
        // message.
        if (!p.WaitForExit(180_000)) { p.Kill(); throw new TimeoutException("program did not exit: " + args); }
        // The untimed wait is needed after the timed one, because only it waits for the
        // asynchronous output reads to finish.
        p.WaitForExit();
        run.ExitCode = p.ExitCode;
        var log = Path.Combine(run.Folder, ".cowork-temp", "run.log");
        // A missing log reads as an empty string, so the Contains checks fail with a message
        // instead of a file error.
        run.Log = File.Exists(log) ? File.ReadAllText(log) : "";
        return run;
    }

    /// <summary>命令行里提到这个目录的进程（浏览器的 --user-data-dir 在其下）。</summary>
    public static List<string> ProcessesMentioning(string folder) =>
        Directory.GetDirectories("/proc").Select(d =>
        {
            // A process can exit between the listing and the read, and entries under /proc that
            // are not processes have no cmdline. Both throw, become "", and are filtered out. Null
            // separators become spaces so the folder path can be matched.
            try { return File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' '); }
            catch { return ""; }
        }).Where(c => c.Contains(folder)).ToList();
}
