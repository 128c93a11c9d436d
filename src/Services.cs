/*
 * Keeps a background camera helper running and up to date, writing everything it does to one
 * shared log. A supervised child executable is started in a loop and bound to a job object. Its
 * stderr lines become state and activity events, and it is restarted after each exit until five
 * quick failures in a row. Update checks run through WinSparkle only after an embedded feed URL
 * and key pass validation, are throttled by a small policy object, and end in an installer launch
 * only when its file version is newer. Runner.StopAsync and both Dispose methods are the shutdown
 * path, and all failures are reported through Logs.Write rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Prinora;

static class Logs
{
    /// <summary>
    /// Serializes writers so that size check, rotation and append happen as one step across
    /// threads.
    /// </summary>
    static readonly object Gate = new();
    public static string Latest { get; private set; } = "Starting Camera Helper…";
    public static readonly string Folder = Path.Combine(Preferences.Folder, "Logs");
    public static void Write(string line)
    {
        lock (Gate)
        {
            // Latest is updated before any disk work, so it reflects the line even when the file
            // write fails.
            Latest = line;
            try
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, "companion.log");
                // Once the log exceeds 1,048,576 bytes it is moved to companion.log.1, overwriting
                // any earlier copy, so at most two files exist at a time.
                if (File.Exists(path) && new FileInfo(path).Length > 1_048_576) File.Move(path, path + ".1", true);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {line}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
    }
}
static class StartupRegistration
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "BraroRia";
    public static bool Enabled
    {
        get
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
            using var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
            var state = approved?.GetValue(Name) as byte[];
            // Reports enabled only when the Run value is a string and the approval entry is
            // missing, empty, or has a first byte other than 3 or 7.
            return run?.GetValue(Name) is string && (state is not { Length: > 0 } || (state[0] != 3 && state[0] != 7));
        }
    }
    public static void Set(bool enabled)
    {
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
        // The path is quoted so folders containing spaces still launch; --background is passed on
        // every automatic start.
        if (enabled) k.SetValue(Name, "\"" + Environment.ProcessPath + "\" --background");
        else k.DeleteValue(Name, false);
    }
}
sealed class Runner : IDisposable
{
    Process? process;
    bool stopping;
    /// <summary>
    /// Incremented for every launch and again by StopAsync; output handlers compare against it to
    /// drop lines from a run that is no longer current.
    /// </summary>
    long epoch;
    nint job;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint CreateJobObject(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(nint job, int infoClass, nint info, uint length);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(nint job, nint process);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    public event Action<string, long>? StateChanged;
    public event Action? WebActivity;
    public Runner()
    {
        // A failed job creation and a failed limit setup are both reported by the Win32Exception
        // below, so the constructor throws instead of returning a Runner without a usable job.
        job = CreateJobObject(nint.Zero, null);
        var info = Marshal.AllocHGlobal(144);
        try
        {
            // The whole 144-byte buffer is zeroed first so that only the single field written next
            // is non-zero.
            Marshal.Copy(new byte[144], 0, info, 144);
            Marshal.WriteInt32(info, 16, 0x00002000);
            if (job == nint.Zero || !SetInformationJobObject(job, 9, info, 144)) throw new System.ComponentModel.Win32Exception();
        }
        finally { Marshal.FreeHGlobal(info); }
    }
    public async Task RunAsync()
    {
        int failures = 0;
        while (!stopping)
        {
            // Each handler below captures thisEpoch, which is what lets StopAsync or a newer run
            // silence it.
            var thisEpoch = ++epoch;
            var started = DateTime.UtcNow;
            try
            {
                var p = new Process { StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrinoraCameraRunner.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
                process = p;
                p.ErrorDataReceived += (_, e) => {
                    if (e.Data == null) return;
                    // The activity marker is forwarded but not logged, unlike every other stderr
                    // line.
                    if (e.Data == "PRINORA_WEB_ACTIVITY") { if (!stopping && thisEpoch == epoch) WebActivity?.Invoke(); return; }
                    Logs.Write(e.Data);
                    var parts = e.Data.Split(' ');
                    // State lines have exactly three space-separated parts and a numeric sequence.
                    // The key puts the run number in the high 32 bits, so run 2 with sequence 5
                    // yields 8589934597 and is greater than any key from run 1.
                    if (!stopping && thisEpoch == epoch && parts.Length == 3 && parts[0] == "PRINORA_STATE" && long.TryParse(parts[1], out var seq)) StateChanged?.Invoke(parts[2], (thisEpoch << 32) + seq);
                };
                p.OutputDataReceived += (_, e) => { if (e.Data != null) Logs.Write(e.Data); };
                p.Start();
                // Assignment happens right after Start. If it fails the process tree is killed and
                // the run counts as a failure through the catch below.
                if (!AssignProcessToJobObject(job, p.Handle)) { p.Kill(true); throw new System.ComponentModel.Win32Exception(); }
                // The parameterless WaitForExit also waits for the redirected streams to drain, so
                // the last output lines are handled before the exit code is logged.
                p.BeginOutputReadLine(); p.BeginErrorReadLine(); await p.WaitForExitAsync(); p.WaitForExit(); Logs.Write($"Runner exited: {p.ExitCode}"); p.Dispose(); process = null;
            }
            catch (Exception ex) { Logs.Write("Runner unavailable: " + ex.Message); process?.Dispose(); process = null; }
            if (stopping) break;
            // Sequence 0 under the current run number marks the runner as gone for that run.
            StateChanged?.Invoke("runnerUnavailable", thisEpoch << 32);
            // A run that lasted over a minute resets the count to 1. Five runs of ten seconds each
            // give 1, 2, 3, 4, 5 and end the loop without a final delay.
            failures = DateTime.UtcNow - started > TimeSpan.FromMinutes(1) ? 1 : failures + 1;
            if (failures >= 5) { Logs.Write("Repeated runner failures; restart the Camera Helper."); break; }
            await Task.Delay(2000);
        }
    }
    /// <summary>
    /// Exceptions from a closed or exited process are logged rather than thrown, and nothing is
    /// sent when no runner is active.
    /// </summary>
    public void Reapply() { try { process?.StandardInput.WriteLine("reapply"); process?.StandardInput.Flush(); } catch (Exception ex) { Logs.Write(ex.Message); } }
    public async Task StopAsync()
    {
        stopping = true;
        // Bumping the epoch makes late lines from the current runner fail the handlers' epoch
        // check.
        unchecked { epoch++; }
        var p = process;
        if (p == null) return;
        // WaitAsync throws after three seconds, which lands in the catch and kills the whole
        // process tree.
        try { p.StandardInput.WriteLine("quit"); p.StandardInput.Close(); await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); }
        catch { try { if (!p.HasExited) p.Kill(true); } catch { } }
    }
    public void Dispose()
    {
        stopping = true;
        // The handle is cleared after closing so a second Dispose does nothing.
        if (job != nint.Zero) { CloseHandle(job); job = nint.Zero; }
    }
}
sealed class UpdatePolicy
{
    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    DateTimeOffset? lastCheck; bool busy; internal bool Sleeping;
    internal bool TryBegin(DateTimeOffset now, bool userInitiated)
    {
        // lastCheck is recorded when a check starts. With a check at hour 0, an automatic request
        // at hour 5 is refused and one at hour 6 is allowed. A user request skips the interval but
        // is still refused while asleep or busy.
        if (!Sleeping && !busy && (userInitiated || lastCheck is not { } last || now - last >= CheckInterval)) { lastCheck = now; busy = true; return true; }
        return false;
    }
    /// <summary>
    /// Called through the error, not-found, cancelled and dismissed callbacks so the next check can
    /// begin.
    /// </summary>
    internal void Finish() => busy = false;
}
sealed class Updater : IDisposable
{
    const string Dll = "WinSparkle.dll";
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] static extern void win_sparkle_set_app_details(string company, string app, string version);
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)] static extern void win_sparkle_set_app_build_version(string version);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_appcast_url([MarshalAs(UnmanagedType.LPUTF8Str)] string url);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int win_sparkle_set_eddsa_public_key([MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_automatic_check_for_updates(int enabled);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_did_not_find_update_callback(Notify callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_update_cancelled_callback(Notify callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_can_shutdown_callback(CanShutdown callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_shutdown_request_callback(Notify callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_error_callback(Notify callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_user_run_installer_callback(RunInstaller callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_registry_path([MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_set_update_dismissed_callback(Notify callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_init();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_check_update_with_ui();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_check_update_without_ui();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void win_sparkle_cleanup();
    internal static string Version => typeof(Updater).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// False until the constructor finishes all native setup, and false again after Dispose.
    /// </summary>
    internal bool Available => initialized && Volatile.Read(ref disposed) == 0;
    volatile bool launched;
    bool initialized;
    int disposed;
    /// <summary>
    /// Callbacks are held in fields so the delegates stay alive as long as native code holds
    /// pointers to them.
    /// </summary>
    readonly Notify shutdown;
    readonly Notify error;
    readonly CanShutdown canShutdown;
    readonly RunInstaller install;
    readonly Notify finished;
    readonly UpdatePolicy policy = new();
    internal Updater(Action requestShutdown, Func<bool> canExit, Action<Action> dispatch)
    {
        // Shutdown requests are acted on only after an installer has been started by this
        // instance.
        shutdown = () => { if (launched) { try { requestShutdown(); } catch (Exception ex) { Logs.Write(ex.Message); } } };
        error = () => dispatch(() => { policy.Finish(); Logs.Write("Update check/download failed. Existing installation remains active."); });
        finished = () => dispatch(policy.Finish);
        // Any exception from canExit answers 0 rather than escaping into native code.
        canShutdown = () => { try { return canExit() ? 1 : 0; } catch { return 0; } };
        install = path =>
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(path);
                var version = new System.Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart).ToString();
                // The downloaded file's own version must beat the running version, so a validly
                // signed but older installer is still refused.
                if (!IsNewerInstaller(version, Version)) throw new InvalidDataException("Refusing an older or same-version installer.");
                var start = new ProcessStartInfo(path) { UseShellExecute = true, Arguments = "/SILENT /SP- /NORESTART /RELIOUPDATE=1" };
                // Returns 1 once the installer is running and -1 on any failure. Setting launched
                // also blocks further checks.
                using (Process.Start(start) ?? throw new IOException("Could not start update installer.")) { } launched = true; Logs.Write("User-approved, verified update installer started."); return 1;
            }
            catch (Exception ex) { Logs.Write("Update install failed: " + ex.Message); return -1; }
        };
        try
        {
            using var stream = typeof(Updater).Assembly.GetManifestResourceStream("Prinora.Updates.json") ?? throw new InvalidDataException("Missing updater configuration.");
            using var doc = System.Text.Json.JsonDocument.Parse(stream);
            var feed = doc.RootElement.GetProperty("feedUrl").GetString() ?? ""; var key = doc.RootElement.GetProperty("publicKey").GetString() ?? "";
            // Only an absolute https URL without user info is accepted. A missing or invalid key
            // makes Convert.FromBase64String throw, and the outer catch turns that into Updater
            // unavailable.
            if (!Uri.TryCreate(feed, UriKind.Absolute, out var feedUri) || feedUri.Scheme != "https" || !string.IsNullOrEmpty(feedUri.UserInfo)) throw new InvalidDataException("Updates require an HTTPS feed.");
            if (Convert.FromBase64String(key).Length != 32) throw new InvalidDataException("Missing update verification key.");
            // The library is loaded from the application folder by full path before any of its
            // functions are called.
            NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, Dll));
            win_sparkle_set_registry_path("Software\\Prinora Labs\\BraroRia\\WinSparkle");
            win_sparkle_set_app_details("Prinora Labs s.r.l.", "Prinora Camera Helper", Version);
            win_sparkle_set_app_build_version(typeof(Updater).Assembly.GetName().Version!.ToString());
            win_sparkle_set_appcast_url(feed);
            if (win_sparkle_set_eddsa_public_key(key) != 1) throw new InvalidDataException("Invalid update verification key.");
            win_sparkle_set_error_callback(error); win_sparkle_set_can_shutdown_callback(canShutdown); win_sparkle_set_shutdown_request_callback(shutdown);
            win_sparkle_set_user_run_installer_callback(install); win_sparkle_set_did_not_find_update_callback(finished); win_sparkle_set_update_cancelled_callback(finished); win_sparkle_set_update_dismissed_callback(finished);
            // Automatic checks are switched off so that every check goes through Check and the
            // policy. initialized is set only after init returns.
            win_sparkle_set_automatic_check_for_updates(0); win_sparkle_init(); initialized = true;
            Logs.Write("WinSparkle initialized (approval required before download): " + feed); Check(false);
        }
        catch (Exception ex) { Logs.Write("Updater unavailable: " + ex.Message); }
    }
    internal static bool IsNewerInstaller(string candidate, string current)
    {
        if (!System.Version.TryParse(candidate, out var next) || !System.Version.TryParse(current, out var installed)) return false;
        return new System.Version(next.Major, next.Minor, Math.Max(0, next.Build), Math.Max(0, next.Revision)) > new System.Version(installed.Major, installed.Minor, Math.Max(0, installed.Build), Math.Max(0, installed.Revision));
    }
    internal void WebActivity() => Check(false);
    internal void PowerChanged(bool suspended) => policy.Sleeping = suspended;
    internal void Check(bool userInitiated = true)
    {
        // Nothing happens if setup failed, after disposal, or once an installer has launched.
        if (!Available || launched || !policy.TryBegin(DateTimeOffset.UtcNow, userInitiated)) return;
        if (userInitiated) win_sparkle_check_update_with_ui(); else win_sparkle_check_update_without_ui();
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The KeepAlive calls keep every callback delegate reachable until cleanup has returned.
        if (initialized) win_sparkle_cleanup(); GC.KeepAlive(shutdown); GC.KeepAlive(error); GC.KeepAlive(canShutdown); GC.KeepAlive(install); GC.KeepAlive(finished);
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Notify();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CanShutdown();
    /// <summary>
    /// The installer path arrives from native code as a wide string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int RunInstaller([MarshalAs(UnmanagedType.LPWStr)] string path);
}
