/*
 * Loads the launcher configuration file into one or more region settings. Schema 1 describes one
 * unnamed region. Schema 2 adds a list of named regions with a default, and schema 3 also adds a
 * self-update section. Each schema 2 or 3 region is re-encoded as a schema 1 document and sent
 * through ReadRegion, so all schemas share one validation path. Every caFile is resolved against
 * the config file's directory, must stay inside it, and must contain a PEM certificate.
 */
using System.Text.RegularExpressions;

namespace Mmorpg.Launcher;

public sealed record LauncherConfig(string ManifestUrl, string CaPath, string Path)
{
    public string? RegionId { get; init; }
    public string? RegionName { get; init; }

    /// <summary>
    /// Example: root "/games/mmo" with RegionId "eu-west" gives "/games/mmo/regions/eu-west". The
    /// id pattern enforced in LoadRegions keeps the id a single lowercase segment.
    /// </summary>
    public string InstallRoot(string root) => RegionId is null
        ? System.IO.Path.GetFullPath(root)
        : System.IO.Path.GetFullPath(System.IO.Path.Combine(root, "regions", RegionId));

    public static LauncherConfig Load(string path, string? regionId = null)
    {
        var (regions, defaultRegion, _) = LoadRegions(path);
        // With no regionId, schema 1 matches because both its RegionId and default are null.
        // Naming a region against a schema 1 file finds nothing and throws. Ids are unique, so
        // SingleOrDefault sees at most one match.
        return regions.SingleOrDefault(region => region.RegionId == (regionId ?? defaultRegion))
            ?? throw new LauncherException("The selected region is not configured.");
    }

    /// <summary>
    /// Null for schema 1 and 2 files, which have no launcher section.
    /// </summary>
    public static LauncherUpdateConfig? LoadLauncherUpdate(string path) =>
        LoadRegions(path).Launcher;

    public static (IReadOnlyList<LauncherConfig> Regions, string? DefaultRegion, LauncherUpdateConfig? Launcher) LoadRegions(string path)
    {
        var fullPath = System.IO.Path.GetFullPath(path);
        var bytes = BoundedFiles.ReadBounded(fullPath, 16384, "Launcher configuration");
        // This first pass only reads schemaVersion. The exact field check happens once the schema
        // is known.
        var root = StrictJson.ParseObject(bytes, "Launcher configuration");
        if (!root.TryGetValue("schemaVersion", out var version) ||
            !StrictJson.IsInteger(version, out var schema))
        {
            throw new LauncherException("Launcher configuration uses an unsupported schema version.");
        }
        if (schema == 1)
        {
            return ([ReadRegion(fullPath, bytes)], null, null);
        }
        if (schema is not (2 or 3))
        {
            throw new LauncherException("Launcher configuration uses an unsupported schema version.");
        }
        var allowed = new HashSet<string>(["schemaVersion", "defaultRegion", "regions"]);
        if (schema == 3) allowed.Add("launcher");
        root = StrictJson.ParseExactObject(bytes, allowed, "Launcher configuration");
        var launcher = schema == 3 ? ReadLauncherSection(fullPath, root["launcher"]) : null;
        var defaultRegion = StrictJson.AsString(root["defaultRegion"]);
        if (root["regions"].ValueKind != System.Text.Json.JsonValueKind.Array ||
            root["regions"].GetArrayLength() is < 1 or > 32)
        {
            throw new LauncherException("Launcher regions must be a non-empty list.");
        }
        var regions = new List<LauncherConfig>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in root["regions"].EnumerateArray())
        {
            // The element is serialized back to bytes so ParseExactObject can check its fields.
            var fields = StrictJson.ParseExactObject(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(element),
                new HashSet<string> { "id", "name", "manifestUrl", "caFile" }, "Launcher region");
            var id = StrictJson.AsString(fields["id"]);
            var name = StrictJson.AsString(fields["name"]);
            // The id must start with a lowercase letter and be at most 32 characters of lowercase
            // letters, digits and '-'. The name must be 1 to 48 characters, already trimmed and
            // free of control characters.
            if (id is null || !Regex.IsMatch(id, "\\A[a-z][a-z0-9-]{0,31}\\z") ||
                !ids.Add(id) || name is null || name.Length is < 1 or > 48 ||
                name != name.Trim() || name.Any(char.IsControl))
            {
                throw new LauncherException("Launcher region identity is invalid or duplicated.");
            }
            // manifestUrl and caFile are copied as raw JSON values, so a non-string value is still
            // caught by ReadRegion.
            var regionJson = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                manifestUrl = fields["manifestUrl"],
                caFile = fields["caFile"]
            });
            var region = ReadRegion(fullPath, regionJson);
            regions.Add(region with { RegionId = id, RegionName = name });
        }
        // Checked after the loop so the default can name any listed region, whatever its position.
        if (defaultRegion is null || !ids.Contains(defaultRegion))
        {
            throw new LauncherException("The default region is not configured.");
        }
        return (regions.AsReadOnly(), defaultRegion, launcher);
    }

    private static LauncherConfig ReadRegion(string path, byte[] bytes)
    {
        var fullPath = System.IO.Path.GetFullPath(path);
        var root = StrictJson.ParseExactObject(bytes, Limits.ConfigFields, "Launcher configuration");
        if (!StrictJson.IsInteger(root["schemaVersion"], out var schema) || schema != 1)
        {
            throw new LauncherException("Launcher configuration uses an unsupported schema version.");
        }
        var manifestUrl = StrictJson.AsString(root["manifestUrl"])
            ?? throw new LauncherException("Launcher configuration manifestUrl must be a string.");
        // Called only to validate the URL; the origin it returns is discarded.
        Urls.HttpsOrigin(manifestUrl, "Manifest URL");
        return new LauncherConfig(manifestUrl, ResolveCa(fullPath, StrictJson.AsString(root["caFile"])), fullPath);
    }

    private static LauncherUpdateConfig ReadLauncherSection(string configPath, System.Text.Json.JsonElement element)
    {
        var fields = StrictJson.ParseExactObject(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(element),
            Limits.LauncherSectionFields, "Launcher self-update configuration");
        var url = StrictJson.AsString(fields["descriptorUrl"])
            ?? throw new LauncherException("Launcher configuration descriptorUrl must be a string.");
        Urls.HttpsOrigin(url, "Launcher descriptor URL");
        return new LauncherUpdateConfig(url, ResolveCa(configPath, StrictJson.AsString(fields["caFile"])));
    }

    private static string ResolveCa(string configPath, string? caValue)
    {
        // The separator checks are explicit because IsPathRooted does not treat a leading '\\' as
        // rooted on every platform.
        if (string.IsNullOrEmpty(caValue) || System.IO.Path.IsPathRooted(caValue) ||
            caValue.StartsWith('/') || caValue.StartsWith('\\'))
        {
            throw new LauncherException("Launcher configuration caFile must be a relative path.");
        }
        var configDirectory = System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(configPath)!);
        var combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(configDirectory, caValue));
        // The trailing separator stops a sibling such as "/opt/app2" from passing as inside
        // "/opt/app". The comparison is ordinal and case-sensitive.
        var prefix = configDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar) +
            System.IO.Path.DirectorySeparatorChar;
        if (!combined.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new LauncherException("Launcher configuration caFile escapes the launcher directory.");
        }
        // The file is read with a 1 MiB cap before its contents are checked.
        if (!BoundedFiles.ContainsPemCertificate(BoundedFiles.ReadBounded(
            combined, 1048576, "Launcher certificate authority")))
        {
            throw new LauncherException("Launcher certificate authority is not a PEM certificate bundle.");
        }
        return combined;
    }
}
