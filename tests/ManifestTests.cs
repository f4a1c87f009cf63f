/*
 * Feeds hand-built JSON to the release manifest, launcher descriptor, install receipt and client
 * endpoint parsers and checks what each accepts or refuses. Manifest builds a valid Windows x64
 * release manifest in which only the archive URL and an optional worldVersion can vary, so each
 * assertion changes one thing at a time.
 */
using System.Text;

namespace Mmorpg.Launcher.Tests;

public sealed class ManifestTests
{
    /// <summary>
    /// The URL the manifest is treated as coming from: relative archive URLs resolve against it,
    /// and absolute ones must share its HTTPS origin.
    /// </summary>
    private const string Url = "https://updates.example.test/eu/windows-x64.json";

    /// <summary>
    /// worldVersion is appended only when given, so the default manifest lacks the key entirely
    /// rather than holding a null.
    /// </summary>
    private static byte[] Manifest(string archiveUrl = "client.zip", string? worldVersion = null) => TestServer.Json(
        new Dictionary<string, object>
        {
            ["schemaVersion"] = 1, ["releaseId"] = "r1", ["sourceRevision"] = new string('a', 40),
            ["gameplayProtocol"] = 3, ["chatProtocol"] = 1, ["platform"] = "windows-x64",
            ["entrypoint"] = "Escaped Fae.exe", ["publishedAt"] = "2026-12-01T00:00:00Z",
            ["archive"] = new { url = archiveUrl, sha256 = new string('b', 64), sizeBytes = 10 }
        }.Concat(worldVersion is null ? [] : [new("worldVersion", worldVersion)]).ToDictionary());

    [Fact]
    public void ParsesAReleaseManifestOnItsOwnOrigin()
    {
        var manifest = Manifests.Parse(Manifest(), Url, LauncherPlatform.WindowsX64);
        // client.zip resolves against the manifest URL's folder and takes the place of
        // windows-x64.json.
        Assert.Equal("https://updates.example.test/eu/client.zip", manifest.ArchiveUrl);
        Assert.Null(manifest.Identity.WorldVersion);
        Assert.Equal("1.2.3.0123456789ab",
            Manifests.Parse(Manifest(worldVersion: "1.2.3.0123456789ab"), Url, LauncherPlatform.WindowsX64).Identity.WorldVersion);

        // The short world version is refused, while the longer form above is accepted.
        Assert.Throws<LauncherException>(() =>
            Manifests.Parse(Manifest(worldVersion: "1.2"), Url, LauncherPlatform.WindowsX64));
        // The manifest names windows-x64, so parsing it for the macOS target fails.
        Assert.Throws<LauncherException>(() => Manifests.Parse(Manifest(), Url, LauncherPlatform.MacOsArm64));
        var error = Assert.Throws<LauncherException>(() =>
            Manifests.Parse(Manifest("https://elsewhere.test/client.zip"), Url, LauncherPlatform.WindowsX64));
        Assert.Equal("Release archive URL must use the manifest server's HTTPS origin.", error.Message);
    }

    [Fact]
    public void ALauncherDescriptorNamesTheFieldItRefuses()
    {
        // The descriptor is otherwise well formed, but its files list is refused, and
        // OffendingField turns the thrown error into a message that names that field.
        var descriptor = TestServer.Json(new
        {
            schemaVersion = 2, platform = "windows-x64", launcherVersion = "0123456789abcdef",
            sourceRevision = new string('a', 40), files = new[] { "Escaped Fae Launcher.exe", "ca.pem" },
            archive = new { url = "launcher.zip", sha256 = new string('b', 64), sizeBytes = 10 },
            publishedAt = "2026-12-01T00:00:00Z"
        });

        var error = Assert.Throws<LauncherException>(() =>
            LauncherDescriptors.Parse(descriptor, Url, LauncherPlatform.WindowsX64));
        Assert.Equal("Launcher descriptor field 'files' is invalid.", LauncherDescriptors.OffendingField(error));
    }

    [Fact]
    public void AReceiptRoundTrips()
    {
        // A receipt built from a parsed manifest must come back unchanged through ToJson,
        // serialization and ParseReceipt; a document holding only schemaVersion is refused.
        var receipt = InstallReceipt.For(Manifests.Parse(Manifest(), Url, LauncherPlatform.WindowsX64));
        Assert.Equal(receipt, Manifests.ParseReceipt(TestServer.Json(receipt.ToJson())));
        Assert.Throws<LauncherException>(() => Manifests.ParseReceipt("{\"schemaVersion\":1}"u8.ToArray()));
    }

    [Fact]
    public void ClientEndpointsUseTheirSchemes()
    {
        // Auth and realm use https while zone and chat use dtls; switching zone to https, or
        // writing the version as 1.0 instead of the integer 1, makes validation throw.
        const string endpoints = "{\"version\":1,\"authUrl\":\"https://auth.test:443\",\"realmUrl\":\"https://realm.test:443\"," +
                                 "\"zoneUrl\":\"dtls://zone.test:4433\",\"chatUrl\":\"dtls://chat.test:4434\",\"certificateAuthorityFile\":\"ca.pem\"}";
        Manifests.ValidateClientEndpoints(Encoding.UTF8.GetBytes(endpoints));
        Assert.Throws<LauncherException>(() =>
            Manifests.ValidateClientEndpoints(Encoding.UTF8.GetBytes(endpoints.Replace("dtls://zone", "https://zone"))));
        Assert.Throws<LauncherException>(() =>
            Manifests.ValidateClientEndpoints(Encoding.UTF8.GetBytes(endpoints.Replace("\"version\":1,", "\"version\":1.0,"))));
    }
}
