#if NETFRAMEWORK
using System.Text.RegularExpressions;

namespace Mmorpg.Launcher;

// .NET Framework has no regex source generator: the patterns of the [GeneratedRegex]
// methods are compiled here instead.
[AttributeUsage(AttributeTargets.Method)]
internal sealed class GeneratedRegexAttribute(string pattern) : Attribute
{
    public string Pattern { get; } = pattern;
}

public static partial class LauncherDescriptors
{
    private static readonly Regex Version = new("^[0-9a-f]{16}\\z", RegexOptions.Compiled);

    private static partial Regex VersionPattern() => Version;
}

public sealed partial record LauncherIdentity
{
    private static readonly Regex VersionText = new("^[0-9a-f]{16}\\z", RegexOptions.Compiled);

    private static partial Regex VersionPattern() => VersionText;
}

public static partial class Manifests
{
    private static readonly Regex ReleaseId = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z", RegexOptions.Compiled);
    private static readonly Regex Revision = new("^[0-9a-f]{40}\\z", RegexOptions.Compiled);
    private static readonly Regex Sha256 = new("^[0-9a-f]{64}\\z", RegexOptions.Compiled);
    private static readonly Regex WorldVersionText =
        new("^[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9a-f]{12}\\z", RegexOptions.Compiled);

    internal static partial Regex ReleaseIdPattern() => ReleaseId;
    internal static partial Regex RevisionPattern() => Revision;
    internal static partial Regex Sha256Pattern() => Sha256;
    internal static partial Regex WorldVersionPattern() => WorldVersionText;
}
#endif
