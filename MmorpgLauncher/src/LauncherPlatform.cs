using System.Runtime.InteropServices;

namespace Mmorpg.Launcher;

/// <summary>
/// A platform the launcher knows how to run and update for.
/// </summary>
/// <remarks>
/// The legacy entry points (<c>MMORPG.exe</c>, <c>MMORPG.app/Contents/MacOS/MMORPG</c>)
/// are kept as a second accepted layout so an install that predates the rename still
/// launches and updates.
/// </remarks>
public sealed record LauncherPlatform(
    string Name,
    string Entrypoint,
    bool RequiresExecutableBit,
    string LegacyEntrypoint)
{
    public static readonly LauncherPlatform WindowsX64 = new(
        "windows-x64",
        "Escaped Fae.exe",
        RequiresExecutableBit: false,
        "MMORPG.exe");

    // The macOS target is a whole .app bundle, entered through its executable.
    public static readonly LauncherPlatform MacOsArm64 = new(
        "macos-arm64",
        "Escaped Fae.app/Contents/MacOS/Escaped Fae",
        RequiresExecutableBit: true,
        "MMORPG.app/Contents/MacOS/MMORPG");

    /// <summary>
    /// Find and Running choose only from this list, so a new platform must be added here too.
    /// </summary>
    public static readonly IReadOnlyList<LauncherPlatform> All = [WindowsX64, MacOsArm64];

    /// <summary>The platform named by a release member's <c>platform</c> field, or null.</summary>
    public static LauncherPlatform? Find(string name)
    {
        // Names are matched exactly and case-sensitively. An unknown name gives null.
        return All.FirstOrDefault(platform => platform.Name == name);
    }

    /// <summary>The platform this process is running on, or null where the launcher
    /// has no release target to update for.</summary>
    public static LauncherPlatform? Running
    {
        get
        {
            // Any other OS and architecture pair, such as Windows on Arm64 or macOS on x64, falls
            // through to null.
            if (OperatingSystem.IsWindows()
                && RuntimeInformation.OSArchitecture == Architecture.X64)
            {
                return WindowsX64;
            }
            if (OperatingSystem.IsMacOS()
                && RuntimeInformation.OSArchitecture == Architecture.Arm64)
            {
                return MacOsArm64;
            }
            return null;
        }
    }

    /// <summary>
    /// <see cref="Entrypoint" />, split into the relative path segments a release member is
    /// keyed by.
    /// </summary>
    public string[] EntrypointParts => Entrypoint.Split('/');

    /// <summary>Whether <paramref name="entrypoint" /> is this platform's launch file, current or legacy.</summary>
    public bool IsEntrypoint(string entrypoint)
    {
        // Both sides are the '/'-separated manifest form, compared ordinally, so case and the
        // separator must match exactly.
        return string.Equals(entrypoint, Entrypoint, StringComparison.Ordinal)
            || string.Equals(entrypoint, LegacyEntrypoint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Where <paramref name="entrypoint" /> (one manifest member, as
    /// <see cref="EntrypointParts" />) is under <paramref name="releaseDirectory" />.
    /// </summary>
    public static string PathIn(string releaseDirectory, string entrypoint)
    {
        // Each segment is passed separately so the platform's own separator is used. For example,
        // "Escaped Fae.app/Contents/MacOS/Escaped Fae" becomes four segments under the release
        // directory.
        return Path.Combine([releaseDirectory, .. entrypoint.Split('/')]);
    }
}
