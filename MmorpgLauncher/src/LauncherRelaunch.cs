using System.ComponentModel;
using System.Diagnostics;

namespace Mmorpg.Launcher;

/// <summary>
/// Restarting into the launcher's new version once a self-update has landed on
/// disk.
/// </summary>
public sealed record LauncherRelaunch(string ExecutablePath, IReadOnlyList<string> Arguments)
{
    /// <summary>
    /// Passed through verbatim when set, instead of <see cref="Arguments" />, so an
    /// already quoted command line is kept as it is.
    /// </summary>
    public string? RawArguments { get; init; }

    public ProcessStartInfo StartInfo()
    {
        // The new process runs in its executable's folder, or the current one when the path has no
        // folder.
        ProcessStartInfo start = new(ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(ExecutablePath) ?? Environment.CurrentDirectory,
        };
        // Process.Start refuses a start with both Arguments and ArgumentList set, so only one is
        // filled.
        if (RawArguments is not null)
        {
            start.Arguments = RawArguments;
        }
        else
        {
            foreach (string argument in Arguments)
            {
                start.ArgumentList.Add(argument);
            }
        }
        return start;
    }

    /// <returns>
    /// The process that was spawned.
    /// </returns>
    public Process Start()
    {
        try
        {
            // A null process is refused like a failed start.
            return Process.Start(StartInfo())
                ?? throw new LauncherException("The updated launcher was installed but could not be started.");
        }
        catch (Exception error) when (error is Win32Exception or IOException or InvalidOperationException)
        {
            throw new LauncherException("The updated launcher was installed but could not be started.", error);
        }
    }
}
