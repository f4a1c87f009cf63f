using System.IO.Compression;
using Mmorpg.Identity;

namespace Mmorpg.Launcher;

/// <summary>
/// What a self-check found.
/// </summary>
public sealed record LauncherCheck(LauncherCheckKind Kind, string? Version, string Detail = "")
{
    /// <summary>Whether the channel offers a newer release than the one running.</summary>
    public bool Behind => Kind == LauncherCheckKind.Available;

    /// <summary>
    /// The check's outcome as a short machine-readable token.
    /// </summary>
    public string Token =>
        Kind switch
        {
            LauncherCheckKind.Current => "current",
            LauncherCheckKind.Available => "available:" + Version,
            LauncherCheckKind.Unpackaged => "unpackaged",
            LauncherCheckKind.Unconfigured => "unconfigured",
            _ => "unknown",
        };
}
