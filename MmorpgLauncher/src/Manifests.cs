/*
 * Parses and validates four JSON documents: release manifests, installed release metadata, client
 * endpoint configuration and install receipts. Each parser first calls StrictJson.ParseExactObject
 * with a field list from Limits, then checks fields one by one against regexes, fixed values or
 * numeric ranges. The first broken rule throws a LauncherException. Installed metadata is rebuilt
 * into a manifest-shaped document and sent through Parse, so both paths share the same identity
 * rules. InstallReceipt.ToJson writes the three values that ParseReceipt reads back under schema
 * version 1.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mmorpg.Launcher;

public sealed record ArchiveInfo(string Url, string Sha256, long SizeBytes);
public sealed record ReleaseIdentity(string ReleaseId, string SourceRevision, int GameplayProtocol, int ChatProtocol, string Platform, string Entrypoint, string PublishedAt, string? WorldVersion);
/// <summary>
/// ArchiveUrl is the URL resolved against the manifest URL by Urls.ResolveArchiveUrl, while
/// Archive.Url keeps the raw string from the manifest.
/// </summary>
public sealed record ReleaseManifest(ReleaseIdentity Identity, ArchiveInfo Archive, string ArchiveUrl)
{
    public string ReleaseId => Identity.ReleaseId;
}
public sealed record InstallReceipt(string ReleaseId, string ArchiveSha256, long ArchiveSizeBytes)
{
    /// <summary>
    /// Copies the release id and the archive digest and size from a parsed manifest, the same three
    /// values that ParseReceipt later validates.
    /// </summary>
    public static InstallReceipt For(ReleaseManifest manifest) => new(manifest.ReleaseId, manifest.Archive.Sha256, manifest.Archive.SizeBytes);
    /// <summary>
    /// The key names match the fields ParseReceipt reads, and schemaVersion 1 is the only version
    /// ParseReceipt accepts.
    /// </summary>
    public Dictionary<string, object?> ToJson() => new(StringComparer.Ordinal)
    {
        ["schemaVersion"] = 1,
        ["releaseId"] = ReleaseId,
        ["archiveSha256"] = ArchiveSha256,
        ["archiveSizeBytes"] = ArchiveSizeBytes
    };
}
public static partial class Manifests
{
    /// <summary>
    /// Allows 1 to 64 characters: a leading letter or digit, then letters, digits, dot, underscore
    /// or hyphen. "1.4.0-rc1" matches and ".hidden" does not. Using \z instead of $ rejects a
    /// trailing newline.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z")] internal static partial Regex ReleaseIdPattern();
    [GeneratedRegex("^[0-9a-f]{40}\\z")] internal static partial Regex RevisionPattern();
    [GeneratedRegex("^[0-9a-f]{64}\\z")] internal static partial Regex Sha256Pattern();
    /// <summary>
    /// Four dot-separated parts: three decimal numbers of up to nine digits and twelve lowercase
    /// hex characters, so "2.10.315.a1b2c3d4e5f6" matches.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9]{1,9}\\.[0-9a-f]{12}\\z")] internal static partial Regex WorldVersionPattern();

    /// <summary>Reads the optional world version compatibility label from a
    /// manifest document; returns null when it is absent or malformed.</summary>
    public static string? WorldVersion(IReadOnlyDictionary<string, JsonElement> document)
        => document.TryGetValue("worldVersion", out JsonElement value) && StrictJson.AsString(value) is { } text && WorldVersionPattern().IsMatch(text)
            ? text : null;

    /// <summary>
    /// Fields are checked in a fixed order and the first failure throws. manifestUrl is used only
    /// as the base for resolving the archive URL.
    /// </summary>
    public static ReleaseManifest Parse(byte[] payload, string manifestUrl, LauncherPlatform platform)
    {
        Dictionary<string, JsonElement> document = StrictJson.ParseExactObject(payload, Limits.ManifestFields, "Release manifest", Limits.ManifestOptionalFields);
        if (!StrictJson.IsInteger(document["schemaVersion"], out long schema) || schema != 1) throw new LauncherException("Release manifest uses an unsupported schema version.");
        if (StrictJson.AsString(document["releaseId"]) is not { } releaseId || !ReleaseIdPattern().IsMatch(releaseId)) throw new LauncherException("Release manifest releaseId is not a safe identifier.");
        if (StrictJson.AsString(document["sourceRevision"]) is not { } revision || !RevisionPattern().IsMatch(revision)) throw new LauncherException("Release manifest sourceRevision must be 40 lowercase hexadecimal characters.");
        int gameplay = Protocol(document["gameplayProtocol"], "gameplayProtocol"), chat = Protocol(document["chatProtocol"], "chatProtocol");
        if (StrictJson.AsString(document["platform"]) != platform.Name) throw new LauncherException("Release manifest is not for " + platform.Name + ".");
        string entrypoint = StrictJson.AsString(document["entrypoint"])!;
        // The manifest's platform must equal platform.Name, and its entrypoint must be one that
        // platform.IsEntrypoint accepts.
        if (!platform.IsEntrypoint(entrypoint)) throw new LauncherException("Release manifest entrypoint is not the fixed Escaped Fae application entrypoint.");
        string publishedAt = PublishedAt(document["publishedAt"]);
        // An omitted worldVersion keeps older, already-published manifests verifiable.
        // A present one must match its public wire shape.
        string? worldVersion = null;
        if (document.TryGetValue("worldVersion", out JsonElement worldElement))
        {
            if (StrictJson.AsString(worldElement) is not { } candidate || !WorldVersionPattern().IsMatch(candidate)) throw new LauncherException("Release manifest worldVersion must be MAJOR.MINOR.BUILD.SHA12.");
            worldVersion = candidate;
        }
        // The nested archive object is copied into an ordinal dictionary, so a repeated property
        // name throws instead of one value silently replacing the other.
        if (document["archive"].ValueKind != JsonValueKind.Object) throw new LauncherException("Release archive has unexpected or missing fields.");
        Dictionary<string, JsonElement> archive = new(StringComparer.Ordinal);
        foreach (JsonProperty property in document["archive"].EnumerateObject())
            if (!archive.TryAdd(property.Name, property.Value)) throw new LauncherException("JSON contains duplicate field '" + property.Name + "'.");
        // The set of names must equal Limits.ArchiveFields exactly, so both an extra field and a
        // missing field fail.
        if (!archive.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(Limits.ArchiveFields)) throw new LauncherException("Release archive has unexpected or missing fields.");
        if (StrictJson.AsString(archive["sha256"]) is not { } sha || !Sha256Pattern().IsMatch(sha)) throw new LauncherException("Release archive sha256 must be 64 lowercase hexadecimal characters.");
        // Accepts 1 through 2,147,483,648 bytes inclusive. This upper bound is one more than
        // int.MaxValue, which is why size is kept as a long.
        if (!StrictJson.IsInteger(archive["sizeBytes"], out long size) || size < 1 || size > 2_147_483_648L) throw new LauncherException("Release archive size is outside the allowed range.");
        string archiveUrl = Urls.ResolveArchiveUrl(manifestUrl, StrictJson.AsString(archive["url"])!);
        return new(new(releaseId, revision, gameplay, chat, platform.Name, entrypoint, publishedAt, worldVersion),
            new(StrictJson.AsString(archive["url"])!, sha, size), archiveUrl);
    }
    private static int Protocol(JsonElement value, string name)
    {
        // Limiting the value to 0..int.MaxValue keeps the cast below from overflowing, so
        // 2147483648 throws here rather than wrapping.
        if (!StrictJson.IsInteger(value, out long number) || number < 0 || number > int.MaxValue) throw new LauncherException("Release " + name + " must be a non-negative integer.");
        return (int)number;
    }
    internal static string PublishedAt(JsonElement element)
    {
        // The 64-character cap is applied before any date parsing is attempted.
        if (StrictJson.AsString(element) is not { } value || value.Length > 64) throw new LauncherException("Release publishedAt must be an ISO timestamp.");
        // AssumeUniversal would let a value with no offset parse as UTC, so the suffix test is
        // what rejects it. Only a trailing Z or a ±hh:mm offset passes. The original string is
        // returned unchanged.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out _) || (!value.EndsWith('Z') && !Regex.IsMatch(value, @"[+-]\d{2}:\d{2}\z"))) throw new LauncherException("Release publishedAt must include a timezone.");
        return value;
    }

    public static ReleaseIdentity ParseInstalledMetadata(byte[] payload, LauncherPlatform platform)
    {
        Dictionary<string, JsonElement> document = StrictJson.ParseExactObject(payload, Limits.ReleaseFields, "Installed release metadata", Limits.ReleaseOptionalFields);
        Dictionary<string, object?> synthetic = new(StringComparer.Ordinal);
        // Each value is turned back into a plain object so that it can be serialized again next to
        // the placeholder archive below.
        foreach ((string key, JsonElement value) in document) synthetic[key] = JsonSerializer.Deserialize<object>(value.GetRawText());
        // The archive is intentionally synthetic and never downloaded.
        synthetic["archive"] = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["url"] = "client.zip", ["sha256"] = new string('0', 64), ["sizeBytes"] = 1
        };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(synthetic);
        // The placeholder manifest URL exists only so that archive resolution succeeds. Returning
        // only Identity means the placeholder archive data never leaves this method.
        return Parse(bytes, "https://installed.invalid/manifest.json", platform).Identity;
    }
    public static void ValidateClientEndpoints(byte[] payload)
    {
        Dictionary<string, JsonElement> document = StrictJson.ParseExactObject(payload, Limits.EndpointFields, "Client endpoint configuration");
        if (!StrictJson.IsInteger(document["version"], out long version) || version != 1) throw new LauncherException("Client endpoint configuration uses an unsupported version.");
        // The authentication and character endpoints must use https, and the gameplay and chat
        // endpoints must use dtls.
        PublicEndpoint(document["authUrl"], "https", "Authentication endpoint"); PublicEndpoint(document["realmUrl"], "https", "Character endpoint");
        PublicEndpoint(document["zoneUrl"], "dtls", "Gameplay endpoint"); PublicEndpoint(document["chatUrl"], "dtls", "Chat endpoint");
        // Must equal "ca.pem" exactly, with no path and no other file name.
        if (StrictJson.AsString(document["certificateAuthorityFile"]) != "ca.pem") throw new LauncherException("Client endpoint configuration must use its bundled ca.pem file.");
    }
    private static void PublicEndpoint(JsonElement element, string scheme, string description)
    {
        string? value = StrictJson.AsString(element);
        // A single exception with one message is thrown for every failed check, so the message
        // does not show which rule failed.
        LauncherException invalid = new(description + " is invalid in the client endpoint configuration.");
        if (string.IsNullOrEmpty(value) || value != value.Trim() || value.Length > 2048) throw invalid;
        // A URL authority or colon can introduce another peer/scheme.  Require
        // a single DNS name or bracketed IPv6 authority with an explicit port.
        Match match = Regex.Match(value, @"^([a-z]+)://([^/?#@:\[\]]+|\[[0-9a-fA-F:.]+\]):(\d{1,5})/?\z");
        // The scheme group allows only lowercase letters and must equal the expected scheme
        // exactly.
        if (!match.Success || match.Groups[1].Value != scheme) throw invalid;
        // \d{1,5} admits values up to 99999, so this check narrows the port to 1..65535. A port of
        // 0 or 70000 throws.
        if (!int.TryParse(match.Groups[3].Value, out int parsedPort) || parsedPort is < 1 or > 65535) throw invalid;
    }
    public static InstallReceipt ParseReceipt(byte[] payload)
    {
        Dictionary<string, JsonElement> document = StrictJson.ParseExactObject(payload, Limits.ReceiptFields, "Installed release receipt");
        // Both integer checks run before the combined test, so one failing check does not skip the
        // other's out value.
        bool schemaOk = StrictJson.IsInteger(document["schemaVersion"], out long schema), sizeOk = StrictJson.IsInteger(document["archiveSizeBytes"], out long size);
        string? releaseId = StrictJson.AsString(document["releaseId"]), hash = StrictJson.AsString(document["archiveSha256"]);
        // Applies the same id pattern, 64-character lowercase hex hash and 1..2,147,483,648 size
        // range that Parse enforces for manifests.
        if (!schemaOk || schema != 1 || releaseId is null || !ReleaseIdPattern().IsMatch(releaseId) || hash is null || !Sha256Pattern().IsMatch(hash) || !sizeOk || size < 1 || size > 2_147_483_648L)
            throw new LauncherException("Installed release receipt is invalid.");
        return new(releaseId, hash, size);
    }
}
