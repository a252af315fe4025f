/// <summary>
/// The five results an update check can report, from Disabled to Cancelled.
/// </summary>
internal enum UpdateCheckStatus {
    Disabled,
    Available,
    UpToDate,
    Failed,
    Cancelled
}
