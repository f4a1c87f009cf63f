using System.Reflection;
using System.Text.RegularExpressions;

namespace Mmorpg.Launcher;

/// <summary>
/// The launcher's own version and the source it was built from, read from the
/// assembly metadata that the build writes.
/// </summary>
public sealed partial record LauncherIdentity(string Version, string SourceRevision)
{
    /// <summary>
    /// Exactly 16 lowercase hex characters. \z anchors at the true end, so a value with a trailing
    /// newline is rejected where $ would let it through.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{16}\\z")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Reads the identity from <paramref name="assembly"/>'s metadata, or returns
    /// <c>null</c> when it carries none.
    /// </summary>
    /// <remarks>
    /// <c>null</c> is how an unpackaged build says that it has nothing to compare.
    /// </remarks>
    public static LauncherIdentity? FromAssembly(Assembly? assembly)
    {
        if (assembly is null)
        {
            return null;
        }

        string? version = null;
        string? sourceRevision = null;
        // If a key appears more than once, the last attribute read wins.
        foreach (AssemblyMetadataAttribute attribute in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attribute.Key == "LauncherVersion")
            {
                version = attribute.Value;
            }
            else if (attribute.Key == "LauncherSourceRevision")
            {
                sourceRevision = attribute.Value;
            }
        }

        // A build that carries only one of the two keys counts as unpackaged, the same as one that
        // carries neither.
        if (version is null || sourceRevision is null)
        {
            return null;
        }

        // Both values are held to a pattern rather than merely non-empty — a
        // metadata value is an input, not a constant.
        if (!VersionPattern().IsMatch(version)
            || !Manifests.RevisionPattern().IsMatch(sourceRevision))
        {
            return null;
        }

        return new LauncherIdentity(version, sourceRevision);
    }

    /// <summary>The launcher this process is, or <c>null</c> for an unpackaged build.</summary>
    public static LauncherIdentity? Running => FromAssembly(Assembly.GetEntryAssembly());

    /// <summary>
    /// One line naming the running launcher.
    /// </summary>
    public static string StatusLine(LauncherIdentity? identity)
    {
        return identity is null
            ? "Launcher version: unpackaged"
            : $"Launcher version: {identity.Version} (source {identity.SourceRevision})";
    }

    /// <summary>
    /// Unlike StatusLine, this has no "Launcher version:" prefix.
    /// </summary>
    public override string ToString()
    {
        return $"{Version} (source {SourceRevision})";
    }
}
