namespace Mmorpg.Launcher;

/// <summary>Where and how the running launcher itself was started.</summary>
public sealed record LauncherProcess(
    string Directory,
    string ExecutablePath,
    IReadOnlyList<string> LauncherArguments,
    IReadOnlyList<string> GameArguments,
    string? RelaunchedFrom)
{
    /// <summary>The running launcher, or <c>null</c> if the runtime cannot say where it is.</summary>
    public static LauncherProcess? Running(
        IReadOnlyList<string> launcherArguments,
        IReadOnlyList<string> gameArguments,
        string? relaunchedFrom)
    {
        // ProcessPath is null when the runtime cannot determine it. In that case no
        // LauncherProcess is built at all.
        string? executablePath = Environment.ProcessPath;
        // Directory is LauncherLayout.RunningRoot, not the executable's folder.
        return executablePath is null
            ? null
            : new LauncherProcess(
                LauncherLayout.RunningRoot,
                executablePath,
                launcherArguments,
                gameArguments,
                relaunchedFrom);
    }

    /// <summary>
    /// Whether this is a pre-rename install, judged by the running executable's file name.
    /// </summary>
    public bool IsLegacy =>
        Limits.LegacyWindowsLauncherExecutables.Contains(
            Path.GetFileName(ExecutablePath),
            StringComparer.OrdinalIgnoreCase);
}
