namespace OTClientLauncher;

/// <summary>
/// Single action: install, update, or play.
/// </summary>
enum LauncherPrimaryAction
{
    /// <summary>
    /// As the zero value, this is what default(LauncherPrimaryAction) yields.
    /// </summary>
    Install,
    Update,
    Play,
    Checking,
}
