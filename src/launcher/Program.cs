/*
 * Runs a bundled Python script under a named mutex so only one instance runs at a time. A later
 * start finds the running instance's loopback URL in instance.json and opens it in an Edge app
 * window, or hands the URL to Process.Start when Edge is absent. Started as "--apply-update setup
 * appDir [log]", it instead waits for the mutex to come free, ends processes running from appDir,
 * runs setup silently, records the result and restarts the installed executable. Data and logs
 * live in KINO_DATA or in a BuildInfo.Name folder under local application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Starts the packaged pythonw.exe runtime without a console window and waits
/// for it. A second start opens the running instance's local page in an app
/// window instead.
/// </summary>
internal static class Program
{
    private static string AppDir
    {
        get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); }
    }

    private static string DataDir
    {
        get
        {
            // A non-empty KINO_DATA wins; an empty value counts as unset.
            string overridePath = Environment.GetEnvironmentVariable("KINO_DATA");
            if (!string.IsNullOrEmpty(overridePath)) return overridePath;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                BuildInfo.Name);
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // With fewer than three arguments, --apply-update falls through to a normal start; a
            // fourth argument is the installer's log path.
            if (args.Length >= 3 && args[0] == "--apply-update")
            {
                return ApplyUpdate(args[1], args[2], args.Length > 3 ? args[3] : null);
            }
            return Start();
        }
        catch (Exception ex)
        {
            Log("error: " + ex);
            // Exit codes: 1 for an uncaught exception, 2 when runtime files are missing, 3 for a
            // failed update, otherwise the Python process's own code.
            return 1;
        }
    }

    private static int Start()
    {
        bool created;
        // created is false whenever the name already exists, which is taken as another instance
        // running; the mutex stays held for the runtime's whole lifetime.
        using (Mutex single = new Mutex(true, "Local\\" + BuildInfo.AppId + ".app", out created))
        {
            if (!created)
            {
                ShowRunning();                     // hand the window role to the running instance
                return 0;
            }
            string runtimePython = Path.Combine(AppDir, "runtime", "pythonw.exe");
            string script = Path.Combine(AppDir, "app", "launcher.py");
            if (!File.Exists(runtimePython) || !File.Exists(script))
            {
                Log("missing " + runtimePython + " or " + script);
                return 2;
            }
            // The script path is quoted so install directories containing spaces still parse as
            // one argument.
            ProcessStartInfo info = new ProcessStartInfo(runtimePython, Quote(script));
            info.WorkingDirectory = AppDir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            try
            {
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            finally
            {
                // Released on every exit from the wait, so ApplyUpdate's WaitOne finds it free
                // rather than abandoned.
                single.ReleaseMutex();
            }
        }
    }

    private static void ShowRunning()
    {
        string dryRun = Environment.GetEnvironmentVariable("KINO_WINDOW_DRYRUN");
        // KINO_NO_WINDOW=1 suppresses the window unless a dry-run output path is also set.
        if (Environment.GetEnvironmentVariable("KINO_NO_WINDOW") == "1"
            && string.IsNullOrEmpty(dryRun)) return;
        string url = null;
        // Up to 40 tries with 250 ms sleeps, about 10 seconds plus request timeouts, while the
        // running instance publishes its address.
        for (int i = 0; i < 40 && url == null; i++)
        {
            try
            {
                string text = File.ReadAllText(Path.Combine(DataDir, "instance.json"));
                Match match = Regex.Match(text, "\"url\"\\s*:\\s*\"(http://127\\.0\\.0\\.1:\\d+/)\"");
                if (match.Success && Answers(match.Groups[1].Value + "api/status"))
                {
                    url = match.Groups[1].Value;
                }
            }
            catch (Exception) { }
            if (url == null) Thread.Sleep(250);
        }
        if (url == null) return;

        string edge = FindEdge();
        // The app window gets its own browser profile folder inside the data directory.
        string profile = Path.Combine(DataDir, "window");
        string args = "--app=" + url
            + " --user-data-dir=" + Quote(profile)
            + " " + BuildInfo.WindowFlags;
        if (!string.IsNullOrEmpty(dryRun))
        {
            // Verification hook only: the command is written out, never run.
            File.WriteAllText(dryRun, (edge ?? "msedge.exe") + " " + args);
            return;
        }
        if (edge != null)
        {
            ProcessStartInfo info = new ProcessStartInfo(edge, args);
            info.UseShellExecute = false;
            Process.Start(info);
        }
        else
        {
            Process.Start(url);
        }
    }

    private static bool Answers(string url)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // A 1.5 second timeout; any exception or non-200 status counts as not answering.
            request.Timeout = 1500;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return response.StatusCode == HttpStatusCode.OK;
            }
        }
        catch (Exception) { return false; }
    }

    private static string FindEdge()
    {
        // Checked in order, and the first existing path wins; null means Edge was not found.
        string[] candidates = {
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"),
            Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Microsoft\Edge\Application\msedge.exe")
        };
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Waits for the application to close, runs the setup program silently over
    /// the install directory and starts the application again.
    /// </summary>
    private static int ApplyUpdate(string setup, string appDir, string log)
    {
        string exe = Path.Combine(appDir, BuildInfo.Name + ".exe");
        // Up to 120 polls at 250 ms, about 30 seconds; if the mutex never frees, the loop simply
        // ends and the install proceeds anyway.
        for (int i = 0; i < 120; i++)
        {
            bool acquired;
            // Opened unowned so the probe takes the mutex only when WaitOne succeeds.
            using (Mutex single = new Mutex(false, "Local\\" + BuildInfo.AppId + ".app"))
            {
                try
                {
                    acquired = single.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    acquired = true;                   // the app exited uncleanly, which releases it
                }
                // Released at once because only the probe result matters.
                if (acquired) single.ReleaseMutex();
            }
            if (acquired)
            {
                Log("update: the app has closed");
                break;
            }
            Thread.Sleep(250);
        }
        Thread.Sleep(500);                             // let the last file handles drop

        EndLeftovers(appDir);
        // Stays -1 if setup cannot be started, which makes the method return 3.
        int exit = -1;
        try
        {
            string arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS "
                + "/CURRENTUSER /DIR=" + Quote(appDir.TrimEnd('\\'));
            if (!string.IsNullOrEmpty(log)) arguments += " /LOG=" + Quote(log);
            ProcessStartInfo info = new ProcessStartInfo(setup, arguments);
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                exit = process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            Log("update: " + ex.Message);
        }

        try
        {
            // Records exit code, UTC time and setup file name; a failed write, such as a missing
            // updates folder, is ignored.
            File.WriteAllText(Path.Combine(DataDir, "updates", "last-install.txt"),
                exit + " " + DateTime.UtcNow.ToString("o") + " " + Path.GetFileName(setup));
        }
        catch (Exception) { }

        // The application is restarted whenever its executable exists, even after a failed
        // install.
        if (File.Exists(exe))
        {
            ProcessStartInfo info = new ProcessStartInfo(exe);
            info.WorkingDirectory = appDir;
            info.UseShellExecute = false;
            Process.Start(info);
        }
        return exit == 0 ? 0 : 3;
    }

    /// <summary>
    /// Processes that belong to the install directory but are not the application
    /// itself, so they keep the directory locked. End them before replacing it.
    /// </summary>
    private static void EndLeftovers(string appDir)
    {
        // The trailing separator keeps the prefix match from catching sibling folders such as
        // "App2" beside "App".
        string root = Path.GetFullPath(appDir).TrimEnd('\\') + "\\";
        // Excluded so the updater never ends itself.
        int self = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == self) continue;
                // Reading MainModule can throw for inaccessible processes; the catch skips them.
                string path = process.MainModule.FileName;
                if (path == null || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                Log("update: ending " + Path.GetFileName(path) + " (" + process.Id + ") before the install");
                process.Kill();
                process.WaitForExit(5000);
            }
            catch (Exception) { }
            finally { process.Dispose(); }
        }
    }

    /// <summary>
    /// Wraps the value in double quotes as it is, with no escaping.
    /// </summary>
    private static string Quote(string s) { return "\"" + s + "\""; }

    /// <summary>
    /// Appends local-time lines; any failure is swallowed so logging never stops a start or an
    /// update.
    /// </summary>
    private static void Log(string s)
    {
        try
        {
            // Created here because the log may be the first write to the data folder.
            Directory.CreateDirectory(DataDir);
            File.AppendAllText(Path.Combine(DataDir, "launcher.log"),
                DateTime.Now.ToString("s") + " " + s + Environment.NewLine);
        }
        catch (Exception) { }
    }
}
