/*
 * Starts a runtime process for a script and gives the updater a way to ask it to exit and wait for
 * that. RuntimeUpdateBridge creates a uniquely named event and hands its name and this process id
 * to the runtime's start info. Setting the event asks the runtime to exit, and the bridge then
 * polls until the process is gone. UpdaterRuntime holds such operations as delegates and runs
 * Release once on dispose. BackgroundUpdateServices gathers the delegates for the update steps,
 * plus retry options.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class UpdaterRuntime : IDisposable {
    internal Func<bool> IsAlive;
    internal Func<CancellationToken, Task<bool>> RequestExitAsync;
    internal Action Release;
    bool disposed;
    /// <summary>
    /// Release runs at most once; later Dispose calls do nothing.
    /// </summary>
    public void Dispose() {
        if (!disposed) {
            disposed = true;
            if (Release != null) Release();
        }
    }
}

internal sealed class RuntimeUpdateBridge : IDisposable {
    readonly EventWaitHandle exitEvent;
    readonly Process process;
    bool disposed;
    internal RuntimeUpdateBridge(string runtime, string script, string root) {
        string name = null;
        try {
            // Retries with a fresh random 32-byte name until this call creates the event, so an
            // event that already exists under that name is never reused.
            while (true) {
                byte[] random = new byte[32];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                name = @"Local\Iris.UpdateExit." + BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                bool created;
                EventWaitHandle candidate = new EventWaitHandle(false, EventResetMode.AutoReset, name, out created);
                if (created) { exitEvent = candidate; break; }
                candidate.Dispose();
            }
        } catch (Exception) { }
        try {
            ProcessStartInfo info = exitEvent == null
                ? new ProcessStartInfo(runtime, IrisLauncher.Quote(script)) { WorkingDirectory = root, UseShellExecute = false }
                : IrisLauncher.BackgroundRuntimeStartInfo(runtime, script, root, name, Process.GetCurrentProcess().Id);
            if (exitEvent == null) {
                // The environment starts as a copy of this process's, so these are removed to
                // avoid passing the runtime a stale event name or pid.
                info.EnvironmentVariables.Remove("IRIS_UPDATER_EVENT");
                info.EnvironmentVariables.Remove("IRIS_UPDATER_PID");
            }
            process = Process.Start(info);
            if (process == null) throw new IOException("Runtime did not start");
            IntPtr started = process.Handle;
        } catch {
            // The constructor is throwing, so Dispose can't be reached and the event must be
            // released here.
            if (exitEvent != null) exitEvent.Dispose();
            throw;
        }
    }
    internal bool Ready { get { return exitEvent != null; } }
    internal bool IsAlive {
        get {
            // HasExited throws InvalidOperationException when no process is associated, which
            // counts as not alive.
            try { return !disposed && !process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
    }
    internal async Task<bool> RequestExitAsync(CancellationToken token) {
        if (exitEvent == null) return false;
        using (CancellationTokenSource limited = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            // Adds a 10-second limit on top of the caller's token.
            limited.CancelAfter(TimeSpan.FromSeconds(10));
            try {
                token.ThrowIfCancellationRequested();
                exitEvent.Set();
                while (true) {
                    limited.Token.ThrowIfCancellationRequested();
                    // Success needs both this process gone and IrisLauncher.IsRunning false;
                    // checked every 100 ms.
                    if (!IsAlive && !IrisLauncher.IsRunning()) return true;
                    await Task.Delay(100, limited.Token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) {
                // Rethrows only for caller cancellation; the 10-second timeout alone returns
                // false.
                token.ThrowIfCancellationRequested();
                return false;
            } finally { if (!disposed && IsAlive) exitEvent.Reset(); }
        }
    }
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        if (exitEvent != null) exitEvent.Dispose();
        process.Dispose();
    }
}

internal sealed class BackgroundUpdateServices {
    internal Func<UpdaterRuntime> StartRuntime;
    internal Func<CancellationToken, Task<UpdateCheckResult>> Check;
    internal Func<UpdateInfo, bool> Confirm;
    internal Func<UpdateInfo, CancellationToken, Task<string>> Download;
    internal Func<bool> InstallReady;
    internal Action<UpdateInfo, string> Install;
    internal Action<UpdateCheckResult> Notify;
    internal Action<string> ApplyFailure;
    internal bool ShowNotices = true;
    internal UpdateRetryOptions Options = new UpdateRetryOptions();
}
