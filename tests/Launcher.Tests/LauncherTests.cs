/*
 * Runs the launcher executable as separate processes against a per-test install folder and data
 * folder, then checks what the processes leave behind: exit codes, log lines, instance.json and
 * dry-run window commands. Launch starts a launcher with KINO_DATA set, WaitForInstance polls for
 * the app's instance.json and records its pid, and Stop sends it a signal. Dispose stops every
 * recorded app before waiting on the launchers and deleting both folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Runs the built Jaldalin.exe as its users do, as a process, from a temporary
/// install folder holding the stand-ins of stubs/, with KINO_DATA in a temporary folder.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The trailing slash is trimmed so that GetDirectoryName in Exe yields the build folder's
    /// parent and not the build folder itself.
    /// </summary>
    private static readonly string BuildDir = AppContext.BaseDirectory.TrimEnd('/');
    /// <summary>
    /// Five ".." steps climb from the build output folder to the repository root.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(BuildDir, "../../../../../stubs"));
    /// <summary>
    /// The folder name above the build folder (the build configuration) is reused to find the
    /// launcher's own net48 output.
    /// </summary>
    private static readonly string Exe = Path.Combine(Stubs, "../src/launcher/bin",
        Path.GetFileName(Path.GetDirectoryName(BuildDir)), "net48/Jaldalin.exe");
    private static readonly string[] Mono = { "mono" };
    /// <summary>
    /// Running under dotnet needs an explicit runtimeconfig, since the launcher targets net48.
    /// </summary>
    private static readonly string[] DotNet =
        { "dotnet", "exec", "--runtimeconfig", Path.Combine(Stubs, "Jaldalin.runtimeconfig.json") };

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets fresh folders.
    /// </summary>
    private readonly string install = Directory.CreateTempSubdirectory("jaldalin-app").FullName;
    private readonly string data = Directory.CreateTempSubdirectory("jaldalin-data").FullName;
    private readonly List<Process> launchers = new List<Process>();
    private readonly List<int> apps = new List<int>();

    public LauncherTests()
    {
        File.Copy(Exe, Path.Combine(install, "Jaldalin.exe"));
        foreach (string stub in new[] { "runtime/pythonw.exe", "app/launcher.py" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install, stub)));
            File.Copy(Path.Combine(Stubs, stub), Path.Combine(install, stub));
        }
    }

    public void Dispose()
    {
        // Apps go first because a launcher stays running until its app stops.
        apps.ForEach(Stop);
        foreach (Process launcher in launchers)
        {
            launcher.WaitForExit(10000);
            launcher.Dispose();
        }
        Directory.Delete(install, true);
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task StartRunsTheAppUntilItStops()
    {
        // Passing null for the dry-run path leaves KINO_WINDOW_DRYRUN unset.
        Process launcher = Launch(Mono, null);
        (string url, int pid) = WaitForInstance();
        using (HttpClient http = new HttpClient())
        {
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "api/status")).StatusCode);
        }
        Stop(pid);
        Assert.True(launcher.WaitForExit(10000));
        Assert.Equal(0, launcher.ExitCode);
    }

    [Fact]
    public void StartWithoutTheRuntimeExitsTwoAndLogsWhatIsMissing()
    {
        Directory.Delete(Path.Combine(install, "runtime"), true);
        Process launcher = Launch(Mono, null);
        Assert.True(launcher.WaitForExit(30000));
        Assert.Equal(2, launcher.ExitCode);
        Assert.Contains("missing", File.ReadAllText(Path.Combine(data, "launcher.log")));
    }

    [Fact]
    public void SecondStartOpensTheRunningInstanceInAnAppWindow()
    {
        Launch(DotNet, null);
        string url = WaitForInstance().Url;
        string dryRun = Path.Combine(data, "window.txt");
        Process second = Launch(DotNet, dryRun);
        Assert.True(second.WaitForExit(30000));
        Assert.Equal(0, second.ExitCode);
        string command = File.ReadAllText(dryRun);
        // The trailing space checks that the url ends the argument there.
        Assert.Contains("--app=" + url + " ", command);
        Assert.Contains("--user-data-dir=\"" + Path.Combine(data, "window") + "\"", command);
    }

    [Fact]
    public void SecondStartOpensNothingWhenTheInstanceDoesNotAnswer()
    {
        Launch(DotNet, null);
        WaitForInstance();
        // Binding port 0 and stopping at once yields a port with no listener, so the rewritten url
        // points at nothing.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(Path.Combine(data, "instance.json"), "{\"url\": \"http://127.0.0.1:" + port + "/\"}");
        string dryRun = Path.Combine(data, "window.txt");
        // A launch that waited on the dead url forever would fail here after 60 s.
        Assert.True(Launch(DotNet, dryRun).WaitForExit(60000));
        Assert.False(File.Exists(dryRun));
    }

    [Fact]
    public void UpdateRunsTheSetupAndStartsTheAppAgain()
    {
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        string log = Path.Combine(data, "setup.log");
        // Arguments after the flag are the setup path, the install folder and the setup's log
        // path.
        Process update = Launch(Mono, null, "--apply-update", Path.Combine(Stubs, "setup.sh"), install, log);
        Assert.True(update.WaitForExit(60000));
        Assert.Equal(0, update.ExitCode);
        Assert.Contains("/DIR=" + install + " ", File.ReadAllText(log));
        string last = File.ReadAllText(Path.Combine(data, "updates", "last-install.txt"));
        Assert.StartsWith("0 ", last);
        Assert.EndsWith("setup.sh", last);
        WaitForInstance();
    }

    [Fact]
    public void UpdateWithAMissingSetupExitsThreeAndLogsIt()
    {
        Directory.CreateDirectory(Path.Combine(data, "updates"));
        Process update = Launch(Mono, null, "--apply-update", Path.Combine(data, "no-setup.exe"), install);
        Assert.True(update.WaitForExit(60000));
        Assert.Equal(3, update.ExitCode);
        Assert.StartsWith("-1 ", File.ReadAllText(Path.Combine(data, "updates", "last-install.txt")));
        Assert.Contains(File.ReadAllLines(Path.Combine(data, "launcher.log")),
            line => line.Contains(" update: ") && !line.EndsWith("the app has closed"));
        WaitForInstance();
    }

    /// <summary>Starts the install folder's Jaldalin.exe on the given runtime.</summary>
    private Process Launch(string[] runtime, string dryRun, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(runtime[0]);
        // Any runtime words after the executable go before the launcher path, as dotnet's "exec
        // --runtimeconfig" must.
        foreach (string arg in runtime[1..]) info.ArgumentList.Add(arg);
        info.ArgumentList.Add(Path.Combine(install, "Jaldalin.exe"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        info.Environment["KINO_DATA"] = data;
        if (dryRun != null) info.Environment["KINO_WINDOW_DRYRUN"] = dryRun;
        Process launcher = Process.Start(info);
        launchers.Add(launcher);
        return launcher;
    }

    /// <summary>Waits for the app to write instance.json and returns its url and pid.</summary>
    private (string Url, int Pid) WaitForInstance()
    {
        string path = Path.Combine(data, "instance.json");
        // Polls at most 300 times at 100 ms, about 30 s; if the file never appears, ReadAllText
        // throws and fails the test.
        for (int i = 0; i < 300 && !File.Exists(path); i++) Thread.Sleep(100);
        using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(path)))
        {
            int pid = json.RootElement.GetProperty("pid").GetInt32();
            // Recording the pid lets Dispose stop the app even when an assertion fails first.
            apps.Add(pid);
            return (json.RootElement.GetProperty("url").GetString(), pid);
        }
    }

    /// <summary>Sends SIGTERM to the app, as stopping it does.</summary>
    private static void Stop(int pid)
    {
        // kill with no signal option sends SIGTERM; its exit code is ignored, so stopping an
        // already stopped pid, as the first test and Dispose both do, does not fail.
        using (Process kill = Process.Start("kill", pid.ToString()))
        {
            kill.WaitForExit();
        }
    }
}
