/*
 * Validates the launcher's self-update descriptor and the URLs it points to. Urls checks that a
 * URL is HTTPS with no credentials or fragment, and reduces it to a host and port pair.
 * ResolveArchiveUrl uses that pair to keep an archive link on the manifest server's origin.
 * LauncherDescriptors parses a size-capped JSON payload and then checks its fields in a fixed
 * order: schema, platform, version, revision, files, archive and publishedAt. Failures tied to a
 * field are raised as a generic outer exception whose inner exception names the field, and
 * OffendingField reads that back.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mmorpg.Launcher;

public static class Urls
{
    public static (string Host, int Port) HttpsOrigin(string url, string description)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new LauncherException($"{description} is not a valid HTTPS URL.");
        }
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(uri.Host) ||
            uri.UserInfo.Length > 0 ||
            uri.Fragment.Length > 0 ||
            url.Contains('#') || url.Contains('@'))
        {
            throw new LauncherException($"{description} must be an HTTPS URL without credentials or a fragment.");
        }
        var port = uri.IsDefaultPort ? 443 : uri.Port;
        if (port is < 1 or > 65535)
        {
            throw new LauncherException($"{description} has an invalid port.");
        }
        return (uri.Host.TrimEnd('.').ToLowerInvariant(), port);
    }

    public static string ResolveArchiveUrl(string manifestUrl, string archiveValue)
    {
        if (string.IsNullOrEmpty(archiveValue))
        {
            throw new LauncherException("Release archive URL must be a non-empty string.");
        }
        if (archiveValue.Contains('#') || archiveValue.Contains('@'))
        {
            throw new LauncherException("Release archive URL contains forbidden URL components.");
        }
        string combined;
        // A rooted path such as "/files/a.zip" can parse as an absolute file URI, so a leading '/'
        // sends the value to relative resolution instead.
        if (Uri.TryCreate(archiveValue, UriKind.Absolute, out var absolute) &&
            absolute.Scheme.Length > 0 && !archiveValue.StartsWith('/'))
        {
            combined = archiveValue;
        }
        else
        {
            if (archiveValue.StartsWith("//", StringComparison.Ordinal))
            {
                throw new LauncherException("Release archive URL must not be scheme-relative.");
            }
            if (!Uri.TryCreate(new Uri(manifestUrl, UriKind.Absolute), archiveValue, out var resolved))
            {
                throw new LauncherException("Release archive URL is not a valid HTTPS URL.");
            }
            combined = resolved.AbsoluteUri;
        }

        // Both URLs must give the same host and port pair, so an http or cross-host archive fails
        // here even after relative resolution.
        var archiveOrigin = HttpsOrigin(combined, "Release archive URL");
        var manifestOrigin = HttpsOrigin(manifestUrl, "Manifest URL");
        if (archiveOrigin != manifestOrigin)
        {
            throw new LauncherException("Release archive URL must use the manifest server's HTTPS origin.");
        }
        return combined;
    }
}

public sealed record LauncherDescriptor(
    string Platform,
    string LauncherVersion,
    string SourceRevision,
    IReadOnlyList<string> Files,
    ArchiveInfo Archive,
    string PublishedAt,
    string ArchiveUrl);

public static partial class LauncherDescriptors
{
    /// <summary>
    /// \z rather than $ so a trailing newline cannot match. Versions are exactly 16 lowercase hex
    /// digits.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{16}\\z")]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Allows 1 to 128 characters with no leading dot, which excludes "." and "..". Also refuses
    /// surrounding whitespace, path separators and control characters, so each name is a single
    /// path segment.
    /// </summary>
    internal static bool IsPlainFileName(string name) =>
        name.Length is > 0 and <= 128 && name[0] != '.' && name.Trim() == name &&
        !name.Contains('/') && !name.Contains('\\') && !name.Any(char.IsControl);

    private static LauncherException Invalid(string field, Exception? inner = null) =>
        new("Launcher descriptor is invalid.", new LauncherException(
            $"Launcher descriptor field '{field}' is invalid.", inner));

    /// <summary>
    /// Returns the inner message text, such as "Launcher descriptor field 'files' is invalid.".
    /// Errors thrown without Invalid, such as a schema or platform mismatch, have no inner
    /// exception, so this gives null for them.
    /// </summary>
    public static string? OffendingField(Exception error) => error.InnerException?.Message;

    /// <summary>
    /// Reads only the platform field, after the size and field-set checks in Exact. This lets a
    /// caller pick the LauncherPlatform before calling Parse. A missing or unknown name throws
    /// Invalid("platform").
    /// </summary>
    public static LauncherPlatform DeclaredPlatform(byte[] payload)
    {
        var root = Exact(payload);
        var name = StrictJson.AsString(root["platform"]);
        var platform = name is null ? null : LauncherPlatform.Find(name);
        return platform ?? throw Invalid("platform");
    }

    /// <summary>
    /// legacy switches the expected file set from Limits.LauncherFiles to
    /// Limits.LegacyLauncherFiles. Only schemaVersion 2 is accepted.
    /// </summary>
    public static LauncherDescriptor Parse(
        byte[] payload, string descriptorUrl, LauncherPlatform platform, bool legacy = false)
    {
        var root = Exact(payload);
        if (!StrictJson.IsInteger(root["schemaVersion"], out var schema) || schema != 2)
        {
            throw new LauncherException("Launcher descriptor uses an unsupported schema version.");
        }
        if (StrictJson.AsString(root["platform"]) != platform.Name)
        {
            throw new LauncherException($"Launcher descriptor is not for {platform.Name}.");
        }
        var version = StrictJson.AsString(root["launcherVersion"]);
        if (version is null || !VersionPattern().IsMatch(version))
        {
            throw Invalid("launcherVersion");
        }
        var revision = StrictJson.AsString(root["sourceRevision"]);
        if (revision is null || !Manifests.RevisionPattern().IsMatch(revision))
        {
            throw Invalid("sourceRevision");
        }
        var files = Files(root["files"], platform, legacy);
        var (archive, archiveUrl) = Archive(root["archive"], descriptorUrl);
        // Only publishedAt can fail inside this try, so its error is tagged with that field.
        try { return new(platform.Name, version, revision, files, archive,
            Manifests.PublishedAt(root["publishedAt"]), archiveUrl); }
        catch (LauncherException error) { throw Invalid("publishedAt", error); }
    }

    private static Dictionary<string, JsonElement> Exact(byte[] payload)
    {
        // A payload over 64 KiB is refused before any parsing.
        if (payload.Length > 65536)
        {
            throw Invalid("document");
        }
        try
        {
            return StrictJson.ParseExactObject(
                payload, Limits.LauncherDescriptorFields, "Launcher descriptor");
        }
        catch (LauncherException error)
        {
            throw Invalid("document", error);
        }
    }

    /// <summary>
    /// The list must hold 1 to 32 unique plain names whose set equals the platform's expected set
    /// exactly. Order is not checked, and the names are returned in document order. A platform
    /// missing from the table is refused.
    /// </summary>
    private static IReadOnlyList<string> Files(
        JsonElement element, LauncherPlatform platform, bool legacy)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is < 1 or > 32)
        {
            throw Invalid("files");
        }
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in element.EnumerateArray())
        {
            var name = StrictJson.AsString(item);
            if (name is null || !IsPlainFileName(name) || !seen.Add(name))
            {
                throw Invalid("files");
            }
            names.Add(name);
        }
        var expected = legacy ? Limits.LegacyLauncherFiles : Limits.LauncherFiles;
        if (!expected.TryGetValue(platform.Name, out var exact) || !seen.SetEquals(exact))
        {
            throw Invalid("files");
        }
        return names.AsReadOnly();
    }

    private static (ArchiveInfo Archive, string Url) Archive(
        JsonElement element, string descriptorUrl)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("archive");
        }
        // Properties are collected by hand because EnumerateObject yields repeated keys, and
        // TryAdd turns a duplicate into an error naming it.
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!fields.TryAdd(property.Name, property.Value))
            {
                throw Invalid($"archive.{property.Name}");
            }
        }
        if (!fields.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(Limits.ArchiveFields))
        {
            throw Invalid("archive");
        }
        var sha = StrictJson.AsString(fields["sha256"]);
        if (sha is null || !Manifests.Sha256Pattern().IsMatch(sha))
        {
            throw Invalid("archive.sha256");
        }
        if (!StrictJson.IsInteger(fields["sizeBytes"], out var size) || size < 1)
        {
            throw Invalid("archive.sizeBytes");
        }
        // A size over 512 MiB gets its own message and is not wrapped as a field error.
        if (size > 536870912)
        {
            throw new LauncherException("Launcher package exceeds the allowed size.");
        }
        var url = StrictJson.AsString(fields["url"]);
        try
        {
            // The url may still be null here, and ResolveArchiveUrl rejects it as empty.
            // ArchiveInfo keeps the raw value, while the second item is the resolved URL.
            return (new ArchiveInfo(url, sha, size),
                Urls.ResolveArchiveUrl(descriptorUrl, url));
        }
        catch (LauncherException error)
        {
            throw Invalid("archive.url", error);
        }
    }
}
