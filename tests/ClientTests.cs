/*
 * Exercises client installation end to end against a local HTTPS test server. Each test publishes
 * a manifest and a zipped release, runs ClientInstaller through a PinnedHttpsClient, then checks
 * the client folder, the progress output and what survives a failure. Each test class instance
 * gets its own server and folder, which Dispose removes. The entrypoint is a shell script that
 * writes its arguments and environment to started.txt.
 */
using System.Diagnostics;

namespace Mmorpg.Launcher.Tests;

public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// printf puts each argument on its own line and env appends the environment, so the first
    /// lines of started.txt are the arguments.
    /// </summary>
    private const string Script = "#!/bin/sh\n{ printf '%s\\n' \"$@\"; env; } > started.txt\n";
    private readonly TestServer _server = new();
    private readonly string _root = TestServer.NewFolder();
    private readonly List<string> _output = [];

    private LauncherConfig Region => new(_server.Url("eu/windows-x64.json"), TestServer.CaPath, "") { RegionId = "eu" };

    private string ReleaseFolder => Path.Combine(_root, "regions", "eu", "client");

    /// <summary>Publishes a release of the game client, whose entrypoint is a small script.</summary>
    private void Publish(string releaseId, LauncherPlatform platform, string? packagedReleaseId = null,
        bool executable = true, bool corrupt = false)
    {
        var identity = new Dictionary<string, object>
        {
            ["schemaVersion"] = 1, ["releaseId"] = releaseId, ["sourceRevision"] = new string('a', 40),
            ["gameplayProtocol"] = 3, ["chatProtocol"] = 1, ["platform"] = platform.Name,
            ["entrypoint"] = platform.Entrypoint, ["publishedAt"] = "2026-12-01T00:00:00+00:00"
        };
        // The entrypoint's entry name gets a trailing * only when executable is true.
        var archive = TestServer.Zip(
            (platform.Entrypoint + (executable ? "*" : ""), Script),
            ("release.json", TestServer.Json(new Dictionary<string, object>(identity) { ["releaseId"] = packagedReleaseId ?? releaseId })),
            ("client-endpoints.json", TestServer.Json(new
            {
                version = 1, authUrl = "https://localhost:8443", realmUrl = "https://localhost:8444",
                zoneUrl = "dtls://localhost:8445", chatUrl = "dtls://localhost:8446", certificateAuthorityFile = "ca.pem"
            })),
            ("ca.pem", File.ReadAllBytes(TestServer.CaPath)));
        // With corrupt, the served zip has its last byte replaced by 1, while the manifest below
        // still describes the original bytes. The size still matches, so the checksum check is
        // what must fail.
        _server.Put($"eu/{releaseId}.zip", corrupt ? [.. archive.Take(archive.Length - 1), 1] : archive);
        identity["archive"] = TestServer.Archive($"{releaseId}.zip", archive);
        _server.Put("eu/windows-x64.json", TestServer.Json(identity));
    }

    private string Install(LauncherPlatform? platform = null)
    {
        using var transport = new PinnedHttpsClient(TestServer.CaPath);
        return ClientInstaller.Install(Region, _root, platform ?? LauncherPlatform.WindowsX64, transport, _output.Add);
    }

    [Fact]
    public void InstallsTheRegionsClientAndStartsIt()
    {
        Publish("r1", LauncherPlatform.WindowsX64);
        var release = Install();
        Assert.Equal(ReleaseFolder, release);
        Assert.Contains("Downloading client: 100%", _output);

        // This variable is set in the test process; the assertion below checks on started.txt that
        // it does not reach the game.
        Environment.SetEnvironmentVariable("POSTGRES_PASSWORD", "secret");
        using (var game = GameLauncher.Start(release, LauncherPlatform.WindowsX64, ["+connect", "eu"]))
        {
            game.WaitForExit();
        }

        var started = File.ReadAllLines(Path.Combine(release, "started.txt"));
        Assert.Equal(["+connect", "eu"], started[..2]);
        Assert.Contains("MMORPG_CLIENT_ENDPOINTS=" + Path.Combine(release, "client-endpoints.json"), started);
        Assert.DoesNotContain(started, line => line.StartsWith("POSTGRES_PASSWORD="));
    }

    [Fact]
    public void UpdatesOnlyWhenTheManifestChanges()
    {
        Publish("r1", LauncherPlatform.WindowsX64);
        Install();
        _output.Clear();
        // The second install finds a matching receipt and skips the download.
        Install();
        Assert.Contains("Client r1 is current.", _output);
        Assert.DoesNotContain(_output, line => line.StartsWith("Downloading"));

        Publish("r2", LauncherPlatform.WindowsX64);
        Install();
        Assert.Equal("r2", ReleaseValidator.Validate(ReleaseFolder, LauncherPlatform.WindowsX64).ReleaseId);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AFaultyReleaseLeavesTheInstalledOne(bool corrupt)
    {
        Publish("r1", LauncherPlatform.WindowsX64);
        Install();
        // Either the package names r3 while the manifest says r2, or its bytes are corrupt; both
        // installs must fail.
        Publish("r2", LauncherPlatform.WindowsX64, packagedReleaseId: corrupt ? null : "r3", corrupt: corrupt);

        Assert.Throws<LauncherException>(() => Install());
        Assert.Equal("r1", ReleaseValidator.Validate(ReleaseFolder, LauncherPlatform.WindowsX64).ReleaseId);
        // Only the client folder remains in the region folder, because the work folder was
        // removed.
        Assert.Single(Directory.GetFileSystemEntries(Path.GetDirectoryName(ReleaseFolder)!));
    }

    [Fact]
    public void AMacEntrypointMustStayExecutable()
    {
        Publish("r1", LauncherPlatform.MacOsArm64);
        Install(LauncherPlatform.MacOsArm64);

        Publish("r2", LauncherPlatform.MacOsArm64, executable: false);
        var error = Assert.Throws<LauncherException>(() => Install(LauncherPlatform.MacOsArm64));
        // The validator rejects the non-executable entrypoint, and its wrapper message passes
        // through the installer unchanged.
        Assert.Equal("The installed client is incomplete.", error.Message);
    }

    [Fact]
    public void GodotUserDataMovesToTheNewNameOnce()
    {
        Directory.CreateDirectory(Path.Combine(_root, "MMORPG"));
        Renaming.MigrateGodotUserData(_root);
        Assert.True(Directory.Exists(Path.Combine(_root, "Escaped Fae")));
        Assert.False(Directory.Exists(Path.Combine(_root, "MMORPG")));

        Directory.CreateDirectory(Path.Combine(_root, "MMORPG"));
        // A second call with both folders present leaves the old folder alone, because the new
        // name already exists.
        Renaming.MigrateGodotUserData(_root);
        Assert.True(Directory.Exists(Path.Combine(_root, "MMORPG")));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }
}
