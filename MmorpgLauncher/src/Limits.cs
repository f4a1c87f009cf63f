/*
 * Fixed lists of the exact field names for each of the launcher's JSON documents, suited to
 * StrictJson.ParseExactObject's required and optional sets. The file also holds the executable and
 * file names expected in the Windows launcher package, keyed by platform name.
 */
namespace Mmorpg.Launcher;

/// <summary>The exact field sets of the launcher's documents and the files of its packages.</summary>
public static class Limits
{
    public static readonly string[] LauncherDescriptorFields =
        ["schemaVersion", "platform", "launcherVersion", "sourceRevision", "files", "archive", "publishedAt"];

    public static readonly string[] ArchiveFields = ["url", "sha256", "sizeBytes"];

    public static readonly string[] ConfigFields = ["schemaVersion", "manifestUrl", "caFile"];

    public static readonly string[] LauncherSectionFields = ["descriptorUrl", "caFile"];

    public static readonly string[] WindowsSetupDescriptorFields =
        ["schemaVersion", "platform", "launcherVersion", "installer"];

    public static readonly string[] ManifestFields =
    [
        "schemaVersion", "releaseId", "sourceRevision", "gameplayProtocol", "chatProtocol",
        "platform", "entrypoint", "publishedAt", "archive"
    ];

    public static readonly string[] ManifestOptionalFields = ["worldVersion"];

    /// <summary>
    /// A release.json carries the manifest's fields without archive, so this list is derived from
    /// ManifestFields rather than repeated.
    /// </summary>
    public static readonly string[] ReleaseFields = ManifestFields.Where(field => field != "archive").ToArray();

    /// <summary>
    /// This is the same array instance as ManifestOptionalFields, so worldVersion is optional in
    /// both document kinds.
    /// </summary>
    public static readonly string[] ReleaseOptionalFields = ManifestOptionalFields;

    public static readonly string[] EndpointFields =
        ["version", "authUrl", "realmUrl", "zoneUrl", "chatUrl", "certificateAuthorityFile"];

    public static readonly string[] ReceiptFields = ["schemaVersion", "releaseId", "archiveSha256", "archiveSizeBytes"];

    /// <summary>
    /// The legacy lists below mirror these with a second pair of executable names.
    /// </summary>
    public static readonly IReadOnlyList<string> WindowsLauncherExecutables =
        ["Escaped Fae Launcher.exe", "escaped-fae-launcher.exe"];

    public static readonly IReadOnlyList<string> LegacyWindowsLauncherExecutables =
        ["MMORPG Launcher.exe", "mmorpg-launcher.exe"];

    /// <summary>
    /// Keyed by platform name with ordinal comparison. Only WindowsX64 has an entry: its two
    /// executables plus launcher-config.json and ca.pem.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> LauncherFiles =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            [LauncherPlatform.WindowsX64.Name] = [.. WindowsLauncherExecutables, "launcher-config.json", "ca.pem"]
        };

    /// <summary>
    /// Same shape as LauncherFiles, built from the legacy executable names.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> LegacyLauncherFiles =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            [LauncherPlatform.WindowsX64.Name] = [.. LegacyWindowsLauncherExecutables, "launcher-config.json", "ca.pem"]
        };
}
