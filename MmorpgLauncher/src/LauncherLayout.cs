namespace Mmorpg.Launcher;

/// <summary>
/// Where the executables live inside a launcher install.
/// </summary>
public static class LauncherLayout
{
    /// <summary>
    /// The directory, inside the install, that command-line launchers are moved
    /// into.
    /// </summary>
    public const string ToolsFolder = "tools";

    /// <summary>A release member that is not a tool file stays at the top level of the install.</summary>
    public static string InstalledRelativePath(string packageName)
    {
        // Matching is ordinal, so a name differing only in case stays at the top level.
        return ToolFiles.Contains(packageName)
            ? Path.Combine(ToolsFolder, packageName)
            : packageName;
    }

    /// <summary>Where a release member is on the disk of the install it belongs to.</summary>
    public static string InstalledPath(string root, string packageName)
    {
        return Path.Combine(root, InstalledRelativePath(packageName));
    }

    /// <summary>
    /// Resolves the install's root from the running launcher's own executable
    /// directory: where <c>launcher-config.json</c> already is, or one level up
    /// when that executable has itself been moved into <see cref="ToolsFolder"/>.
    /// </summary>
    public static string RootFor(string executableDirectory)
    {
        // A trailing separator is trimmed so GetFileName below yields the folder's name rather
        // than an empty string.
        string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableDirectory));
        if (File.Exists(Path.Combine(directory, "launcher-config.json")))
        {
            return directory;
        }

        // Only a folder named tools, in any case, is stepped out of, and only when its parent
        // holds the configuration.
        if (string.Equals(Path.GetFileName(directory), ToolsFolder, StringComparison.OrdinalIgnoreCase))
        {
            string? parent = Path.GetDirectoryName(directory);
            if (parent is not null && File.Exists(Path.Combine(parent, "launcher-config.json")))
            {
                return parent;
            }
        }

        // With no configuration found either way, the executable directory itself is the root.
        return directory;
    }

    /// <summary>The running launcher's own install root, at whatever depth it sits.</summary>
    public static string RunningRoot => RootFor(AppContext.BaseDirectory);

    /// <summary>The running launcher's own configuration file.</summary>
    public static string RunningConfig => Path.Combine(RunningRoot, "launcher-config.json");

    /// <summary>
    /// Where the updated program lives after a self-update.
    /// </summary>
    /// <returns>
    /// The fixed <paramref name="executablePath"/> unchanged when it is not a
    /// member of a release; otherwise the same member under <paramref name="root"/>
    /// at its installed location.
    /// </returns>
    /// <remarks>
    /// This is what spares the relaunch from special-casing a moved command-line
    /// launcher.
    /// </remarks>
    public static string RelaunchPath(
        string root,
        string executablePath,
        LauncherPlatform platform)
    {
        string name = Path.GetFileName(executablePath);
        // The executable's name matches a member case-insensitively, but the member's own spelling
        // picks the installed location; a platform without a member list keeps the path as given.
        if (Limits.LauncherFiles.TryGetValue(platform.Name, out IReadOnlyList<string>? members)
            && members.FirstOrDefault(member =>
                string.Equals(member, name, StringComparison.OrdinalIgnoreCase)) is { } member)
        {
            return InstalledPath(root, member);
        }

        return executablePath;
    }

    /// <summary>
    /// Moves a legacy install's command-line launcher(s) into <see cref="ToolsFolder"/>.
    /// </summary>
    /// <returns>
    /// A progress line, a failure line, or null when there was nothing to move.
    /// </returns>
    /// <remarks>
    /// Windows-only. Every legacy top-level file in <see cref="ToolFiles"/>
    /// is moved, not only the one running this update.
    /// </remarks>
    public static string? MoveToolsIntoPlace(string root, LauncherPlatform platform)
    {
        if (platform != LauncherPlatform.WindowsX64)
        {
            return null;
        }

        // A folder without both the configuration and the launcher program is
        // not an install to migrate.
        if (!File.Exists(Path.Combine(root, "launcher-config.json"))
            || !File.Exists(Path.Combine(root, "Escaped Fae Launcher.exe")))
        {
            return null;
        }

        List<string> moved = new();
        foreach (string packageName in ToolFiles)
        {
            string oldPath = Path.Combine(root, packageName);
            if (!File.Exists(oldPath))
            {
                continue;
            }

            string newPath = InstalledPath(root, packageName);
            string preservedPath = newPath + ".old";
            bool hadInstalledFile = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
                // A file already in tools is kept as .old, replacing any earlier .old, so it can
                // be put back if the move fails.
                if (File.Exists(newPath))
                {
                    if (File.Exists(preservedPath))
                    {
                        File.Delete(preservedPath);
                    }

                    File.Move(newPath, preservedPath);
                    hadInstalledFile = true;
                }

                File.Move(oldPath, newPath);
                moved.Add(packageName);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                try
                {
                    // The backup is restored only if one was made and the failed move left the
                    // tools slot empty.
                    if (hadInstalledFile && !File.Exists(newPath))
                    {
                        File.Move(preservedPath, newPath);
                    }
                }
                catch (Exception restoreError)
                    when (restoreError is IOException or UnauthorizedAccessException)
                {
                    // Restoring the backup is best effort; the failed move is what gets reported.
                }

                // The first failure ends the loop; files moved before it stay moved and go
                // unreported.
                return
                    $"The command-line launcher could not be moved into {ToolsFolder}: {error.GetType().Name}.";
            }
        }

        return moved.Count == 0
            ? null
            : $"Moved {string.Join(", ", moved)} into {ToolsFolder}.";
    }

    /// <summary>
    /// The release members that belong in <see cref="ToolsFolder"/>.
    /// </summary>
    public static readonly ISet<string> ToolFiles = new HashSet<string>(StringComparer.Ordinal)
    {
        "escaped-fae-launcher.exe",
    };
}
