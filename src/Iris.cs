/*
 * Plain data types carry an update through startup: a check result holds status, attempt count,
 * failure code and optional update details; retry options set attempt limits, timeouts and
 * backoff; a failure exception tags errors with a code and transient flag; a services holder
 * exposes each startup step as a replaceable delegate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;

internal sealed class UpdateInfo {
  internal string Tag;
  internal string Name;
  internal string Url;
  internal string Digest;
  internal string Notes;
  internal long Size;
}

internal sealed class UpdateCheckResult {
  internal UpdateCheckStatus Status;
  internal UpdateInfo Update;
  internal int Attempts;
  internal string FailureCode;
}

internal sealed class UpdateAttempt {
  internal string Operation;
  internal string Code;
  internal int Attempt;
  internal int Maximum;
}

internal sealed class UpdateRetryOptions {
  internal int MaximumAttempts = 3;
  internal TimeSpan FeedTimeout = TimeSpan.FromSeconds(10);
  internal TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);
  /// <summary>
  /// The default backoff waits the attempt number in seconds, so attempt 2 waits 2000 ms, and the
  /// token can cancel the wait.
  /// </summary>
  internal Func<int, CancellationToken, Task> DelayAsync = (attempt, token) =>
    Task.Delay(attempt * 1000, token);
  internal int AttemptOffset;
  internal int ReportedMaximum;
  internal Action<UpdateAttempt> Log;
}

internal sealed class UpdateFailureException : IOException {
  internal readonly string Code;
  internal readonly bool Transient;
  /// <summary>
  /// The code is also passed to the base constructor, so it doubles as the exception message.
  /// </summary>
  internal UpdateFailureException(string code, bool transient) : base(code) {
    Code = code; Transient = transient;
  }
}

internal sealed class HybridStartupServices {
  internal bool SkipUpdate;
  /// <summary>
  /// Copied from the launcher's tag when this object is constructed.
  /// </summary>
  internal string CurrentTag = IrisLauncher.CurrentTag;
  internal UpdateRetryOptions Options = new UpdateRetryOptions();
  internal Func<UpdateRetryOptions, CancellationToken,
                Task<UpdateCheckResult>> Check;
  internal Func<UpdateInfo, bool> Confirm;
  internal Func<UpdateInfo, UpdateRetryOptions, CancellationToken,
                Task<string>> Download;
  internal Action<UpdateInfo, string> Install;
  internal Action StartRuntime;
  internal Action<UpdateRetryOptions> StartBackground;
  internal Action<string> Failure;
}
