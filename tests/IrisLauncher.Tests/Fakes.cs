/*
 * Shared helpers for the launcher tests. UiThread runs each window-touching action on one STA
 * thread and rethrows any failure on the caller. FakeServer is an HttpMessageHandler that stands
 * in for the network: it replays scripted replies and records each requested address. Collect
 * keeps every progress report. Release builds the installer bytes, their SHA-256 digest, a release
 * feed that names them, and fresh temp folders. Tests compare Release.Downloads before and after a
 * run to show that no IrisUpdate folder is left behind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Downloads are traced through the temp folder and windows share one message loop: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Windows")]
public class WindowsCollection { }

// Mono's Windows Forms posts every continuation to the thread that first made its synchronization
// context, so everything that touches windows runs on this one thread, as it does in the launcher.
static class UiThread {
    /// <summary>
    /// Any thread can add work, and the single consumer below runs it in order.
    /// </summary>
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static UiThread() {
        // GetConsumingEnumerable blocks until work arrives. Because the thread is a background
        // thread, the test host can exit while it is waiting.
        var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
    internal static void Run(Action action) {
        ExceptionDispatchInfo error = null;
        using (var done = new ManualResetEventSlim()) {
            // The exception is captured rather than let loose, so the worker thread survives. The
            // finally block sets done even when the action throws, so the caller never waits
            // forever.
            work.Add(() => { try { action(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
            // Blocks the caller until the action has run. Calling Run from inside a queued action
            // would therefore deadlock, because the inner item can't start until the outer one
            // finishes.
            done.Wait();
        }
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so a failed
        // assert is reported where it failed.
        if (error != null) error.Throw();
    }
}

// Stands for the release server: answers each request with the next reply, repeating the last one.
sealed class FakeServer : HttpMessageHandler {
    readonly Queue<Func<HttpResponseMessage>> replies;
    internal readonly List<Uri> Requests = new List<Uri>();
    internal FakeServer(params Func<HttpResponseMessage>[] answers) { replies = new Queue<Func<HttpResponseMessage>>(answers); }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        Requests.Add(request.RequestUri);
        // With answers a and b, the first request gets a, which is then dequeued. Every later
        // request gets b, since Count is 1 and Peek leaves it in place. Each call of the factory
        // builds a fresh response.
        return Task.FromResult(replies.Count > 1 ? replies.Dequeue()() : replies.Peek()());
    }
    internal static Func<HttpResponseMessage> Reply(HttpStatusCode status, byte[] body = null, string location = null) {
        return () => {
            // A missing body becomes an empty array, so Content is never null.
            var response = new HttpResponseMessage(status) { Content = new Body(body ?? new byte[0]) };
            if (location != null) response.Headers.Location = new Uri(location);
            return response;
        };
    }
    internal static Func<HttpResponseMessage> Json(string json) { return Reply(HttpStatusCode.OK, Encoding.UTF8.GetBytes(json)); }

    // A body sent without Content-Length, as the release server's stand-in sends it.
    sealed class Body : HttpContent {
        readonly byte[] bytes;
        internal Body(byte[] data) { bytes = data; }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) { return stream.WriteAsync(bytes, 0, bytes.Length); }
        /// <summary>
        /// Returning false means the length is unknown, so no Content-Length header is sent.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }
}

/// <summary>
/// The lock keeps Items whole when reports arrive from more than one thread.
/// </summary>
sealed class Collect<T> : IProgress<T> {
    internal readonly List<T> Items = new List<T>();
    public void Report(T value) { lock (Items) Items.Add(value); }
}

static class Release {
    /// <summary>
    /// 200000 bytes in a fixed pattern, so the digest is the same on every run.
    /// </summary>
    internal static readonly byte[] Installer = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
    internal static string Digest(byte[] bytes) {
        // Lowercase hex with no dashes, the form the feed writes after "sha256:".
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    internal static string Feed(string tag, bool showWhatsNew = true, string url = null) {
        string name = "Iris-Setup-" + tag.Substring(1) + "-x64.exe";
        // The feed lists an older asset-less release first, then the given tag. For "v0.79.0" the
        // asset is named Iris-Setup-0.79.0-x64.exe, and unless url is given it lives under
        // IrisLauncher.DownloadRoot.
        return "[{\"tag_name\":\"v0.78.112\",\"draft\":false,\"assets\":[]},{\"tag_name\":\"" + tag + "\",\"draft\":false,\"show_whats_new\":" +
            (showWhatsNew ? "true" : "false") + ",\"body\":\"New in " + tag.Substring(1) + "\\n- Faster start\",\"assets\":[{\"name\":\"" + name +
            "\",\"state\":\"uploaded\",\"size\":" + Installer.Length + ",\"digest\":\"sha256:" + Digest(Installer) + "\",\"browser_download_url\":\"" +
            (url ?? IrisLauncher.DownloadRoot + "releases/" + tag + "/" + name) + "\"}]}]";
    }
    internal static UpdateInfo Update(string notes = "New in 0.79.0") {
        return new UpdateInfo { Tag = "v0.79.0", Name = "Iris-Setup-0.79.0-x64.exe", Url = IrisLauncher.DownloadRoot + "releases/v0.79.0/Iris-Setup-0.79.0-x64.exe",
            Size = Installer.Length, Digest = Digest(Installer), Notes = notes };
    }
    internal static UpdateRetryOptions NoDelay(Action<UpdateAttempt> log = null) {
        // The delay completes at once, so retries run without waiting.
        return new UpdateRetryOptions { DelayAsync = (attempt, token) => Task.FromResult(0), Log = log };
    }
    internal static string Folder() {
        // A GUID name gives every call its own empty folder.
        string path = Path.Combine(Path.GetTempPath(), "IrisTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
    // A verified installer in a folder of its own, as DownloadAsync leaves it.
    internal static string Downloaded() {
        string path = Path.Combine(Folder(), "Iris-Setup-0.79.0-x64.exe");
        File.WriteAllBytes(path, Installer);
        return path;
    }
    /// <summary>
    /// A snapshot of the IrisUpdate-* folders currently in the temp folder.
    /// </summary>
    internal static string[] Downloads() { return Directory.GetDirectories(Path.GetTempPath(), "IrisUpdate-*"); }
}
