/*
 * Tests the launcher's startup. The first tests cover Main's arguments and single-instance mutex,
 * command-line quoting, the environment given to the background runtime, the diagnostic update
 * log, and the once-per-version "What's new" record. The rest drive RunHybridStartup through a
 * HybridStartupServices. Its check and download reach a FakeServer, while confirm, install,
 * starting Iris, starting the background loop and failure only append to an events list. Each of
 * those tests then asserts the exact order of steps and how many requests reached the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class StartupTests {
    static int RunMain(params string[] args) {
        int code = -1;
        // Main touches windows, so it runs on the shared UI thread. Any exception it throws is
        // rethrown here.
        UiThread.Run(() => code = IrisLauncher.Main(args));
        return code;
    }

    [Fact]
    public void MainAnswersVersionAndRefusesUnknownArguments() {
        // --version answers 0. An unknown argument, or a known one combined with another, gives 2.
        Assert.Equal(0, RunMain("--version"));
        Assert.Equal(2, RunMain("--update"));
        Assert.Equal(2, RunMain("--skip-update", "--version"));
    }

    [Fact]
    public void MainStartsNothingWhileIrisRuns() {
        // Nothing stands beside the test assembly, so going on would end in the "could not start" message.
        using (var iris = new Mutex(true, IrisLauncher.AppMutex)) {
            Assert.Equal(0, RunMain("--skip-update"));
            // A mutex must be released by the thread that owns it, which is this one.
            iris.ReleaseMutex();
        }
    }

    [Fact]
    public void QuoteKeepsArgumentsWhole() {
        // Each result is wrapped in quotes and a quote becomes a backslash and quote. Backslashes
        // that come before a quote, including a trailing one before the closing quote, are
        // doubled. For example, a\"b becomes "a\\\"b" and C:\Iris\ becomes "C:\Iris\\".
        Assert.Equal("\"C:\\Program Files\\Iris\"", IrisLauncher.Quote("C:\\Program Files\\Iris"));
        Assert.Equal("\"say \\\"hi\\\"\"", IrisLauncher.Quote("say \"hi\""));
        Assert.Equal("\"a\\\\\\\"b\"", IrisLauncher.Quote("a\\\"b"));
        Assert.Equal("\"C:\\Iris\\\\\"", IrisLauncher.Quote("C:\\Iris\\"));
    }

    [Fact]
    public void BackgroundRuntimeGetsTheUpdaterChannel() {
        // Both of these name and process-id combinations are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => IrisLauncher.BackgroundRuntimeStartInfo("IrisRuntime.exe", "Iris.ahk", "/iris", "Global\\Other", 42));
        Assert.Throws<ArgumentException>(() => IrisLauncher.BackgroundRuntimeStartInfo("IrisRuntime.exe", "Iris.ahk", "/iris", "Local\\Iris.UpdateExit." + new string('a', 64), 0));
        string name = "Local\\Iris.UpdateExit." + new string('0', 63) + "f";
        ProcessStartInfo info = IrisLauncher.BackgroundRuntimeStartInfo("IrisRuntime.exe", "/iris/Iris.ahk", "/iris", name, 42);
        // The event name and the launcher's process id reach the runtime through environment
        // variables. The script path is the only argument, and it is quoted.
        Assert.Equal(name, info.EnvironmentVariables["IRIS_UPDATER_EVENT"]);
        Assert.Equal("42", info.EnvironmentVariables["IRIS_UPDATER_PID"]);
        Assert.Equal("\"/iris/Iris.ahk\"", info.Arguments);
        // .NET applies EnvironmentVariables only when UseShellExecute is false.
        Assert.False(info.UseShellExecute);
    }

    [Fact]
    public async Task DiagnosticLogHasALinePerAttempt() {
        string root = Release.Folder(), state = Release.Folder();
        // The first request gets 503 and the second gets the feed.
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.ServiceUnavailable), FakeServer.Json(Release.Feed("v0.79.0")));
        // DiagnosticLog returns the Log callback, which writes one line for each reported attempt.
        await IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag, server, options: Release.NoDelay(IrisLauncher.DiagnosticLog(root, state)));
        string[] lines = File.ReadAllLines(IrisLauncher.UpdateLogPath(root, state));
        // Dropping everything up to the first space strips the timestamp. The trace is attempt 1
        // checking, then http_503, then retrying, and attempt 2 checking, then available: five
        // lines, each out of a maximum of 3.
        Assert.Equal(new[] {
            "version=v0.78.112 operation=feed attempt=1/3 code=checking", "version=v0.78.112 operation=feed attempt=1/3 code=http_503",
            "version=v0.78.112 operation=feed attempt=1/3 code=retrying", "version=v0.78.112 operation=feed attempt=2/3 code=checking",
            "version=v0.78.112 operation=feed attempt=2/3 code=available" }, lines.Select(line => line.Substring(line.IndexOf(' ') + 1)));
        // Each line starts with a UTC timestamp to the second.
        Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ ", lines[0]);
    }

    [Fact]
    public void DiagnosticLogWritesUnsafeCodesAsUnknownAndRolls() {
        string root = Release.Folder(), state = Release.Folder();
        string path = IrisLauncher.UpdateLogPath(root, state);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // An existing log of 65500 characters.
        File.WriteAllText(path, new string('x', 65500));
        // A code holding a path stands for a value that must not be written to the log.
        IrisLauncher.DiagnosticLog(root, state)(new UpdateAttempt { Operation = "download", Attempt = 1, Maximum = 3, Code = "C:\\secret path" });
        // The whole existing log is moved to .previous, and the new file starts with the new line.
        Assert.Equal(65500, new FileInfo(path + ".previous").Length);
        // A code outside the allowed form is written as unknown.
        Assert.EndsWith("operation=download attempt=1/3 code=unknown", File.ReadAllText(path).TrimEnd());
    }

    static string ShippedRoot() {
        // Copies the shipped notes, highlights and current-version pictures into a temp root, so a
        // test can rewrite Release_Notes.txt without touching the shipped copy.
        string root = Release.Folder(), shipped = AppDomain.CurrentDomain.BaseDirectory;
        File.Copy(Path.Combine(shipped, "Release_Notes.txt"), Path.Combine(root, "Release_Notes.txt"));
        File.Copy(Path.Combine(shipped, "Update_Highlights.json"), Path.Combine(root, "Update_Highlights.json"));
        Directory.CreateDirectory(Path.Combine(root, "Update_Images", IrisLauncher.CurrentTag));
        foreach (string picture in Directory.GetFiles(Path.Combine(shipped, "Update_Images", IrisLauncher.CurrentTag)))
            File.Copy(picture, Path.Combine(root, "Update_Images", IrisLauncher.CurrentTag, Path.GetFileName(picture)));
        return root;
    }

    [Fact]
    public void WhatsNewIsShownOncePerVersion() {
        string root = ShippedRoot(), state = Release.Folder();
        var shown = new List<string>();
        // Records the notes and answers OK without opening a window.
        Func<string, string, DialogResult> show = (tag, notes) => { shown.Add(notes); return DialogResult.OK; };
        Assert.True(IrisLauncher.ShowReleaseNotesOnce(root, IrisLauncher.CurrentTag, show, state));
        // The second call for the same tag shows nothing and returns false.
        Assert.False(IrisLauncher.ShowReleaseNotesOnce(root, IrisLauncher.CurrentTag, show, state));
        Assert.StartsWith("Updates that don't hold you up\n- ", shown.Single());
        // The shown tag is recorded in the file that ReleaseNoticePath gives for this root and
        // state.
        Assert.Equal(IrisLauncher.CurrentTag, File.ReadAllText(IrisLauncher.ReleaseNoticePath(root, state, true)));
    }

    [Fact]
    public void BundledNotesBelongToTheirVersion() {
        string root = ShippedRoot();
        // The bundled illustrations for the current tag hold exactly one picture.
        ReleaseIllustrations illustrations = IrisLauncher.BundledReleaseIllustrations(root, IrisLauncher.CurrentTag);
        Assert.Equal("01-update-notice.png", Path.GetFileName(illustrations.Paths.Single()));
        // BeforeSection is a paragraph of the bundled notes that stands alone between blank lines.
        Assert.Contains("\n\n" + illustrations.BeforeSection + "\n\n", IrisLauncher.BundledReleaseNotes(root, IrisLauncher.CurrentTag));
        File.WriteAllText(Path.Combine(root, "Release_Notes.txt"), "Iris v0.78.111\n- Older notes");
        // Notes headed by a different version give an empty string.
        Assert.Equal("", IrisLauncher.BundledReleaseNotes(root, IrisLauncher.CurrentTag));
    }

    // The startup services as Main joins them, with the fake release server behind the check and the download.
    static HybridStartupServices Services(FakeServer server, bool confirm, List<string> events) {
        // Install records whether the file holds exactly the served installer, then removes it.
        // StartBackground records how many attempts remain and how many were already used.
        return new HybridStartupServices {
            CurrentTag = IrisLauncher.CurrentTag, Options = Release.NoDelay(),
            Check = (policy, token) => IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag, server, token, null, policy),
            Confirm = update => { events.Add("confirm " + update.Tag); return confirm; },
            Download = (update, policy, token) => IrisLauncher.DownloadAsync(update, null, token, server, policy),
            Install = (update, path) => { events.Add("install " + File.ReadAllBytes(path).SequenceEqual(Release.Installer)); IrisLauncher.RemoveDownload(path); },
            StartRuntime = () => events.Add("runtime"),
            StartBackground = remaining => events.Add("background " + remaining.MaximumAttempts + " " + remaining.AttemptOffset),
            Failure = message => events.Add(message)
        };
    }

    [Fact]
    public void SkipUpdateOpensIrisWithoutChecking() {
        var events = new List<string>();
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.79.0")));
        var services = Services(server, true, events);
        services.SkipUpdate = true;
        // SkipUpdate goes straight to Iris, and the server gets no request.
        Assert.Equal(HybridStartupOutcome.Runtime, IrisLauncher.RunHybridStartup(services));
        Assert.Equal(new[] { "runtime" }, events);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void FailedQuickCheckGoesOnInTheBackground() {
        var events = new List<string>();
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.ServiceUnavailable), FakeServer.Json(Release.Feed("v0.79.0")));
        // The quick check spends one of the three feed attempts on the 503. The background loop is
        // handed the other two, with an offset of 1, so its attempt numbers continue from 2.
        Assert.Equal(HybridStartupOutcome.Background, IrisLauncher.RunHybridStartup(Services(server, true, events)));
        Assert.Equal(new[] { "background 2 1" }, events);
        // Only the quick check reached the server; the feed reply was never fetched.
        Assert.Single(server.Requests);
    }

    [Fact]
    public void AcceptedUpdateStartsTheVerifiedInstaller() {
        var events = new List<string>();
        // The feed first, then the installer bytes for the download.
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.79.0")), FakeServer.Reply(HttpStatusCode.OK, Release.Installer));
        Assert.Equal(HybridStartupOutcome.Installer, IrisLauncher.RunHybridStartup(Services(server, true, events)));
        // "install True" shows that the file handed to Install matches the served bytes.
        Assert.Equal(new[] { "confirm v0.79.0", "install True" }, events);
    }

    [Fact]
    public void DeclinedUpdateOpensIris() {
        var events = new List<string>();
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.79.0")), FakeServer.Reply(HttpStatusCode.OK, Release.Installer));
        Assert.Equal(HybridStartupOutcome.Runtime, IrisLauncher.RunHybridStartup(Services(server, false, events)));
        Assert.Equal(new[] { "confirm v0.79.0", "runtime" }, events);
        // Declining ends after the feed request, so nothing is downloaded.
        Assert.Single(server.Requests);
    }

    [Fact]
    public void TamperedInstallerIsRemovedAndIrisOpens() {
        var events = new List<string>();
        var before = Release.Downloads();
        var tampered = (byte[])Release.Installer.Clone();
        // Flipping one byte keeps the length but changes the digest.
        tampered[0] ^= 0xFF;
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.79.0")), FakeServer.Reply(HttpStatusCode.OK, tampered));
        Assert.Equal(HybridStartupOutcome.Runtime, IrisLauncher.RunHybridStartup(Services(server, true, events)));
        // The failure message comes before Iris opens.
        Assert.Equal(new[] { "confirm v0.79.0", "The update couldn't be installed. Iris will open with your current version.", "runtime" }, events);
        // No IrisUpdate folder is left from the rejected download.
        Assert.Equal(before, Release.Downloads());
    }

    [Fact]
    public void InstallerStartsSilentlyIntoTheLauncherFolder() {
        // The trailing backslash on root checks that it does not escape the closing quote in /DIR.
        string state = Release.Folder(), root = "C:\\Program Files\\Iris\\";
        var started = new List<ProcessStartInfo>();
        IrisLauncher.StartUpdate(Release.Update(""), "/tmp/Iris-Setup-0.79.0-x64.exe", root, started.Add, state);
        // With empty notes, no notice record is written, so nothing is shown after the install.
        Assert.False(File.Exists(IrisLauncher.ReleaseNoticePath(root, state)));
        IrisLauncher.StartUpdate(Release.Update(), "/tmp/Iris-Setup-0.79.0-x64.exe", root, started.Add, state);
        // With notes, the new tag is recorded so "What's new" appears after the install.
        Assert.Equal("v0.79.0", File.ReadAllText(IrisLauncher.ReleaseNoticePath(root, state)));
        Assert.All(started, info => {
            Assert.Equal("/tmp/Iris-Setup-0.79.0-x64.exe", info.FileName);
            // Both starts pass silent flags and a /DIR with the trailing backslash dropped before
            // quoting.
            Assert.Equal("/SILENT /NORESTART /IRISUPDATE=1 /DIR=\"C:\\Program Files\\Iris\"", info.Arguments);
            Assert.True(info.UseShellExecute);
        });
    }
}
