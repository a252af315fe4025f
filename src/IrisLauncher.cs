/*
 * Starts the Iris runtime and, first or alongside it, checks an HTTPS release feed for a newer
 * installer, downloads and verifies it, and runs it silently. Main holds a launcher mutex and
 * builds a HybridStartupServices set of delegates, which RunHybridStartup drives. It makes one
 * quick foreground feed check, then installs an update, starts the runtime as is, or, when that
 * check fails, starts the runtime with background retries through BackgroundServices.
 * CheckFeedAsync, ChooseUpdate and DownloadAsync/DownloadOnceAsync enforce size, address and
 * SHA-256 limits at each step, and every step is logged through ReportAttempt into a size-capped
 * log kept per install folder. Release notes bundled with the install are shown once per version,
 * tracked by small state files named after a hash of the install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class IrisLauncher {
    /// <summary>
    /// Version compared against feed tags through TagKey; it also forms the User-Agent and the
    /// version field of log lines.
    /// </summary>
    internal const string CurrentTag = "v0.78.112";
    /// <summary>
    /// IsRunning tests whether a mutex with this name exists; nothing in this class creates it.
    /// </summary>
    internal const string AppMutex = "Local\\Iris.Parser.Application";
    internal const string DownloadRoot = "https://downloads.launcher.example/";
    internal const string Feed = DownloadRoot + "updates/releases.json";
    /// <summary>
    /// 262144000 bytes is 250 MiB, the largest installer size ChooseUpdate and DownloadAsync
    /// accept.
    /// </summary>
    internal const long MaximumInstaller = 262144000L;
    internal const int MaximumNotesCharacters = 6000;
    /// <summary>
    /// Release_Notes.txt is read only when its size is between 1 and 32768 bytes.
    /// </summary>
    internal const long MaximumNotesFileBytes = 32768L;

    [STAThread]
    public static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // "--version" as the only argument exits with 0 and does no UI or update work; any other
        // argument except "--skip-update" exits with 2.
        if (args.Length == 1 && args[0] == "--version") return 0;
        if (args.Any(a => a != "--skip-update")) return 2;
        bool first;
        // The named mutex keeps one launcher per session; a second launcher returns 0 before the
        // try, and the owning launcher releases the mutex in the finally below.
        using (var single = new Mutex(true, "Local\\Iris.Parser.Launcher", out first)) {
            if (!first) return 0;
            try {
                // If the Iris application mutex already exists, nothing is started again.
                if (IsRunning()) return 0;
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string runtime = Path.Combine(root, "runtime", "IrisRuntime.exe");
                string script = Path.Combine(root, "Iris.ahk");
                if (!File.Exists(runtime) || !File.Exists(script)) throw new IOException("Some Iris files are missing. Run the Iris installer again.");
                // This UpdateRetryOptions carries the diagnostic logger; RunHybridStartup derives
                // the foreground and remaining-check variants from it.
                var retry = new UpdateRetryOptions { Log = DiagnosticLog(root) };
                var services = new HybridStartupServices {
                    CurrentTag = CurrentTag, SkipUpdate = args.Contains("--skip-update"), Options = retry,
                    Check = (policy, token) => CheckFeedAsync(CurrentTag, token: token, options: policy),
                    Confirm = ConfirmUpdate,
                    Download = (update, policy, token) => {
                        // The download dialog runs modally on this thread; its Installer path is
                        // used only when it closes with OK, and null makes RunHybridStartup start
                        // the current version.
                        using (var transfer = new DownloadWindow(update, policy, null, token)) {
                            return Task.FromResult(transfer.ShowDialog() == DialogResult.OK ? transfer.Installer : null);
                        }
                    },
                    Install = (update, installer) => StartUpdate(update, installer, root),
                    StartRuntime = () => {
                        StartRuntime(runtime, script, root);
                        ShowReleaseNotesOnce(root, CurrentTag);
                    },
                    StartBackground = remaining => {
                        // Background path: the context's services start the runtime and run the
                        // remaining feed checks while a message loop keeps the launcher alive; the
                        // loop is skipped if the context is already stopping.
                        using (var context = new BackgroundUpdateContext(BackgroundServices(runtime, script, root, retry, remaining))) {
                            ShowReleaseNotesOnce(root, CurrentTag);
                            if (!context.Stopping) Application.Run(context);
                        }
                    },
                    Failure = message => MessageBox.Show(message, "Iris update", MessageBoxButtons.OK, MessageBoxIcon.Information)
                };
                // Any exception that escapes startup, such as the missing-files IOException above,
                // ends in the generic error box and exit code 1.
                RunHybridStartup(services);
                return 0;
            } catch (Exception) {
                MessageBox.Show("Iris could not start. Run the installer again, or include this problem in your beta report.", "Iris", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            } finally { single.ReleaseMutex(); }
        }
    }
    internal static ProcessStartInfo UpdateStartInfo(string installer, string root) {
        // Silent installer arguments; root loses its trailing backslashes before Quote, so
        // C:\Iris\ becomes /DIR="C:\Iris".
        return new ProcessStartInfo(installer, "/SILENT /NORESTART /IRISUPDATE=1 /DIR=" + Quote(root.TrimEnd('\\'))) { UseShellExecute = true };
    }
    /// <summary>
    /// A start callback can replace Process.Start, and stateDirectory redirects the notice files.
    /// </summary>
    internal static void StartUpdate(UpdateInfo update, string installer, string root, Action<ProcessStartInfo> start = null, string stateDirectory = null) {
        ProcessStartInfo info = UpdateStartInfo(installer, root);
        if (start == null) Process.Start(info); else start(info);
        // When the update carried notes, its tag is recorded as seen in the non-illustrated notice
        // file, so those notes are not offered again after the install.
        if (!string.IsNullOrEmpty(update.Notes)) RecordReleaseNotesSeen(root, update.Tag, stateDirectory);
    }
    /// <summary>
    /// The runtime is started without the shell, with the quoted script path as its only argument
    /// and the install folder as its working directory.
    /// </summary>
    internal static void StartRuntime(string runtime, string script, string root) { Process.Start(new ProcessStartInfo(runtime, Quote(script)) { WorkingDirectory = root, UseShellExecute = false }); }
    /// <summary>
    /// Foreground check: a single attempt with a 3-second feed timeout so startup is not held long;
    /// ReportedMaximum 3 makes it log as attempt 1/3 of the overall budget.
    /// </summary>
    internal static UpdateRetryOptions ForegroundCheckOptions(UpdateRetryOptions options) {
        return new UpdateRetryOptions { MaximumAttempts = 1, FeedTimeout = TimeSpan.FromSeconds(3), DownloadTimeout = options.DownloadTimeout,
            DelayAsync = options.DelayAsync, Log = options.Log, AttemptOffset = 0, ReportedMaximum = 3 };
    }
    /// <summary>
    /// Remaining checks: two attempts with AttemptOffset 1, so they log as 2/3 and 3/3. DelayAsync
    /// is shifted by one so the caller's delay schedule continues after the foreground attempt; for
    /// example, local attempt 1 asks the original delay for attempt 2.
    /// </summary>
    internal static UpdateRetryOptions RemainingCheckOptions(UpdateRetryOptions options) {
        return new UpdateRetryOptions { MaximumAttempts = 2, FeedTimeout = options.FeedTimeout, DownloadTimeout = options.DownloadTimeout,
            DelayAsync = (attempt, t) => options.DelayAsync == null ? Task.FromResult(0) : options.DelayAsync(attempt + 1, t),
            Log = options.Log, AttemptOffset = 1, ReportedMaximum = 3 };
    }
    /// <summary>
    /// Runs the foreground startup sequence and returns which path it took. StartRuntime and
    /// StartBackground must be set; a null or throwing Check becomes a failed check, and a null
    /// Confirm counts as declined.
    /// </summary>
    internal static HybridStartupOutcome RunHybridStartup(HybridStartupServices services, CancellationToken token = default(CancellationToken)) {
        if (services == null || services.StartRuntime == null || services.StartBackground == null) throw new ArgumentException("Startup services are incomplete");
        UpdateRetryOptions options = services.Options ?? new UpdateRetryOptions();
        // Skipping updates, or a CurrentTag that TagKey cannot parse, goes straight to the runtime
        // with no network access.
        if (services.SkipUpdate || !CanCheckUpdates(services.CurrentTag)) { services.StartRuntime(); return HybridStartupOutcome.Runtime; }
        UpdateCheckResult result;
        try {
            token.ThrowIfCancellationRequested();
            // Blocks this thread on the async check; a null result and a thrown exception both
            // become Failed with check_error, and cancellation becomes Cancelled.
            result = services.Check(ForegroundCheckOptions(options), token).GetAwaiter().GetResult();
            if (result == null) result = new UpdateCheckResult { Status = UpdateCheckStatus.Failed, FailureCode = "check_error" };
        } catch (OperationCanceledException) {
            result = new UpdateCheckResult { Status = UpdateCheckStatus.Cancelled };
        } catch (Exception) {
            result = new UpdateCheckResult { Status = UpdateCheckStatus.Failed, FailureCode = "check_error" };
        }
        // Only a failed check that was not cancelled hands off to background retries; Cancelled,
        // UpToDate and Disabled continue below and end in a plain runtime start.
        if (result != null && result.Status == UpdateCheckStatus.Failed && !token.IsCancellationRequested) {
            services.StartBackground(RemainingCheckOptions(options));
            return HybridStartupOutcome.Background;
        }
        string path = null;
        bool installerStarted = false;
        try {
            if (result != null && result.Status == UpdateCheckStatus.Available && result.Update != null && !token.IsCancellationRequested) {
                UpdateInfo update = result.Update;
                // A null Confirm and a No answer both log declined and fall through to the
                // runtime.
                if (services.Confirm != null && services.Confirm(update)) {
                    ReportAttempt(options, null, "update", 0, "accepted");
                    token.ThrowIfCancellationRequested();
                    // A null or empty path, such as a cancelled dialog, skips the install and
                    // starts the current runtime.
                    path = services.Download(update, options, token).GetAwaiter().GetResult();
                    token.ThrowIfCancellationRequested();
                    if (!string.IsNullOrEmpty(path)) {
                        // Whatever path the Download delegate returns is checked again here
                        // against the feed's size and SHA-256 before it is run; any mismatch is
                        // reported as checksum_mismatch.
                        if (!File.Exists(path) || new FileInfo(path).Length != update.Size || !ValidDigest(path, update.Digest, token))
                            throw new UpdateFailureException("checksum_mismatch", false);
                        token.ThrowIfCancellationRequested();
                        services.Install(update, path);
                        // The flag is set only after Install returns, so the finally keeps the
                        // installer file; on every other exit the downloaded file is removed.
                        // Returning Installer means the current runtime is not started.
                        installerStarted = true;
                        ReportAttempt(options, null, "install", 0, "started");
                        return HybridStartupOutcome.Installer;
                    }
                } else {
                    ReportAttempt(options, null, "update", 0, "declined");
                }
            }
        } catch (OperationCanceledException) {
            ReportAttempt(options, null, "update", 0, "cancelled");
        } catch (Exception error) {
            UpdateFailureException known = error as UpdateFailureException;
            // Failures are logged under the install operation with the UpdateFailureException
            // code, or start_failed for other exceptions; the user notice is best-effort and its
            // own exceptions are ignored.
            ReportAttempt(options, null, "install", 0, known == null ? "start_failed" : known.Code);
            if (services.Failure != null) { try { services.Failure("The update couldn't be installed. Iris will open with your current version."); } catch (Exception) { } }
        } finally { if (!installerStarted && !string.IsNullOrEmpty(path)) RemoveDownload(path); }
        services.StartRuntime();
        return HybridStartupOutcome.Runtime;
    }
    /// <summary>
    /// Builds the background-mode runtime start info, passing an exit event name and the launcher
    /// process id through environment variables. The name must be Local\Iris.UpdateExit. followed
    /// by 64 lowercase hex characters, and the pid must be positive; otherwise it throws
    /// ArgumentException.
    /// </summary>
    internal static ProcessStartInfo BackgroundRuntimeStartInfo(string runtime, string script, string root, string eventName, int launcherPid) {
        if (!Regex.IsMatch(eventName ?? "", @"^Local\\Iris\.UpdateExit\.[0-9a-f]{64}$") || launcherPid <= 0) throw new ArgumentException("Invalid updater channel");
        ProcessStartInfo info = new ProcessStartInfo(runtime, Quote(script)) { WorkingDirectory = root, UseShellExecute = false };
        info.EnvironmentVariables["IRIS_UPDATER_EVENT"] = eventName;
        info.EnvironmentVariables["IRIS_UPDATER_PID"] = launcherPid.ToString(CultureInfo.InvariantCulture);
        return info;
    }
    internal static BackgroundUpdateServices BackgroundServices(string runtime, string script, string root, UpdateRetryOptions options, UpdateRetryOptions checkOptions = null) {
        // The closures share this variable: StartRuntime assigns it, and Check and the
        // UpdaterRuntime members read it later.
        RuntimeUpdateBridge bridge = null;
        return new BackgroundUpdateServices {
            Options = options,
            StartRuntime = () => {
                bridge = new RuntimeUpdateBridge(runtime, script, root);
                return new UpdaterRuntime {
                    IsAlive = () => bridge.IsAlive,
                    RequestExitAsync = bridge.RequestExitAsync,
                    Release = bridge.Dispose
                };
            },
            Check = token => {
                // Once a bridge exists but is not Ready, checks fail with bridge_unavailable
                // without any network access; before StartRuntime runs, the bridge is null and the
                // check proceeds.
                if (bridge != null && !bridge.Ready) {
                    ReportAttempt(options, null, "update", 0, "bridge_unavailable");
                    return Task.FromResult(new UpdateCheckResult { Status = UpdateCheckStatus.Failed, FailureCode = "bridge_unavailable" });
                }
                // With checkOptions, as RunHybridStartup passes them, the check continues the
                // shared attempt budget; without them it runs a full CheckFeedAsync with options.
                return checkOptions == null ? CheckFeedAsync(CurrentTag, token: token, options: options) : CheckRemainingAsync(CurrentTag, checkOptions, token);
            },
            Confirm = ConfirmUpdate,
            Download = (update, token) => {
                using (var transfer = new DownloadWindow(update, options, null, token)) {
                    // In background mode the runtime is already open, so the dialog is flagged
                    // that way and its open button becomes a cancel button.
                    transfer.RuntimeAlreadyOpen = true;
                    transfer.OpenButton.Text = "Cancel update";
                    return Task.FromResult(transfer.ShowDialog() == DialogResult.OK ? transfer.Installer : null);
                }
            },
            InstallReady = () => !IsRunning(),
            Install = (update, path) => StartUpdate(update, path, root),
            ApplyFailure = message => MessageBox.Show(message, "Iris update", MessageBoxButtons.OK, MessageBoxIcon.Information)
        };
    }
    /// <summary>
    /// OpenExisting succeeds only while a mutex with AppMutex's name exists, and the opened handle
    /// is closed at once; exceptions other than WaitHandleCannotBeOpenedException propagate.
    /// </summary>
    internal static bool IsRunning() { try { Mutex.OpenExisting(AppMutex).Dispose(); return true; } catch (WaitHandleCannotBeOpenedException) { return false; } }
    /// <summary>
    /// Quotes one argument by the Windows command-line rules: backslashes before a quote are
    /// doubled and the quote is escaped, and trailing backslashes are doubled so they do not escape
    /// the closing quote. For example, a"b gives "a\"b" and C:\dir\ gives "C:\dir\\".
    /// </summary>
    internal static string Quote(string value) {
        string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"").TrimEnd('\\');
        return "\"" + escaped + new string('\\', value.Reverse().TakeWhile(c => c == '\\').Count() * 2) + "\"";
    }
    /// <summary>
    /// Parses a tag into five sortable numbers: major, minor, patch, a channel rank (beta 0, rc 1,
    /// release 2) and the prerelease number. It returns null unless the tag matches
    /// vN.N[.N][-beta|rc.N] with parts of 1 to 4 digits. For example, v0.79.0-rc.2 gives
    /// {0,79,0,1,2}.
    /// </summary>
    internal static long[] TagKey(string tag) {
        Match match = Regex.Match(tag ?? "", @"^v(\d{1,4})\.(\d{1,4})(?:\.(\d{1,4}))?(?:-(beta|rc)\.(\d{1,4}))?$");
        if (!match.Success) return null;
        long major = long.Parse(match.Groups[1].Value), minor = long.Parse(match.Groups[2].Value), patch = match.Groups[3].Success ? long.Parse(match.Groups[3].Value) : 0;
        // Two-part tags with major 78 and minor up to 72 are remapped to 0.78.minor; v78.40 gives
        // {0,78,40,2,0}, which sorts below v0.78.112, while v78.73 is not remapped.
        if (major == 78 && minor <= 72 && !match.Groups[3].Success) { patch = minor; minor = 78; major = 0; }
        return new[] { major, minor, patch, !match.Groups[4].Success ? 2 : (match.Groups[4].Value == "rc" ? 1 : 0), match.Groups[5].Success ? long.Parse(match.Groups[5].Value) : 0 };
    }
    /// <summary>
    /// Compares the TagKey arrays element by element and throws FormatException when either tag is
    /// unparsable, so callers test TagKey first.
    /// </summary>
    internal static int CompareTags(string a, string b) {
        long[] left = TagKey(a), right = TagKey(b);
        if (left == null || right == null) throw new FormatException();
        // For v0.79.0-beta.1 against v0.79.0, the first difference is the channel rank, 0 against
        // 2, so the beta is older.
        for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return left[index].CompareTo(right[index]);
        return 0;
    }
    internal static bool CanCheckUpdates(string current) {
        return TagKey(current) != null;
    }
    /// <summary>
    /// Reduces notes to plain text: non-string or blank input gives "", line breaks become \n, tabs
    /// become spaces, other control characters are dropped, and output stops at 6000 characters.
    /// </summary>
    internal static string PlainNotes(object value) {
        string text = value as string;
        if (string.IsNullOrWhiteSpace(text)) return "";
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        StringBuilder result = new StringBuilder();
        foreach (char c in text) {
            if (result.Length >= MaximumNotesCharacters) break;
            if (c == '\n') result.Append('\n');
            else if (c == '\t') result.Append(' ');
            else if (!char.IsControl(c)) result.Append(c);
        }
        // Cutting at the length limit can leave half a surrogate pair, so a dangling high
        // surrogate is removed before trimming.
        if (result.Length > 0 && char.IsHighSurrogate(result[result.Length - 1])) result.Length -= 1;
        return result.ToString().Trim();
    }
    internal static bool ConfirmUpdate(UpdateInfo update) {
        // Without notes a plain Yes/No box is shown, defaulting to No; Substring(1) drops the
        // leading v from the tag.
        if (string.IsNullOrEmpty(update.Notes)) {
            return MessageBox.Show("Iris " + update.Tag.Substring(1) + " is available.\n\nInstall the update now? Your settings and saved history will be kept.",
                "Iris update", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
        using (var prompt = new UpdatePrompt(update)) return prompt.ShowDialog() == DialogResult.Yes;
    }
    /// <summary>
    /// Returns the bundled notes only when the highlights config enables this exact tag; a missing,
    /// oversized, malformed or mismatched file gives "".
    /// </summary>
    internal static string BundledReleaseNotes(string root, string tag) {
        if (!CanCheckUpdates(tag) || !ReleaseHighlightsEnabled(root, tag)) return "";
        try {
            var path = Path.Combine(root, "Release_Notes.txt");
            var file = new FileInfo(path);
            if (!file.Exists || file.Length <= 0 || file.Length > MaximumNotesFileBytes) return "";
            string text;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(input, new UTF8Encoding(false, true), true)) {
                // Reading one char past the byte limit detects extra content; a count over the
                // limit rejects the file.
                var buffer = new char[MaximumNotesFileBytes + 1];
                int count = reader.ReadBlock(buffer, 0, buffer.Length);
                if (count > MaximumNotesFileBytes) return "";
                text = new string(buffer, 0, count);
            }
            int line = text.IndexOf('\n');
            // The first line must be "Iris " plus the tag, compared ignoring case, such as "Iris
            // v0.78.112"; only the text after it is shown.
            if (line < 0 || !string.Equals(text.Substring(0, line).Trim(), "Iris " + tag, StringComparison.OrdinalIgnoreCase)) return "";
            return PlainNotes(text.Substring(line + 1));
        } catch (Exception) { return ""; }
    }
    internal static bool ReleaseHighlightsEnabled(string root, string tag) {
        return ReleaseHighlightConfig(root, tag) != null;
    }
    /// <summary>
    /// Reads Update_Highlights.json (1 to 4096 bytes, strict UTF-8, nesting up to 6) and returns
    /// its top-level object only when "version" equals tag exactly and "enabled" is the boolean
    /// true; in every other case, errors included, it returns null.
    /// </summary>
    static Dictionary<string, object> ReleaseHighlightConfig(string root, string tag) {
        if (string.IsNullOrEmpty(root) || !CanCheckUpdates(tag)) return null;
        try {
            var path = Path.Combine(root, "Update_Highlights.json");
            var file = new FileInfo(path);
            if (!file.Exists || file.Length <= 0 || file.Length > 4096) return null;
            string text = File.ReadAllText(path, new UTF8Encoding(false, true));
            if (text.Length > 4096) return null;
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4096, RecursionLimit = 6 };
            var values = serializer.DeserializeObject(text) as Dictionary<string, object>;
            object version, enabled;
            return values != null && values.TryGetValue("version", out version) && string.Equals(version as string, tag, StringComparison.Ordinal) &&
                values.TryGetValue("enabled", out enabled) && enabled is bool && (bool)enabled ? values : null;
        } catch (Exception) { return null; }
    }
    /// <summary>
    /// Illustrations need the enabled config, a string "illustrations_before" value, and 1 to 4 PNG
    /// files in Update_Images\&lt;tag&gt;, which are returned sorted by name ignoring case.
    /// </summary>
    internal static ReleaseIllustrations BundledReleaseIllustrations(string root, string tag) {
        var cfg = ReleaseHighlightConfig(root, tag);
        if (cfg == null) return null;
        object anchorValue;
        if (!cfg.TryGetValue("illustrations_before", out anchorValue) || !(anchorValue is string)) return null;
        try {
            var folder = Path.Combine(root, "Update_Images", tag);
            if (!Directory.Exists(folder)) return null;
            var paths = Directory.GetFiles(folder, "*.png");
            if (paths.Length == 0 || paths.Length > 4) return null;
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            return new ReleaseIllustrations((string)anchorValue, paths);
        } catch (Exception) { return null; }
    }
    /// <summary>
    /// Notes show when there is text and the last seen tag is missing, unparsable or older than
    /// current; an equal or newer seen tag suppresses them.
    /// </summary>
    internal static bool ShouldShowReleaseNotes(string current, string previous, string notes) {
        if (!CanCheckUpdates(current) || string.IsNullOrWhiteSpace(notes)) return false;
        return TagKey(previous) == null || CompareTags(current, previous) > 0;
    }
    /// <summary>
    /// The state file is named by the lowercase hex SHA-256 of the full install path, trimmed of
    /// trailing separators and upper-cased, so C:\Iris and c:\iris\ share one file. Illustrated
    /// notices use a separate .illustrated.txt file, so each kind is tracked on its own.
    /// </summary>
    internal static string ReleaseNoticePath(string root, string stateDirectory = null, bool illustrated = false) {
        string normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        string id;
        using (var sha = SHA256.Create()) id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").ToLowerInvariant();
        string directory = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Iris", "UpdateNotices");
        return Path.Combine(directory, id + (illustrated ? ".illustrated.txt" : ".txt"));
    }
    /// <summary>
    /// Records tag as seen unless the file already holds an equal or newer tag, so the record never
    /// moves back. A file over 256 bytes is ignored and overwritten. Returns false for an
    /// unparsable tag or any I/O error.
    /// </summary>
    internal static bool RecordReleaseNotesSeen(string root, string tag, string stateDirectory = null, bool illustrated = false) {
        if (!CanCheckUpdates(tag)) return false;
        try {
            string path = ReleaseNoticePath(root, stateDirectory, illustrated), seen = "";
            if (File.Exists(path) && new FileInfo(path).Length <= 256) seen = File.ReadAllText(path).Trim();
            if (TagKey(seen) != null && CompareTags(tag, seen) <= 0) return true;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, tag, new UTF8Encoding(false));
            return true;
        } catch (Exception) { return false; }
    }
    /// <summary>
    /// Shows the bundled notes at most once per version and install folder; a show callback, when
    /// given, replaces the window and returns the DialogResult.
    /// </summary>
    internal static bool ShowReleaseNotesOnce(string root, string current, Func<string, string, DialogResult> show = null, string stateDirectory = null) {
        if (!CanCheckUpdates(current)) return false;
        try {
            string notes = BundledReleaseNotes(root, current);
            if (notes == "") return false;
            var illustrations = BundledReleaseIllustrations(root, current);
            // Whether illustrations exist decides which state file is read and written.
            bool illustrated = illustrations != null;
            string path = ReleaseNoticePath(root, stateDirectory, illustrated), seen = "";
            if (File.Exists(path) && new FileInfo(path).Length <= 256) seen = File.ReadAllText(path).Trim();
            if (!ShouldShowReleaseNotes(current, seen, notes)) return false;
            DialogResult choice;
            if (show == null) { using (var window = new ReleaseNotesWindow(current, notes, illustrations)) choice = window.ShowDialog(); }
            else choice = show(current, notes);
            // Only OK or Cancel mark the notes as seen; any other result returns true without
            // recording, so the notes are offered again at the next start.
            if (choice == DialogResult.OK || choice == DialogResult.Cancel) return RecordReleaseNotesSeen(root, current, stateDirectory, illustrated);
            return true;
        } catch (Exception) { return false; }
    }
    /// <summary>
    /// Picks the highest release newer than current from the feed's JSON array. A release qualifies
    /// only when "draft" is the boolean false and it has an uploaded asset named Iris-Setup-&lt;tag
    /// without v&gt;-x64.exe at exactly DownloadRoot/releases/&lt;tag&gt;/&lt;name&gt;, sized 1 to
    /// 262144000 bytes, with a sha256: digest of 64 hex digits. With current v0.78.112 and valid
    /// v0.78.113 and v0.79.0, it picks v0.79.0.
    /// </summary>
    internal static UpdateInfo ChooseUpdate(string json, string current) {
        if (!CanCheckUpdates(current)) return null;
        var serializer = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 30 };
        var releases = serializer.DeserializeObject(json) as object[];
        if (releases == null) return null;
        UpdateInfo best = null;
        foreach (object item in releases) {
            try {
                var release = item as Dictionary<string, object>;
                if (release == null || !release.ContainsKey("draft") || !(release["draft"] is bool) || (bool)release["draft"]) continue;
                string tag = release["tag_name"] as string;
                // Skips unparsable tags, tags not newer than current, and tags not newer than the
                // best found so far.
                if (TagKey(tag) == null || CompareTags(tag, current) <= 0 || (best != null && CompareTags(tag, best.Tag) <= 0)) continue;
                string assetName = "Iris-Setup-" + tag.Substring(1) + "-x64.exe";
                foreach (object value in (object[])release["assets"]) {
                    var asset = value as Dictionary<string, object>;
                    if (asset == null || asset["name"] as string != assetName || asset["state"] as string != "uploaded") continue;
                    string url = asset["browser_download_url"] as string, digest = asset["digest"] as string;
                    long size = Convert.ToInt64(asset["size"]);
                    if (url == DownloadRoot + "releases/" + tag + "/" + assetName && size > 0 && size <= MaximumInstaller && Regex.IsMatch(digest ?? "", "^sha256:[0-9a-fA-F]{64}$")) {
                        object show, notesValue;
                        // Digest keeps only the hex after "sha256:"; Notes is filled only when
                        // show_whats_new is true and is "" otherwise.
                        best = new UpdateInfo { Tag = tag, Name = assetName, Url = url, Digest = digest.Substring(7), Size = size,
                            Notes = release.TryGetValue("show_whats_new", out show) && show is bool && (bool)show && release.TryGetValue("body", out notesValue) ? PlainNotes(notesValue) : "" };
                    }
                }
            } catch (Exception) { }
        }
        return best;
    }
    /// <summary>
    /// Creates a client with TLS 1.2 added to the enabled protocols, no automatic redirects and no
    /// cookies; a caller's handler is used as given and is not disposed with the client. The
    /// User-Agent is Iris/ plus the version without the v, such as Iris/0.78.112.
    /// </summary>
    internal static HttpClient Client(TimeSpan timeout, HttpMessageHandler handler = null) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, handler == null) { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Iris/" + CurrentTag.Substring(1));
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }
    /// <summary>
    /// Runs one full check with default options and returns the update, or null when the result is
    /// up to date, failed, cancelled or disabled.
    /// </summary>
    internal static async Task<UpdateInfo> CheckAsync(HttpMessageHandler handler = null) {
        var result = await CheckFeedAsync(CurrentTag, handler).ConfigureAwait(false);
        return result.Update;
    }
    /// <summary>
    /// Clamps attempts to the range 1 to 3; for example, 0 gives 1 and 5 gives 3.
    /// </summary>
    internal static int AttemptLimit(UpdateRetryOptions options) {
        return Math.Max(1, Math.Min(3, options.MaximumAttempts));
    }
    internal static void ReportAttempt(UpdateRetryOptions options, IProgress<UpdateAttempt> progress, string operation, int attempt, string code) {
        // Nonzero attempts are shifted by AttemptOffset and capped at 3, so attempt 1 with offset
        // 1 reports 2; Maximum is ReportedMaximum capped at 3, or the attempt limit when
        // ReportedMaximum is not positive.
        var item = new UpdateAttempt { Operation = operation, Attempt = attempt > 0 ? Math.Min(3, attempt + Math.Max(0, options.AttemptOffset)) : 0, Maximum = options.ReportedMaximum > 0 ? Math.Min(3, options.ReportedMaximum) : AttemptLimit(options), Code = code };
        // Log and progress sinks are each called with their own exceptions ignored.
        if (options.Log != null) { try { options.Log(item); } catch (Exception) { } }
        if (progress != null) { try { progress.Report(item); } catch (Exception) { } }
    }
    internal static void ReportDownloadProgress(IProgress<int> progress, int value) {
        if (progress != null) { try { progress.Report(value); } catch (Exception) { } }
    }
    /// <summary>
    /// Only 1 to 48 lowercase letters, digits and underscores reach the log; anything else becomes
    /// unknown.
    /// </summary>
    internal static string SafeDiagnosticToken(string value) {
        return Regex.IsMatch(value ?? "", "^[a-z0-9_]{1,48}$") ? value : "unknown";
    }
    /// <summary>
    /// The log reuses the notice hash name with .log, under Iris\Updater unless stateDirectory is
    /// given, so each install folder keeps its own log.
    /// </summary>
    internal static string UpdateLogPath(string root, string stateDirectory = null) {
        string directory = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Iris", "Updater");
        return Path.ChangeExtension(ReleaseNoticePath(root, directory), ".log");
    }
    /// <summary>
    /// The path is resolved once, and if that fails the returned logger does nothing. Each call
    /// appends one line such as "&lt;UTC time&gt; version=v0.78.112 operation=feed attempt=1/3
    /// code=checking", with attempt clamped to 0..3 and maximum to 1..3; write errors are ignored.
    /// </summary>
    internal static Action<UpdateAttempt> DiagnosticLog(string root, string stateDirectory = null) {
        string path;
        try { path = UpdateLogPath(root, stateDirectory); } catch (Exception) { return item => { }; }
        return item => {
            try {
                string version = Regex.IsMatch(CurrentTag, @"^v[0-9A-Za-z.-]{1,60}$") ? CurrentTag : "unknown";
                string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + " version=" + version +
                    " operation=" + SafeDiagnosticToken(item.Operation) + " attempt=" + Math.Max(0, Math.Min(3, item.Attempt)) +
                    "/" + Math.Max(1, Math.Min(3, item.Maximum)) + " code=" + SafeDiagnosticToken(item.Code) + Environment.NewLine;
                // The lock serialises writers in this process so rotation and appends don't
                // interleave.
                lock (LogGate) {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // When the append would push the log past 65536 bytes, the old .previous file
                    // is dropped and the current log becomes .previous, or it is deleted outright
                    // if it is already over the limit.
                    if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(line) > 65536) {
                        string previous = path + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        if (new FileInfo(path).Length > 65536) File.Delete(path);
                        else File.Move(path, previous);
                    }
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            } catch (Exception) { }
        };
    }
    private static readonly object LogGate = new object();
    /// <summary>
    /// Request timeout, too many requests and every 5xx status are retried; other statuses fail at
    /// once.
    /// </summary>
    internal static bool RetryableStatus(int status) {
        return status == 408 || status == 429 || (status >= 500 && status <= 599);
    }
    /// <summary>
    /// Logs retrying for this attempt and waits with the options' delay; with no DelayAsync the
    /// retry follows immediately.
    /// </summary>
    internal static async Task RetryDelay(UpdateRetryOptions options, IProgress<UpdateAttempt> progress, string operation, int attempt, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        ReportAttempt(options, progress, operation, attempt, "retrying");
        if (options.DelayAsync != null) await options.DelayAsync(attempt, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// Reads once, disposing the stream if the token fires so a blocked read still ends; after
    /// cancellation, any error surfaces as OperationCanceledException rather than an I/O error.
    /// </summary>
    static async Task<int> ReadUpdateStreamAsync(Stream input, byte[] buffer, CancellationToken token) {
        using (token.Register(() => { try { input.Dispose(); } catch (Exception) { } }))
        {
            try { int count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); return count; }
            catch (Exception) { token.ThrowIfCancellationRequested(); throw; }
        }
    }
    /// <summary>
    /// Continues a check after a failed foreground attempt: it logs retrying as attempt 0 and waits
    /// with DelayAsync(0), which RemainingCheckOptions maps to the caller's delay for attempt 1. It
    /// then runs CheckFeedAsync with the remaining options; cancellation during the wait returns
    /// Cancelled.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckRemainingAsync(string current, UpdateRetryOptions remaining, CancellationToken token, HttpMessageHandler handler = null, IProgress<UpdateAttempt> progress = null) {
        if (!CanCheckUpdates(current)) return new UpdateCheckResult { Status = UpdateCheckStatus.Disabled, Attempts = 0 };
        try {
            token.ThrowIfCancellationRequested();
            ReportAttempt(remaining, progress, "feed", 0, "retrying");
            if (remaining.DelayAsync != null) await remaining.DelayAsync(0, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return await CheckFeedAsync(current, handler, token, progress, remaining).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            ReportAttempt(remaining, progress, "feed", 0, "cancelled");
            return new UpdateCheckResult { Status = UpdateCheckStatus.Cancelled, Attempts = 0, FailureCode = "cancelled" };
        }
    }
    /// <summary>
    /// Fetches and evaluates the feed in up to AttemptLimit attempts, each bounded by FeedTimeout
    /// through both the client and a linked token. The result is Available with the update,
    /// UpToDate, Failed with a code, Cancelled when the caller's token fires, or Disabled for an
    /// unparsable current tag; only transient failures are retried.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckFeedAsync(string current, HttpMessageHandler handler = null, CancellationToken token = default(CancellationToken),
        IProgress<UpdateAttempt> progress = null, UpdateRetryOptions options = null) {
        if (!CanCheckUpdates(current)) return new UpdateCheckResult { Status = UpdateCheckStatus.Disabled, Attempts = 0 };
        options = options ?? new UpdateRetryOptions();
        int reached = 0;
        try {
            using (var client = Client(options.FeedTimeout, handler))
            for (int attempt = 1; attempt <= AttemptLimit(options); attempt++)
            {
                UpdateFailureException ex = null;
                try {
                    token.ThrowIfCancellationRequested();
                    reached = attempt;
                    ReportAttempt(options, progress, "feed", attempt, "checking");
                    using (var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                    requestCancellation.CancelAfter(options.FeedTimeout);
                    using (var response = await client.GetAsync(Feed, HttpCompletionOption.ResponseHeadersRead, requestCancellation.Token).ConfigureAwait(false))
                    {
                        int status = (int)response.StatusCode;
                        // A non-success status fails with http_<status>, such as http_503, and is
                        // retried only when RetryableStatus allows.
                        if (!response.IsSuccessStatusCode) throw new UpdateFailureException("http_" + status, RetryableStatus(status));
                        // A declared length over 2 MiB is rejected before reading; the loop below
                        // applies the same cap when no length is declared.
                        if (response.Content.Headers.ContentLength > 2097152) throw new UpdateFailureException("feed_too_large", false);
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var body = new MemoryStream())
                        {
                            var buffer = new byte[16384];
                            int count;
                            while ((count = await ReadUpdateStreamAsync(input, buffer, requestCancellation.Token).ConfigureAwait(false)) > 0) {
                                if (body.Length + count > 2097152) throw new UpdateFailureException("feed_too_large", false);
                                body.Write(buffer, 0, count);
                            }
                            requestCancellation.Token.ThrowIfCancellationRequested();
                            // A body that differs from the declared length is a transient
                            // incomplete_feed.
                            if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength != body.Length) throw new UpdateFailureException("incomplete_feed", true);
                            string json = Encoding.UTF8.GetString(body.ToArray());
                            object[] releases;
                            try {
                                var serializer = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 30 };
                                releases = serializer.DeserializeObject(json) as object[];
                                if (releases == null) throw new FormatException();
                            } catch (Exception) { throw new UpdateFailureException("invalid_feed", false); }
                            UpdateInfo update = ChooseUpdate(json, current);
                            // When nothing was chosen but the feed lists a non-draft release newer
                            // than current, that release lacked an acceptable installer, which
                            // counts as invalid_update rather than up to date.
                            if (update == null) foreach (object item in releases) {
                                var release = item as Dictionary<string, object>;
                                object draft, tag;
                                if (release != null && release.TryGetValue("draft", out draft) && draft is bool && !(bool)draft && release.TryGetValue("tag_name", out tag) && TagKey(tag as string) != null && CompareTags((string)tag, current) > 0)
                                    throw new UpdateFailureException("invalid_update", false);
                            }
                            token.ThrowIfCancellationRequested();
                            ReportAttempt(options, progress, "feed", attempt, update == null ? "up_to_date" : "available");
                            token.ThrowIfCancellationRequested();
                            return new UpdateCheckResult { Status = update == null ? UpdateCheckStatus.UpToDate : UpdateCheckStatus.Available, Update = update, Attempts = attempt };
                        }
                    }
                    }
                } catch (OperationCanceledException) {
                    // A cancellation the caller's token did not cause is the per-request timeout
                    // and is retried as timeout.
                    if (token.IsCancellationRequested) throw;
                    ex = new UpdateFailureException("timeout", true);
                } catch (UpdateFailureException error) {
                    ex = error;
                } catch (HttpRequestException) {
                    ex = new UpdateFailureException("network_error", true);
                } catch (IOException) {
                    ex = new UpdateFailureException("network_error", true);
                } catch (Exception) {
                    ex = new UpdateFailureException("check_error", false);
                }
                ReportAttempt(options, progress, "feed", attempt, ex.Code);
                // A non-transient code, or the last allowed attempt, logs failed and returns
                // Failed with that code. With a limit of 3 and repeated http_503, attempts 1 and 2
                // retry and attempt 3 returns Failed.
                if (!ex.Transient || attempt == AttemptLimit(options)) { ReportAttempt(options, progress, "feed", attempt, "failed"); return new UpdateCheckResult { Status = UpdateCheckStatus.Failed, Attempts = attempt, FailureCode = ex.Code }; }
                await RetryDelay(options, progress, "feed", attempt, token).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) {
            // Caller cancellation, including during a retry delay, returns Cancelled with the last
            // attempt number reached.
            ReportAttempt(options, progress, "feed", reached, "cancelled");
            return new UpdateCheckResult { Status = UpdateCheckStatus.Cancelled, Attempts = reached, FailureCode = "cancelled" };
        }
        return new UpdateCheckResult { Status = UpdateCheckStatus.Failed, Attempts = reached, FailureCode = "check_error" };
    }
    /// <summary>
    /// Accepts only an https URL on the default port, on DownloadRoot's host, with no user info,
    /// query or fragment, whose path is /releases/&lt;tag&gt;/Iris-Setup-&lt;version&gt;-x64.exe.
    /// </summary>
    internal static bool AllowedDownload(Uri u) {
        return u != null && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo == "" && u.Host == new Uri(DownloadRoot).Host && u.Query == "" && u.Fragment == "" &&
            Regex.IsMatch(u.AbsolutePath, @"^/releases/v[0-9.]+(?:-(?:beta|rc)\.[0-9]+)?/Iris-Setup-[0-9.]+(?:-(?:beta|rc)\.[0-9]+)?-x64\.exe$");
    }
    internal static bool ValidDigest(string path, string expected) { return ValidDigest(path, expected, CancellationToken.None); }
    /// <summary>
    /// Streams the file through SHA-256 in 64 KiB blocks, checking cancellation between blocks, and
    /// compares the hex result with expected ignoring case; expected must be bare hex without a
    /// sha256: prefix.
    /// </summary>
    internal static bool ValidDigest(string path, string expected, CancellationToken token) {
        using (var input = File.OpenRead(path))
        using (var sha = SHA256.Create()) {
            var buffer = new byte[65536];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, count, buffer, 0); }
            sha.TransformFinalBlock(new byte[0], 0, 0); token.ThrowIfCancellationRequested();
            return BitConverter.ToString(sha.Hash).Replace("-", "").Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Downloads and verifies the installer, retrying transient failures up to AttemptLimit times,
    /// and returns the temporary file path. The metadata is first checked again by ChooseUpdate's
    /// rules, with Digest as bare hex, and any mismatch throws invalid_metadata. Failures throw
    /// UpdateFailureException, and caller cancellation rethrows OperationCanceledException.
    /// </summary>
    internal static async Task<string> DownloadAsync(UpdateInfo update, IProgress<int> progress, CancellationToken token, HttpMessageHandler handler = null,
        UpdateRetryOptions options = null, IProgress<UpdateAttempt> attempts = null) {
        options = options ?? new UpdateRetryOptions();
        token.ThrowIfCancellationRequested();
        if (update == null || TagKey(update.Tag) == null || update.Name != "Iris-Setup-" + update.Tag.Substring(1) + "-x64.exe" || update.Size <= 0 || update.Size > MaximumInstaller || !Regex.IsMatch(update.Digest ?? "", "^[0-9a-fA-F]{64}$") ||
                update.Url != DownloadRoot + "releases/" + update.Tag + "/" + update.Name) throw new UpdateFailureException("invalid_metadata", false);
        using (var client = Client(options.DownloadTimeout, handler))
        for (int attempt = 1; attempt <= AttemptLimit(options); attempt++)
        {
            // Progress is reset to 0 at the start of each attempt.
            token.ThrowIfCancellationRequested(); ReportAttempt(options, attempts, "download", attempt, "downloading"); ReportDownloadProgress(progress, 0);
            string downloaded = null;
            UpdateFailureException ex = null;
            try {
                downloaded = await DownloadOnceAsync(update, progress, token, client, options.DownloadTimeout).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                ReportAttempt(options, attempts, "download", attempt, "verified");
                token.ThrowIfCancellationRequested();
                return downloaded;
            } catch (OperationCanceledException) {
                // A cancellation that arrives after the file was verified still deletes it, so a
                // cancelled download leaves no installer behind.
                if (downloaded != null) RemoveDownload(downloaded);
                if (token.IsCancellationRequested) { ReportAttempt(options, attempts, "download", attempt, "cancelled"); throw; }
                // A cancellation the caller's token did not cause is the download timeout and is
                // retried.
                ex = new UpdateFailureException("timeout", true);
            }
            catch (UpdateFailureException error) { ex = error; }
            catch (HttpRequestException) { ex = new UpdateFailureException("network_error", true); }
            catch (IOException) { ex = new UpdateFailureException("file_error", false); }
            ReportAttempt(options, attempts, "download", attempt, ex.Code);
            if (!ex.Transient || attempt == AttemptLimit(options)) { ReportAttempt(options, attempts, "download", attempt, "failed"); throw ex; }
            try { await RetryDelay(options, attempts, "download", attempt, token).ConfigureAwait(false); } catch (OperationCanceledException) { ReportAttempt(options, attempts, "download", attempt, "cancelled"); throw; }
        }
        throw new UpdateFailureException("download_error", false);
    }
    /// <summary>
    /// Makes one download attempt into a fresh temp folder, IrisUpdate-&lt;guid&gt;, and follows
    /// redirects itself; any exception deletes the partial file and its folder before rethrowing.
    /// </summary>
    internal static async Task<string> DownloadOnceAsync(UpdateInfo update, IProgress<int> progress, CancellationToken token, HttpClient client, TimeSpan timeout) {
        string directory = Path.Combine(Path.GetTempPath(), "IrisUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, update.Name);
        try {
            using (var downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(token)) {
            // One deadline covers all redirects, the body and the hash check.
            downloadCancellation.CancelAfter(timeout);
            Uri current = new Uri(update.Url);
            // Allows up to six requests, the first plus five redirects; a sixth redirect ends with
            // too_many_redirects.
            for (int redirectIndex = 0; redirectIndex < 6; redirectIndex++) {
                if (!AllowedDownload(current)) throw new UpdateFailureException("invalid_address", false);
                using (var response = await client.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, downloadCancellation.Token).ConfigureAwait(false)) {
                    int status = (int)response.StatusCode;
                    // A relative Location resolves against the current URL, and the next hop
                    // passes AllowedDownload again at the top of the loop.
                    if (status >= 300 && status <= 399 && response.Headers.Location != null) { current = new Uri(current, response.Headers.Location); continue; }
                    if (!response.IsSuccessStatusCode) throw new UpdateFailureException("http_" + status, RetryableStatus(status));
                    // A declared length that differs from the feed size fails: shorter is
                    // transient and retried, longer is not.
                    if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength != update.Size)
                        throw new UpdateFailureException("size_mismatch", response.Content.Headers.ContentLength.Value < update.Size);
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[65536]; long total = 0; int count;
                        while (true) {
                            try { count = await ReadUpdateStreamAsync(input, buffer, downloadCancellation.Token).ConfigureAwait(false); }
                            catch (IOException) { throw new UpdateFailureException("network_error", true); }
                            if (count == 0) break;
                            // Reading past the expected size stops at once with
                            // oversized_download.
                            total += count; if (total > update.Size) throw new UpdateFailureException("oversized_download", false);
                            await output.WriteAsync(buffer, 0, count, downloadCancellation.Token).ConfigureAwait(false);
                            // Percentage of bytes written; for example, 65536000 of 262144000
                            // bytes gives 25.
                            ReportDownloadProgress(progress, (int)(total * 100 / update.Size));
                        }
                        // A stream that ends early is transient and retried.
                        if (total != update.Size) throw new UpdateFailureException("incomplete_download", true);
                    }
                    if (!ValidDigest(path, update.Digest, downloadCancellation.Token)) throw new UpdateFailureException("checksum_mismatch", false);
                    downloadCancellation.Token.ThrowIfCancellationRequested();
                    return path;
                }
            }
            throw new UpdateFailureException("too_many_redirects", false);
            }
        } catch {
            RemoveDownload(path);
            throw;
        }
    }
    /// <summary>
    /// Deletes the file, then its folder; the folder delete is not recursive, so it succeeds only
    /// on an empty folder, and all errors are ignored.
    /// </summary>
    internal static void RemoveDownload(string path) {
        try { if (File.Exists(path)) File.Delete(path); string directory = Path.GetDirectoryName(path); if (Directory.Exists(directory)) Directory.Delete(directory); } catch (Exception) { }
    }
}
