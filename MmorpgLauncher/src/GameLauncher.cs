/*
 * Builds and starts the game client process from a release directory. StartInfo validates the
 * release, resolves its entrypoint and, on Windows when the validated entrypoint equals the
 * platform's own, runs a user-data migration on the Godot app_userdata folder first. It then
 * copies the launcher's environment, filters it through LaunchEnvironment and makes the result the
 * child's whole environment. Start wraps StartInfo and turns startup failures into
 * LauncherException.
 */
using System.Diagnostics;

namespace Mmorpg.Launcher;

public static class GameLauncher
{
    /// <summary>
    /// Variables whose names begin with any of these prefixes are dropped, compared
    /// case-sensitively: "DOTNET_ROOT" is removed but "dotnet_root" is kept.
    /// </summary>
    private static readonly string[] StrippedPrefixes =
    [
        "MMORPG_",
        "DOTNET_",
        "COREHOST_",
        "CORECLR_",
        "COMPlus_",
        "DYLD_"
    ];

    /// <summary>
    /// Exact names dropped on top of the prefixes; the match is ordinal, so the proxy variables are
    /// listed in both cases.
    /// </summary>
    private static readonly HashSet<string> StrippedNames = new(StringComparer.Ordinal)
    {
        "POSTGRES_PASSWORD",
        "GODOT4",
        "GODOT_BIN",
        "MONO_PATH",
        "MONO_ENV_OPTIONS",
        "SSLKEYLOGFILE",
        "HTTP_PROXY",
        "HTTPS_PROXY",
        "ALL_PROXY",
        "NO_PROXY",
        "http_proxy",
        "https_proxy",
        "all_proxy",
        "no_proxy"
    };

    /// <summary>
    /// Returns a new ordinal-keyed copy of source without stripped variables, leaving source
    /// unchanged.
    /// </summary>
    public static Dictionary<string, string> LaunchEnvironment(
        IDictionary<string, string> source,
        string releaseDirectory)
    {
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in source)
        {
            if (!StrippedPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)) &&
                !StrippedNames.Contains(key))
            {
                environment[key] = value;
            }
        }

        // Set after filtering, so it survives the MMORPG_ prefix rule and replaces any inherited
        // value; a relative releaseDirectory resolves against the current working directory.
        environment["MMORPG_CLIENT_ENDPOINTS"] =
            Path.GetFullPath(Path.Combine(releaseDirectory, "client-endpoints.json"));
        return environment;
    }

    public static ProcessStartInfo StartInfo(
        string releaseDirectory,
        LauncherPlatform platform,
        IEnumerable<string> arguments)
    {
        var identity = ReleaseValidator.Validate(releaseDirectory, platform);
        var program = LauncherPlatform.PathIn(releaseDirectory, identity.Entrypoint);
        if (identity.Entrypoint == platform.Entrypoint && OperatingSystem.IsWindows())
        {
            Renaming.MigrateGodotUserData(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Godot",
                "app_userdata"));
        }

        // Shell execution is off so ArgumentList and the replaced Environment take effect; the
        // client runs from its own folder.
        var startInfo = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(program)!
        };
        foreach (var argument in arguments)
        {
            // Each argument is added whole, so the runtime does the quoting.
            startInfo.ArgumentList.Add(argument);
        }

        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            // Entries whose key or value is not a string are skipped.
            if (entry.Key is string key && entry.Value is string value)
            {
                current[key] = value;
            }
        }

        // Cleared first so only the filtered set reaches the child.
        startInfo.Environment.Clear();
        foreach (var (key, value) in LaunchEnvironment(current, releaseDirectory))
        {
            startInfo.Environment[key] = value;
        }

        return startInfo;
    }

    public static Process Start(
        string releaseDirectory,
        LauncherPlatform platform,
        IEnumerable<string> arguments)
    {
        var startInfo = StartInfo(releaseDirectory, platform, arguments);
        try
        {
            // A null from Process.Start becomes a LauncherException.
            return Process.Start(startInfo) ??
                   throw new LauncherException("The current client was installed but could not be started.");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException or
                                              InvalidOperationException)
        {
            // Only these three types are wrapped; errors from StartInfo, called outside the try,
            // pass through unchanged.
            throw new LauncherException("The current client was installed but could not be started.", exception);
        }
    }
}
