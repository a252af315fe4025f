/// <summary>
/// The three ways startup can end: runtime, background or installer.
/// </summary>
internal enum HybridStartupOutcome {
    Runtime,
    Background,
    Installer
}
