/*
 * Tests update checking and downloading against FakeServer. It covers how tags compare, including
 * pre-releases and two-part legacy tags, and that a malformed current tag stops the check before
 * any request. It also covers choosing a newer release with its installer asset, and which feed
 * failures are retried and which end at once. For downloads it covers size and digest checks,
 * progress reports and the codes reported for each attempt, and refusing a redirect to another
 * host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UpdateFeedTests {
    [Fact]
    public void ReleaseTagsOrderPreReleasesAndLegacyTags() {
        // Ordering: beta before rc, rc before the release, and the release before the next patch's
        // pre-release.
        Assert.True(IrisLauncher.CompareTags("v0.79.0-beta.2", "v0.79.0-rc.1") < 0);
        Assert.True(IrisLauncher.CompareTags("v0.79.0-rc.1", "v0.79.0") < 0);
        Assert.True(IrisLauncher.CompareTags("v0.79.0", "v0.79.1-beta.1") < 0);
        // A two-part legacy tag vX.Y compares as v0.X.Y, so v78.72 equals v0.78.72 and sorts below
        // v0.78.112.
        Assert.Equal(0, IrisLauncher.CompareTags("v78.72", "v0.78.72"));
        Assert.True(IrisLauncher.CompareTags("v78.72", "v0.78.112") < 0);
        Assert.True(IrisLauncher.CompareTags("v0.78.112", "v1.0") < 0);
    }

    [Fact]
    public async Task MalformedCurrentTagDisablesChecks() {
        // A tag without the leading v has no key.
        Assert.Null(IrisLauncher.TagKey("0.78.112"));
        // CompareTags throws on an unparsable tag instead of ordering it.
        Assert.Throws<FormatException>(() => IrisLauncher.CompareTags("v0.78.112", "latest"));
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.79.0")));
        var result = await IrisLauncher.CheckFeedAsync("latest", server);
        // An unreadable current tag disables the check, and no request is made.
        Assert.Equal(UpdateCheckStatus.Disabled, result.Status);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task NewerReleaseIsChosenWithItsAsset() {
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.79.0")));
        var result = await IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag, server, options: Release.NoDelay());
        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal(1, result.Attempts);
        // The only request goes to the feed address.
        Assert.Equal(new Uri(IrisLauncher.Feed), server.Requests.Single());
        UpdateInfo update = result.Update;
        Assert.Equal("v0.79.0", update.Tag);
        Assert.Equal(Release.Installer.Length, update.Size);
        Assert.Equal(Release.Digest(Release.Installer), update.Digest);
        // The release body becomes the notes.
        Assert.Equal("New in 0.79.0\n- Faster start", update.Notes);
        // With show_whats_new false, the notes are empty. ChooseUpdate reads the feed text
        // directly.
        Assert.Equal("", IrisLauncher.ChooseUpdate(Release.Feed("v0.79.0", showWhatsNew: false), IrisLauncher.CurrentTag).Notes);
    }

    [Fact]
    public async Task OlderReleaseLeavesIrisUpToDate() {
        // A feed whose newest release is older than the current tag.
        var server = new FakeServer(FakeServer.Json(Release.Feed("v0.78.100")));
        var result = await IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag, server, options: Release.NoDelay());
        Assert.Equal(UpdateCheckStatus.UpToDate, result.Status);
        Assert.Null(result.Update);
    }

    [Fact]
    public async Task ServerErrorIsRetried() {
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.ServiceUnavailable), FakeServer.Json(Release.Feed("v0.79.0")));
        var result = await IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag, server, options: Release.NoDelay());
        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        // The 503 costs one attempt and the feed arrives on the second.
        Assert.Equal(2, result.Attempts);
    }

    [Theory]
    [InlineData(404, "[]", "http_404")]
    [InlineData(200, "<html>maintenance</html>", "invalid_feed")]
    [InlineData(200, "NO_ASSET", "invalid_update")]
    public async Task FeedFailuresAreNotRetried(int status, string body, string code) {
        // The feed is valid, but its installer lives on another host.
        if (body == "NO_ASSET") body = Release.Feed("v0.79.0", url: "https://elsewhere.example/Iris-Setup-0.79.0-x64.exe");
        // A good second reply is queued, so a retry would have succeeded. Asserting a single
        // request shows that none was made.
        var server = new FakeServer(FakeServer.Reply((HttpStatusCode)status, System.Text.Encoding.UTF8.GetBytes(body)), FakeServer.Json(Release.Feed("v0.79.0")));
        var result = await IrisLauncher.CheckFeedAsync(IrisLauncher.CurrentTag, server, options: Release.NoDelay());
        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Equal(code, result.FailureCode);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task DownloadKeepsTheServedBytesAndReportsProgress() {
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.OK, Release.Installer));
        var progress = new Collect<int>();
        var attempts = new Collect<UpdateAttempt>();
        // The body comes without Content-Length.
        string path = await IrisLauncher.DownloadAsync(Release.Update(), progress, CancellationToken.None, server, Release.NoDelay(), attempts);
        try {
            Assert.Equal(Release.Installer, File.ReadAllBytes(path));
            // Progress ends at 100 percent.
            Assert.Equal(100, progress.Items.Last());
            Assert.Equal(new[] { "downloading", "verified" }, attempts.Items.Select(a => a.Code));
            Assert.Equal(new Uri(Release.Update().Url), server.Requests.Single());
        } finally { IrisLauncher.RemoveDownload(path); }
    }

    [Fact]
    public async Task DigestMismatchFailsAndLeavesNoFile() {
        var before = Release.Downloads();
        var tampered = (byte[])Release.Installer.Clone();
        // Same length, different bytes, so only the digest check can catch it.
        tampered[1000] ^= 0xFF;
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.OK, tampered));
        var error = await Assert.ThrowsAsync<UpdateFailureException>(() =>
            IrisLauncher.DownloadAsync(Release.Update(), null, CancellationToken.None, server, Release.NoDelay()));
        // A digest mismatch is not retried, and its folder is removed.
        Assert.Equal("checksum_mismatch", error.Code);
        Assert.Single(server.Requests);
        Assert.Equal(before, Release.Downloads());
    }

    [Fact]
    public async Task ShortDownloadIsRetried() {
        // The first reply stops after 5000 of the 200000 bytes. The second is whole.
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.OK, Release.Installer.Take(5000).ToArray()), FakeServer.Reply(HttpStatusCode.OK, Release.Installer));
        var attempts = new Collect<UpdateAttempt>();
        string path = await IrisLauncher.DownloadAsync(Release.Update(), null, CancellationToken.None, server, Release.NoDelay(), attempts);
        IrisLauncher.RemoveDownload(path);
        // The short body is reported as incomplete_download and retried. Attempt 2 succeeds.
        Assert.Equal(new[] { "downloading", "incomplete_download", "retrying", "downloading", "verified" }, attempts.Items.Select(a => a.Code));
        Assert.Equal(2, attempts.Items.Last().Attempt);
    }

    [Fact]
    public async Task RedirectToAnotherHostIsRefused() {
        // A 302 that points to another host.
        var server = new FakeServer(FakeServer.Reply(HttpStatusCode.Found, location: "https://elsewhere.example/releases/v0.79.0/Iris-Setup-0.79.0-x64.exe"));
        var error = await Assert.ThrowsAsync<UpdateFailureException>(() =>
            IrisLauncher.DownloadAsync(Release.Update(), null, CancellationToken.None, server, Release.NoDelay()));
        Assert.Equal("invalid_address", error.Code);
        // The redirect is not followed: the only request is the original address.
        Assert.Single(server.Requests);
    }
}
