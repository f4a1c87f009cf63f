/*
 * Runs the launcher self-updater end to end against a local HTTPS release server and a temp
 * install folder. The constructor lays out an old install: config, CA bundle and both old
 * executables in the root. Publish zips a package and writes a schema-2 descriptor whose hash and
 * size match it; Run loads the schema-3 config from disk and has the updater replace the install
 * and return how to relaunch. The tests inspect the files left behind, the relaunch command, the
 * output lines and the refusals, and Dispose stops the server and deletes the folder.
 */
namespace Mmorpg.Launcher.Tests;

public sealed class SelfUpdateTests : IDisposable
{
    private const string Revision = "0123456789abcdef0123456789abcdef01234567";
    /// <summary>
    /// Identity of the running launcher: a descriptor published with version aa counts as current,
    /// and one with bb counts as an update.
    /// </summary>
    private static readonly LauncherIdentity Running = new("00000000000000aa", Revision);
    private readonly TestServer _server = new();
    private readonly string _folder = TestServer.NewFolder();
    /// <summary>
    /// Run passes Add for both output callbacks, so every line the updater writes, progress
    /// included, collects here.
    /// </summary>
    private readonly List<string> _output = [];

    public SelfUpdateTests()
    {
        File.WriteAllBytes(Path.Combine(_folder, "launcher-config.json"), Config());
        File.Copy(TestServer.CaPath, Path.Combine(_folder, "ca.pem"));
        File.WriteAllText(Path.Combine(_folder, "Escaped Fae Launcher.exe"), "old window");
        File.WriteAllText(Path.Combine(_folder, "escaped-fae-launcher.exe"), "old tool");
    }

    /// <summary>
    /// A schema-3 config pointing at this test server; the same content is written into the install
    /// and shipped inside the default package.
    /// </summary>
    private byte[] Config() => TestServer.Json(new
    {
        schemaVersion = 3,
        defaultRegion = "eu",
        regions = new[] { new { id = "eu", name = "Europe", manifestUrl = _server.Url("eu.json"), caFile = "ca.pem" } },
        launcher = new { descriptorUrl = _server.Url("launcher/escaped-fae-launcher-windows-x64.json"), caFile = "ca.pem" }
    });

    private void Publish(string version, params (string Name, object Data)[] files)
    {
        // With no files given, the package holds both executables from PeImage's default, the
        // config and the CA bundle, matching the descriptor's files list.
        var package = TestServer.Zip(files.Length > 0 ? files :
        [
            ("Escaped Fae Launcher.exe", TestServer.PeImage()), ("escaped-fae-launcher.exe", TestServer.PeImage()),
            ("launcher-config.json", Config()), ("ca.pem", File.ReadAllBytes(TestServer.CaPath))
        ]);
        _server.Put("launcher/launcher.zip", package);
        // The archive entry carries the package's real SHA-256 and size, so download checks pass
        // and only the package contents are under test.
        _server.Put("launcher/escaped-fae-launcher-windows-x64.json", TestServer.Json(new
        {
            schemaVersion = 2, platform = "windows-x64", launcherVersion = version, sourceRevision = Revision,
            files = new[] { "Escaped Fae Launcher.exe", "escaped-fae-launcher.exe", "launcher-config.json", "ca.pem" },
            archive = TestServer.Archive("launcher.zip", package), publishedAt = "2026-12-01T00:00:00Z"
        }));
    }

    /// <summary>
    /// The process record holds the launcher arguments and, separately, the game arguments that
    /// reappear after -- in the relaunch.
    /// </summary>
    private LauncherRelaunch? Run(string executable = "Escaped Fae Launcher.exe") => LauncherSelfUpdater.Run(
        LauncherConfig.LoadLauncherUpdate(Path.Combine(_folder, "launcher-config.json")), Running,
        new LauncherProcess(_folder, Path.Combine(_folder, executable), ["--region", "eu", "--continue"], ["+fast"], null),
        LauncherPlatform.WindowsX64, _output.Add, _output.Add);

    private string Read(string path) => File.ReadAllText(Path.Combine(_folder, path));

    [Fact]
    public void AnOlderLauncherIsReplacedAndRelaunched()
    {
        Publish("00000000000000bb");

        // bb differs from the running aa, so the updater installs it and returns a relaunch.
        var relaunch = Run()!;

        Assert.Equal(Path.Combine(_folder, "Escaped Fae Launcher.exe"), relaunch.ExecutablePath);
        // The relaunch repeats the original launcher arguments, records the old version with
        // --relaunched-from, and passes +fast after the separator.
        Assert.Equal(["--region", "eu", "--continue", "--relaunched-from", "00000000000000aa", "--", "+fast"],
            relaunch.Arguments);
        Assert.Equal(TestServer.PeImage(), File.ReadAllBytes(Path.Combine(_folder, "tools", "escaped-fae-launcher.exe")));
        Assert.Equal("old window", Read("Escaped Fae Launcher.exe.old"));
        // The old tool's backup sits in tools even though the old tool started in the root, so the
        // tool was moved into tools before it was replaced.
        Assert.Equal("old tool", Read("tools/escaped-fae-launcher.exe.old"));
        Assert.Contains("Downloading launcher: 100%", _output);

        // Backups remain until this separate cleanup call; the check searches subfolders too.
        LauncherSelfUpdater.DeleteStaleBackups(_folder, LauncherPlatform.WindowsX64);
        Assert.Empty(Directory.GetFiles(_folder, "*.old", SearchOption.AllDirectories));
    }

