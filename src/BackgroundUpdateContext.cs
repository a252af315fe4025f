/*
 * Runs as a Windows Forms application context that waits for the message loop's first idle moment,
 * checks for an update, and shows a notice when an update is available or the check failed.
 * Accepting the notice downloads the update, checks its size and digest, asks the runtime to exit,
 * and then hands the file to Install before ending the thread. A 250 ms timer stops the context if
 * the runtime dies while no update is being applied. The context shares one cancellation source
 * and two flags, Stopping and IsApplying, and keeps CheckTask and UpdateTask so a call made while
 * one is running gets the running task back.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class BackgroundUpdateContext : ApplicationContext
{
    private readonly BackgroundUpdateServices services;
    private readonly UpdaterRuntime runtime;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    /// <summary>
    /// Because this is a Forms timer, Tick runs on the UI thread, so the flag reads in the handler
    /// need no locking.
    /// </summary>
    private readonly System.Windows.Forms.Timer lifetime = new System.Windows.Forms.Timer { Interval = 250 };
    private bool checkStarted;
    private bool disposed;
    private Task stopTask;
    internal Task CheckTask;
    internal Task<bool> UpdateTask;
    internal UpdateNotice Notice;
    internal bool IsApplying;
    internal bool Stopping;

    internal BackgroundUpdateContext(BackgroundUpdateServices operations)
    {
        // Installs a Forms synchronization context when none exists, so continuations after the
        // awaits in this class are posted back to this thread's message loop.
        if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        services = operations;
        if (services == null || services.StartRuntime == null || services.Check == null)
        {
            throw new ArgumentException("Updater services are incomplete");
        }
        // The runtime and its IsAlive delegate are checked here because the timer and every flow
        // call IsAlive without a null check.
        runtime = services.StartRuntime();
        if (runtime == null || runtime.IsAlive == null)
        {
            throw new IOException("Runtime did not start");
        }
        // Defers the first check until the message loop is running and idle.
        Application.Idle += FirstIdle;
        lifetime.Tick += async delegate
        {
            // While applying, the runtime is being asked to exit on purpose, so a dead runtime
            // then must not trigger a stop.
            if (!Stopping && !IsApplying && !runtime.IsAlive())
            {
                await StopAsync();
            }
        };
        lifetime.Start();
    }

    private void FirstIdle(object sender, EventArgs args)
    {
        // Unsubscribes first so the handler runs only once, and skips the check if a caller
        // already started one.
        Application.Idle -= FirstIdle;
        if (!checkStarted && !Stopping)
        {
            CheckNowAsync();
        }
    }

    internal Task CheckNowAsync()
    {
        // Set even when stopping, so a later FirstIdle never starts a check.
        checkStarted = true;
        if (Stopping)
        {
            return Task.FromResult(0);
        }
        if (CheckTask != null && !CheckTask.IsCompleted)
        {
            return CheckTask;
        }
        // Any visible notice is closed before the new check so a stale result isn't left on
        // screen.
        CloseNotice();
        CheckTask = CheckCoreAsync();
        return CheckTask;
    }

    private async Task CheckCoreAsync()
    {
        if (!runtime.IsAlive())
        {
            await StopAsync();
            return;
        }
        UpdateCheckResult result;
        try
        {
            result = await services.Check(cancel.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the check quietly; any other exception becomes a Failed result
            // with "check_error", so the user still sees a failure notice.
            return;
        }
        catch (Exception)
        {
            result = new UpdateCheckResult { Status = UpdateCheckStatus.Failed, FailureCode = "check_error" };
        }
        // Re-checked after the await because a stop or a runtime death may have happened during
        // the check.
        if (Stopping || cancel.IsCancellationRequested || !runtime.IsAlive())
        {
            return;
        }
        // A null result or any other status shows nothing.
        if (result != null && (result.Status == UpdateCheckStatus.Available || result.Status == UpdateCheckStatus.Failed))
        {
            ShowNotice(result);
        }
    }

    private void ShowNotice(UpdateCheckResult result)
    {
        if (Stopping || cancel.IsCancellationRequested)
        {
            return;
        }
        if (services.Notify != null)
        {
            // Notify runs even when notices are hidden, and its exceptions are swallowed so they
            // cannot stop the notice from showing.
            try { services.Notify(result); }
            catch (Exception) { }
        }
        if (!services.ShowNotices)
        {
            return;
        }
        CloseNotice();
        // The primary action installs when an update is available; otherwise, as after a failure,
        // it runs the check again. The secondary action reports "not_now" and closes the notice.
        Notice = new UpdateNotice(result, async delegate
        {
            if (result.Status == UpdateCheckStatus.Available && result.Update != null)
            {
                await UpdateNowAsync(result.Update);
            }
            else
            {
                await CheckNowAsync();
            }
        }, delegate
        {
            IrisLauncher.ReportAttempt(services.Options, null, "update", 0, "not_now");
            CloseNotice();
        });
        Notice.Show();
    }

    private void CloseNotice()
    {
        UpdateNotice notice = Notice;
        // The field is cleared before dismissing, and a notice that is already disposed or closing
        // is left alone.
        Notice = null;
        if (notice != null && !notice.IsDisposed && !notice.IsClosing)
        {
            notice.Dismiss();
        }
    }

    internal Task<bool> UpdateNowAsync(UpdateInfo update)
    {
        if (UpdateTask != null && !UpdateTask.IsCompleted)
        {
            return UpdateTask;
        }
        UpdateTask = UpdateCoreAsync(update);
        return UpdateTask;
    }

    private async Task<bool> UpdateCoreAsync(UpdateInfo update)
    {
        // Yielding makes the rest run later on the message loop, so UpdateNowAsync stores
        // UpdateTask before Confirm or any other step runs.
        await Task.Yield();
        string downloaded = null;
        bool started = false;
        try
        {
            if (Stopping || cancel.IsCancellationRequested || !runtime.IsAlive() || update == null)
            {
                return false;
            }
            CloseNotice();
            // A missing Confirm delegate counts as declined.
            if (services.Confirm == null || !services.Confirm(update))
            {
                IrisLauncher.ReportAttempt(services.Options, null, "update", 0, "declined");
                return false;
            }
            if (Stopping || cancel.IsCancellationRequested || !runtime.IsAlive())
            {
                return false;
            }
            IrisLauncher.ReportAttempt(services.Options, null, "update", 0, "accepted");
            downloaded = await services.Download(update, cancel.Token);
            cancel.Token.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(downloaded))
            {
                return false;
            }
            if (!runtime.IsAlive())
            {
                return false;
            }
            // For example, if update.Size is 1000 and the file is 999 bytes, this fails with
            // "checksum_mismatch", the failure is reported and shown, and finally deletes the
            // file.
            if (!File.Exists(downloaded) || new FileInfo(downloaded).Length != update.Size || !IrisLauncher.ValidDigest(downloaded, update.Digest, cancel.Token))
            {
                throw new UpdateFailureException("checksum_mismatch", false);
            }
            cancel.Token.ThrowIfCancellationRequested();
            IsApplying = true;
            IrisLauncher.ReportAttempt(services.Options, null, "install", 0, "requesting_exit");
            // Exit counts as confirmed only if RequestExitAsync exists and returns true, the
            // runtime is then dead, and InstallReady exists and returns true.
            bool exitConfirmed = runtime.RequestExitAsync != null && await runtime.RequestExitAsync(cancel.Token) && !runtime.IsAlive() && services.InstallReady != null && services.InstallReady();
            if (!exitConfirmed)
            {
                throw new UpdateFailureException("exit_not_confirmed", false);
            }
            cancel.Token.ThrowIfCancellationRequested();
            services.Install(update, downloaded);
            // Once Install has taken the file, finally must not delete it.
            started = true;
            IrisLauncher.ReportAttempt(services.Options, null, "install", 0, "started");
            // This repeats the stop steps instead of calling StopAsync, because StopCoreAsync
            // awaits UpdateTask, and this code runs inside UpdateTask.
            Stopping = true;
            cancel.Cancel();
            lifetime.Stop();
            Application.Idle -= FirstIdle;
            CloseNotice();
            if (CheckTask != null)
            {
                try { await CheckTask; }
                catch (Exception) { }
            }
            ExitThread();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false with no report or notice.
            return false;
        }
        catch (Exception ex)
        {
            UpdateFailureException failure = ex as UpdateFailureException;
            // Exceptions other than UpdateFailureException are reported as "start_failed".
            IrisLauncher.ReportAttempt(services.Options, null, "install", 0, failure == null ? "start_failed" : failure.Code);
            if (!Stopping && !cancel.IsCancellationRequested)
            {
                string message = failure != null && failure.Code == "exit_not_confirmed"
                    ? "Iris couldn't close safely, so the update wasn't installed. Save any open edits and try again."
                    : "The update couldn't be installed. Your current Iris files haven't been replaced.";
                if (services.ApplyFailure != null)
                {
                    services.ApplyFailure(message);
                }
                // After a confirmed exit the runtime is dead, so only ApplyFailure carries the
                // message and no notice is shown.
                if (runtime.IsAlive())
                {
                    ShowNotice(new UpdateCheckResult { Status = UpdateCheckStatus.Failed, FailureCode = failure == null ? "start_failed" : failure.Code });
                }
            }
            return false;
        }
        finally
        {
            // Resetting IsApplying lets the timer resume stopping the context if the runtime is
            // dead.
            IsApplying = false;
            if (!started && !string.IsNullOrEmpty(downloaded))
            {
                IrisLauncher.RemoveDownload(downloaded);
            }
        }
    }

    internal Task StopAsync()
    {
        // Memoized, so repeated or overlapping stops share one task and run the shutdown once.
        if (stopTask == null)
        {
            stopTask = StopCoreAsync();
        }
        return stopTask;
    }

    private async Task StopCoreAsync()
    {
        // Stopping and cancellation come first, so a check or update that is still running gives
        // up at its next check; both are then awaited before the thread exits.
        Stopping = true;
        cancel.Cancel();
        lifetime.Stop();
        Application.Idle -= FirstIdle;
        CloseNotice();
        if (CheckTask != null)
        {
            try { await CheckTask; }
            catch (Exception) { }
        }
        if (UpdateTask != null)
        {
            try { await UpdateTask; }
            catch (Exception) { }
        }
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        // The disposed flag makes this run once; cancellation comes before the runtime and token
        // source are disposed.
        if (disposing && !disposed)
        {
            disposed = true;
            Stopping = true;
            cancel.Cancel();
            Application.Idle -= FirstIdle;
            lifetime.Stop();
            lifetime.Dispose();
            CloseNotice();
            runtime.Dispose();
            cancel.Dispose();
        }
        base.Dispose(disposing);
    }
}
