/*
 * Shows a fixed-size dialog that runs one update download through an injectable delegate, showing
 * percentage and attempt progress. It closes with OK and the downloaded path in Installer on
 * success, or with Cancel otherwise. The flags work together: running blocks closing while a
 * download is awaited, and cancelRequested plus the token source turn Open, Escape, closing and
 * parent-token cancellation into a stop request. DownloadNow honours that request once the awaited
 * download returns or throws. finished makes every later handler a no-op. On failure the dialog
 * stays open and offers Retry, which calls DownloadNow again.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class DownloadWindow : Form {
    private readonly UpdateInfo update;
    private readonly UpdateRetryOptions options;
    /// <summary>
    /// Takes the cancellation token, a percentage reporter and an attempt reporter, and yields the
    /// installer path; IrisLauncher.DownloadAsync is used when none is injected.
    /// </summary>
    private readonly Func<CancellationToken, IProgress<int>, IProgress<UpdateAttempt>, Task<string>> download;
    private readonly CancellationTokenSource cancel = new CancellationTokenSource();
    private readonly ProgressBar bar = new ProgressBar();
    private CancellationTokenRegistration parentCancellation;
    /// <summary>
    /// Set once the dialog has chosen its result; handlers check it first so nothing acts after the
    /// result is fixed.
    /// </summary>
    private bool finished;
    private bool running;
    /// <summary>
    /// Unlike the token alone, this also makes a download that has not started yet finish at once
    /// instead of running.
    /// </summary>
    private bool cancelRequested;
    /// <summary>
    /// Keeps a second Dispose call from touching the token source again.
    /// </summary>
    private bool cancelDisposed;
    internal string Installer;
    /// <summary>
    /// Only changes wording: when true, the text offers to cancel the update rather than open Iris.
    /// </summary>
    internal bool RuntimeAlreadyOpen;
    internal readonly Button RetryButton;
    internal readonly Button OpenButton;
    internal readonly Label StatusLabel;
    internal readonly Label DetailLabel;

    internal DownloadWindow(
        UpdateInfo item,
        UpdateRetryOptions settings = null,
        Func<CancellationToken, IProgress<int>, IProgress<UpdateAttempt>, Task<string>> operation = null,
        CancellationToken parentToken = default) {
        update = item;
        options = settings ?? new UpdateRetryOptions();
        download = operation ?? ((token, progress, attempts) => IrisLauncher.DownloadAsync(
            update, progress, token, null, options, attempts));
        Text = "Iris update";
        ClientSize = new Size(470, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(239, 233, 247);
        ForeColor = Color.FromArgb(45, 37, 56);
        Font = new Font("Segoe UI", 10F);
        StatusLabel = new Label() {
            Text = "Downloading Iris " + item.Tag.Substring(1),
            Left = 20,
            Top = 18,
            Width = 430,
            Height = 28,
            Font = new Font(Font.FontFamily, 12F, FontStyle.Bold)
        };
        DetailLabel = new Label() {
            Text = "Your settings and saved history will be kept.",
            Left = 20,
            Top = 51,
            Width = 430,
            Height = 49
        };
        bar.SetBounds(20, 106, 430, 17);
        RetryButton = new Button() {
            Text = "Retry",
            Left = 218,
            Top = 143,
            Width = 106,
            Height = 30,
            Visible = false
        };
        OpenButton = new Button() {
            Text = "Open Iris",
            Left = 334,
            Top = 143,
            Width = 116,
            Height = 30
        };
        Controls.AddRange(new Control[] { StatusLabel, DetailLabel, bar, RetryButton, OpenButton });
        // Escape maps to Open, so it takes the same stop path as clicking the button.
        CancelButton = OpenButton;
        OpenButton.Click += (s, e) => OpenCurrent();
        RetryButton.Click += async (s, e) => await DownloadNow();
        // While a download runs, closing is refused and turned into a stop request; DownloadNow
        // closes the window when the awaited call comes back.
        FormClosing += (s, e) => {
            if (finished) {
                return;
            }
            if (running) {
                e.Cancel = true;
                OpenCurrent();
                return;
            }
            // Reached before Shown starts a download or after a failure, so the dialog can end
            // immediately with Cancel.
            finished = true;
            cancel.Cancel();
            DialogResult = DialogResult.Cancel;
        };
        Shown += async (s, e) => await DownloadNow();
        // The parent token may fire on another thread, so with a handle the request is marshalled
        // through BeginInvoke, and an InvalidOperationException is ignored. Without a handle only
        // the flags are set, so DownloadNow finishes straight away when Shown fires.
        parentCancellation = parentToken.Register(() => {
            if (IsDisposed || finished) {
                return;
            }
            if (IsHandleCreated) {
                try {
                    if (InvokeRequired) {
                        BeginInvoke(new Action(OpenCurrent));
                    } else {
                        OpenCurrent();
                    }
                } catch (InvalidOperationException) {
                }
            } else {
                cancelRequested = true;
                cancel.Cancel();
            }
        });
    }

    internal void CancelDownload() {
        OpenCurrent();
    }

    void OpenCurrent() {
        if (finished) {
            return;
        }
        cancelRequested = true;
        cancel.Cancel();
        OpenButton.Enabled = false;
        RetryButton.Enabled = false;
        // Mid-download the window stays open with a stopping message until DownloadNow sees the
        // call return.
        if (running) {
            StatusLabel.Text = RuntimeAlreadyOpen ? "Cancelling update" : "Opening Iris";
            DetailLabel.Text = "Stopping the download";
            return;
        }
        FinishCurrent();
    }

    void FinishCurrent() {
        finished = true;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private async Task DownloadNow() {
        // Guards against re-entry from a Retry click while Shown's download is still running.
        if (finished || running) {
            return;
        }
        if (cancelRequested) {
            FinishCurrent();
            return;
        }
        running = true;
        RetryButton.Visible = false;
        bar.Visible = true;
        bar.Value = 0;
        StatusLabel.Text = "Downloading Iris " + update.Tag.Substring(1);
        DetailLabel.Text = "Your settings and saved history will be kept.";
        try {
            // Progress<T> posts to the context captured here, so late callbacks can arrive after
            // the result is chosen; those are dropped.
            var progress = new Progress<int>(value => { if (!IsDisposed && !finished) bar.Value = value; });
            var attempts = new Progress<UpdateAttempt>(item => {
                if (IsDisposed || finished || cancelRequested || !running) {
                    return;
                }
                // Codes other than these two leave the detail text unchanged.
                if (item.Code == "downloading") {
                    DetailLabel.Text = "Downloading update (attempt " + item.Attempt + " of " + item.Maximum + ")";
                } else if (item.Code == "retrying") {
                    DetailLabel.Text = "The download was interrupted. Trying again automatically.";
                }
            });
            string path = await download(cancel.Token, progress, attempts);
            // A download that completes despite a stop request is discarded: its path goes to
            // RemoveDownload, and the window closes with Cancel, not OK.
            if (IsDisposed || finished || cancelRequested || cancel.IsCancellationRequested) {
                IrisLauncher.RemoveDownload(path);
                if (!IsDisposed && !finished) {
                    FinishCurrent();
                }
                return;
            }
            Installer = path;
            finished = true;
            DialogResult = DialogResult.OK;
            Close();
        } catch (OperationCanceledException) {
            if (!IsDisposed && !finished) {
                FinishCurrent();
            }
        } catch (Exception error) {
            if (!IsDisposed && !finished) {
                // An error raised after a stop request closes the window instead of offering
                // Retry.
                if (cancelRequested) {
                    FinishCurrent();
                    return;
                }
                var failure = error as UpdateFailureException;
                StatusLabel.Text = "The update couldn't be downloaded";
                // There are four texts: timeout or not, crossed with RuntimeAlreadyOpen. For
                // example, a timeout with RuntimeAlreadyOpen false offers Retry or opening the
                // current version.
                DetailLabel.Text = RuntimeAlreadyOpen
                    ? (failure != null && failure.Code == "timeout"
                        ? "The download timed out. Retry, or cancel the update."
                        : "Retry the download, or cancel the update.")
                    : (failure != null && failure.Code == "timeout"
                        ? "The download timed out. Retry, or open Iris " + IrisLauncher.CurrentTag.Substring(1) + "."
                        : "Retry the download, or open Iris " + IrisLauncher.CurrentTag.Substring(1) + ".");
                bar.Visible = false;
                RetryButton.Visible = true;
                // Enter now retries, and focus moves to Retry.
                AcceptButton = RetryButton;
                ActiveControl = RetryButton;
            }
        } finally {
            // Cleared in all cases so that Retry, Open and closing behave normally afterwards.
            running = false;
        }
    }

    /// <summary>
    /// Unregisters the parent callback first, then cancels any running download before releasing
    /// the token source.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && !cancelDisposed) {
            cancelDisposed = true;
            parentCancellation.Dispose();
            cancel.Cancel();
            cancel.Dispose();
        }
        base.Dispose(disposing);
    }
}