    [Fact]
    public void TheVersionGateReportsWithoutInstalling()
    {
        var update = LauncherConfig.LoadLauncherUpdate(Path.Combine(_folder, "launcher-config.json"));
        var process = new LauncherProcess(_folder, Path.Combine(_folder, "Escaped Fae Launcher.exe"), [], [], null);
        // Publishing the running version makes Run return null and Check report Current.
        Publish("00000000000000aa");
        Assert.Null(Run());
        Assert.Equal(LauncherCheckKind.Current,
            LauncherSelfUpdater.Check(update, Running, process, LauncherPlatform.WindowsX64, _output.Add).Kind);

        Publish("00000000000000bb");
        var check = LauncherSelfUpdater.Check(update, Running, process, LauncherPlatform.WindowsX64, _output.Add);
        // Check only reports: Behind is set and the token carries the new version, but the window
        // executable on disk is still the old one.
        Assert.True(check.Behind);
        Assert.Equal("available:00000000000000bb", check.Token);
        Assert.Equal("old window", Read("Escaped Fae Launcher.exe"));

        // An unreachable descriptor URL yields Unknown rather than an exception, and a null
        // running identity yields Unpackaged.
        var unreachable = update! with { DescriptorUrl = "https://localhost:1/launcher.json" };
        Assert.Equal(LauncherCheckKind.Unknown,
            LauncherSelfUpdater.Check(unreachable, Running, process, LauncherPlatform.WindowsX64, _output.Add).Kind);
        Assert.Equal(LauncherCheckKind.Unpackaged,
            LauncherSelfUpdater.Check(update, null, process, LauncherPlatform.WindowsX64, _output.Add).Kind);
    }

    [Theory]
    [InlineData("escaped-fae-launcher.exe", "Launcher package does not contain the expected files.")]
    [InlineData("Escaped Fae Launcher.exe", "Launcher package is not a valid launcher.")]
    public void AWrongPayloadLeavesTheRunningLauncher(string replaced, string refusal)
    {
        var files = new List<(string, object)>
        {
            ("Escaped Fae Launcher.exe", TestServer.PeImage()), ("launcher-config.json", Config()),
            ("ca.pem", File.ReadAllBytes(TestServer.CaPath))
        };
        // The tool is missing; the window, when named, is a 32-bit image.
        if (replaced == "Escaped Fae Launcher.exe")
            files = [(replaced, TestServer.PeImage(0x014C)), ("escaped-fae-launcher.exe", TestServer.PeImage()), .. files.Skip(1)];
        // In both cases the descriptor lists all four files and its hash matches, so the refusal
        // comes from inspecting the unpacked contents.
        Publish("00000000000000bb", [.. files]);

        Assert.Equal(refusal, Assert.Throws<LauncherException>(() => Run()).Message);
        Assert.Equal("old window", Read("Escaped Fae Launcher.exe"));
        // After a refusal the old window and tool are still in place, the tool already moved into
        // tools.
        Assert.Equal("old tool", Read("tools/escaped-fae-launcher.exe"));
    }

    [Fact]
    public void OneUpdateAtATime()
    {
        Publish("00000000000000bb");
        // Holding a lock under the file name the updater uses makes Run refuse; once the using
        // block disposes the lock, a retry succeeds.
        using (new UpdateLock(_folder, ".launcher-update.lock", "busy"))
        {
            Assert.Equal("Another Escaped Fae launcher is already updating itself.",
                Assert.Throws<LauncherException>(() => Run()).Message);
        }

        Assert.NotNull(Run());
    }

    [Fact]
    public void ALegacyLauncherRelaunchesTheInstaller()
    {
        // The running version is current, so only the legacy executable name passed to Run
        // triggers an update.
        Publish("00000000000000aa");
        var installer = TestServer.PeImage(0x014C);
        _server.Put("launcher/setup.exe", installer);
        _server.Put("launcher/escaped-fae-launcher-windows-x64-setup.json", TestServer.Json(new
        {
            schemaVersion = 1, platform = "windows-x64", launcherVersion = "00000000000000aa",
            installer = TestServer.Archive("setup.exe", installer)
        }));

        var relaunch = Run("MMORPG Launcher.exe")!;

        // The installer from the schema-1 setup descriptor is saved in a separate folder and
        // relaunched with /S and /MIGRATEFROM naming the old install; the test deletes that folder
        // itself.
        Assert.Equal(installer, File.ReadAllBytes(relaunch.ExecutablePath));
        Assert.Equal("/S /MIGRATEFROM=" + _folder, relaunch.RawArguments);
        Directory.Delete(Path.GetDirectoryName(relaunch.ExecutablePath)!, true);
    }

    [Fact]
    public void ExtractionStaysInsideItsFolderAndLimit()
    {
        var archive = Path.Combine(_folder, "a.zip");
        File.WriteAllBytes(archive, TestServer.Zip(("../escape.txt", "x")));
        // An entry path climbing out with .. is refused, and nothing is written outside the
        // target.
        Assert.Throws<LauncherException>(() => ArchiveExtractor.Extract(archive, Path.Combine(_folder, "a"), 100, 10));
        Assert.False(File.Exists(Path.Combine(_folder, "escape.txt")));

        File.WriteAllBytes(archive, TestServer.Zip(("big.txt", new string('x', 101))));
        // A 101-byte entry exceeds the limit of 100, and the refusal leaves no target folder
        // behind.
        Assert.Throws<LauncherException>(() => ArchiveExtractor.Extract(archive, Path.Combine(_folder, "b"), 100, 10));
        Assert.False(Directory.Exists(Path.Combine(_folder, "b")));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_folder, true);
    }
}
