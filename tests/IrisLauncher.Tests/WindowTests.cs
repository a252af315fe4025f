/*
 * Tests the launcher's windows on the shared UI thread. ShowDialog and Application.Run block that
 * thread, so each test acts through a 50 ms Windows Forms timer that ticks on the same loop. When
 * the 30 s limit passes, the timer closes the window or ends the loop, so a hang fails the test
 * instead of blocking. The tests cover keyboard scrolling of illustrated notes, and the retry and
 * open-Iris choices after a failed download. They also cover the background update loop with a
 * failing check, with an update Iris allows and one it refuses, and Main run end to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[Collection("Windows")]
public class WindowTests {
    // Calls step on the window's own loop every 50 ms until the loop ends; gives up after 30 s.
    static Timer Every50Ms(Action step, Action giveUp) {
        var watch = Stopwatch.StartNew();
        var timer = new Timer { Interval = 50 };
        // After 30 s the timer stops and calls giveUp once. Until then each tick calls step.
        timer.Tick += delegate { if (watch.Elapsed.TotalSeconds > 30) { timer.Stop(); giveUp(); } else step(); };
        timer.Start();
        // The timer is returned so a caller can dispose of it.
        return timer;
    }

    [Fact]
    public void IllustratedNotesScrollWithTheKeyboard() {
        UiThread.Run(() => {
            // Thirty paragraphs make the notes taller than the window, so they can scroll.
            string notes = "Heading\n\n" + string.Join("\n\n", Enumerable.Range(1, 30).Select(i => "Paragraph " + i + " tells what changed."));
            var picture = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update_Images", IrisLauncher.CurrentTag, "01-update-notice.png");
            // The picture is placed before Paragraph 2.
            using (var window = new ReleaseNotesWindow(IrisLauncher.CurrentTag, notes, new ReleaseIllustrations("Paragraph 2 tells what changed.", new[] { picture }))) {
                // With illustrations, the notes use the scrolling panel instead of a text box.
                Assert.Null(window.NotesBox);
                window.Show();
                ReleaseNotesScroll scroll = window.IllustratedNotes;
                // OnKeyDown is protected, so reflection lets the test press keys without giving
                // the panel focus.
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                keyDown.Invoke(scroll, new object[] { new KeyEventArgs(Keys.Down) });
                // One Down press scrolls 36 pixels. AutoScrollPosition is negative, hence the
                // minus sign.
                Assert.Equal(36, -scroll.AutoScrollPosition.Y);
                keyDown.Invoke(scroll, new object[] { new KeyEventArgs(Keys.End) });
                // End scrolls more than one screen height down, and Home returns to the top.
                Assert.True(-scroll.AutoScrollPosition.Y > scroll.ClientSize.Height);
                keyDown.Invoke(scroll, new object[] { new KeyEventArgs(Keys.Home) });
                Assert.Equal(0, scroll.AutoScrollPosition.Y);
                // The picture sits above the paragraph it was placed before.
                Assert.True(scroll.Controls.OfType<PictureBox>().Single().Top < scroll.Controls.OfType<Label>().First(l => l.Text.StartsWith("Paragraph 2")).Top);
            }
            using (var plain = new ReleaseNotesWindow(IrisLauncher.CurrentTag, "Heading\n- One\n- Two")) {
                Assert.Null(plain.IllustratedNotes);
                // Plain notes go to a text box, with each \n turned into Environment.NewLine.
                Assert.Equal("Heading" + Environment.NewLine + "- One" + Environment.NewLine + "- Two", plain.NotesBox.Text);
            }
        });
    }

    static DownloadWindow FailingOnce(string path, Action<DownloadWindow> afterFailure, List<string> seen) {
        int calls = 0;
        DownloadWindow window = null;
        // The first download call throws, and every later one returns path. The 20 ms delay lets
        // the window show before the result arrives.
        window = new DownloadWindow(Release.Update(), Release.NoDelay(), async (token, progress, attempts) => {
            await Task.Delay(20);
            if (++calls == 1) throw new UpdateFailureException("network_error", true);
            return path;
        });
        bool failed = false;
        // On the first tick where the retry button is visible, the test records the status text
        // and acts once. The failed flag stops it acting again.
        Every50Ms(() => {
            if (failed || !window.RetryButton.Visible) return;
            failed = true;
            seen.Add(window.StatusLabel.Text);
            afterFailure(window);
        }, () => window.Close());
        return window;
    }

    [Fact]
    public void DownloadWindowRetriesAfterAFailure() {
        UiThread.Run(() => {
            string path = Release.Downloaded();
            var seen = new List<string>();
            using (var window = FailingOnce(path, w => w.RetryButton.PerformClick(), seen)) {
                // Retry runs the download again, and the second call returns the path.
                Assert.Equal(DialogResult.OK, window.ShowDialog());
                Assert.Equal(path, window.Installer);
            }
            Assert.Equal(new[] { "The update couldn't be downloaded" }, seen);
        });
    }

    [Fact]
    public void DownloadWindowOpensIrisAfterAFailure() {
        UiThread.Run(() => {
            var seen = new List<string>();
            using (var window = FailingOnce(Release.Downloaded(), w => w.OpenButton.PerformClick(), seen)) {
                // Choosing to open Iris cancels the dialog and leaves no installer.
                Assert.Equal(DialogResult.Cancel, window.ShowDialog());
                Assert.Null(window.Installer);
            }
            Assert.Single(seen);
        });
    }

    [Fact]
    public void FailedBackgroundCheckShowsARetryNotice() {
        UiThread.Run(() => {
            bool alive = true;
            int checks = 0;
            var notices = new List<string>();
            var services = new BackgroundUpdateServices {
                StartRuntime = () => new UpdaterRuntime { IsAlive = () => alive },
                Check = async token => { await Task.Delay(20); checks++; return new UpdateCheckResult { Status = UpdateCheckStatus.Failed, FailureCode = "network_error" }; },
                Options = Release.NoDelay()
            };
            Assert.True(RunBackground(services, context => {
                UpdateNotice notice = context.Notice;
                // A new notice is recorded only once for each check. The suffix marks a notice
                // made on a thread other than the loop's own.
                if (notice == null || notices.Count == checks) return;
                notices.Add(notice.StatusLabel.Text + (notice.InvokeRequired ? " (made on another thread)" : ""));
                // After the first notice, its primary button runs a second check. After the
                // second, Iris is marked closed so that the loop ends.
                if (checks == 1) notice.PrimaryButton.PerformClick(); else alive = false;
            }));
            // Both notices show the same text, and both were made on the loop's thread.
            Assert.Equal(new[] { "Couldn't check for updates", "Couldn't check for updates" }, notices);
            Assert.Equal(2, checks);
        });
    }

    // Runs the background loop as Main does, on a thread with no synchronization context of its own yet;
    // returns false when the loop had to be ended after 30 s.
    static bool RunBackground(BackgroundUpdateServices services, Action<BackgroundUpdateContext> step) {
        var outer = System.Threading.SynchronizationContext.Current;
        // With no context set, the loop starts as it does in Main. The outer context is restored
        // in the finally block, so later work on this thread keeps it.
        System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        bool gaveUp = false;
        try {
            using (var context = new BackgroundUpdateContext(services)) {
                // Ending the loop's thread makes Application.Run return.
                Every50Ms(() => step(context), () => { gaveUp = true; context.ExitThread(); });
                Application.Run(context);
            }
        } finally { System.Threading.SynchronizationContext.SetSynchronizationContext(outer); }
        return !gaveUp;
    }

    // Main, with the quick check failing: Iris exits while "What's new" is still open, so the background loop
    // stops before Main would run it; Main must end once the window closes.
    [Fact]
    public void MainEndsWhenIrisExitsWhileWhatsNewIsOpen() {
        string root = AppDomain.CurrentDomain.BaseDirectory, runtime = Path.Combine(root, "runtime", "IrisRuntime.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(runtime));
        // The launcher stands for an Iris that exits at once: given the script's path, it exits 2.
        File.Copy(Path.Combine(root, "IrisLauncher.exe"), runtime, true);
        File.WriteAllText(Path.Combine(root, "Iris.ahk"), "");
        // Removing the notice record makes "What's new" show for the current tag.
        File.Delete(IrisLauncher.ReleaseNoticePath(root, null, true));
        Timer timer = null;
        try {
            UiThread.Run(() => {
                Stopwatch shown = null;
                bool gaveUp = false;
                // The timer outlives Main's loops, so it is stopped below, before another test runs a loop.
                timer = Every50Ms(() => {
                    var open = Application.OpenForms.OfType<Form>().ToList();
                    // The test notes when the notes window first appears, then closes every form 5
                    // s later.
                    if (shown == null && open.OfType<ReleaseNotesWindow>().Any()) shown = Stopwatch.StartNew();
                    else if (shown != null && shown.Elapsed.TotalSeconds > 5) open.ForEach(form => form.Close());
                }, () => { gaveUp = true; Application.OpenForms.OfType<Form>().ToList().ForEach(form => form.Close()); Application.ExitThread(); });
                // Main must return 0 once the window has closed.
                Assert.Equal(0, IrisLauncher.Main(new string[0]));
                Assert.NotNull(shown);
                Assert.False(gaveUp, "the launcher went on running after Iris had exited");
            });
        } finally {
            // The timer belongs to the UI thread's loop, so it is disposed there.
            UiThread.Run(() => { if (timer != null) timer.Dispose(); });
            Directory.Delete(Path.GetDirectoryName(runtime), true);
            File.Delete(Path.Combine(root, "Iris.ahk"));
        }
    }

    // Runs the background loop with Iris open and asks for the update; Iris closes when asked only if irisCloses.
    // After a failed update the test closes Iris, so that the loop ends; after an installed one it must end by itself.
    static bool UpdateInBackground(BackgroundUpdateServices services, bool irisCloses) {
        bool alive = true;
        // Asking Iris to exit marks it closed only when irisCloses is true, and the answer reports
        // that.
        services.StartRuntime = () => new UpdaterRuntime { IsAlive = () => alive, RequestExitAsync = token => { alive = !irisCloses; return Task.FromResult(irisCloses); } };
        // The check finds nothing, the update is accepted, and installing is allowed, so only
        // whether Iris closes decides the outcome.
        services.Check = token => Task.FromResult(new UpdateCheckResult { Status = UpdateCheckStatus.UpToDate });
        services.Confirm = update => true;
        services.InstallReady = () => true;
        services.Options = Release.NoDelay();
        Task<bool> running = null;
        Assert.True(RunBackground(services, context => {
            // The first tick starts the update. Once it has finished without installing, Iris is
            // marked closed so that the loop can end.
            if (running == null) running = context.UpdateNowAsync(Release.Update());
            else if (running.IsCompleted && !running.Result) alive = false;
        }), "the loop did not end");
        return running.Result;
    }

    [Fact]
    public void BackgroundUpdateInstallsOnceIrisHasClosed() {
        UiThread.Run(() => {
            string path = Release.Downloaded();
            var installed = new List<string>();
            var services = new BackgroundUpdateServices {
                Download = (update, token) => Task.FromResult(path),
                Install = (update, file) => installed.Add(file)
            };
            // Iris closed, so the update went ahead.
            Assert.True(UpdateInBackground(services, irisCloses: true));
            // Install received the downloaded file exactly once.
            Assert.Equal(new[] { path }, installed);
            IrisLauncher.RemoveDownload(path);
        });
    }

    [Fact]
    public void BackgroundUpdateWaitsWhenIrisDoesNotClose() {
        UiThread.Run(() => {
            string path = Release.Downloaded();
            var messages = new List<string>();
            var services = new BackgroundUpdateServices {
                Download = (update, token) => Task.FromResult(path),
                Install = (update, file) => messages.Add("installed"),
                ApplyFailure = messages.Add
            };
            Assert.False(UpdateInBackground(services, irisCloses: false));
            // The failure reaches ApplyFailure, and Install is never called.
            Assert.Equal(new[] { "Iris couldn't close safely, so the update wasn't installed. Save any open edits and try again." }, messages);
            // The downloaded installer is removed after the refused update.
            Assert.False(File.Exists(path));
        });
    }
}
