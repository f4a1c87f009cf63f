/*
 * Checks the launcher configuration loader against each schema version and against a set of
 * refused edits. Each test writes its JSON into a private temp folder that already holds a copy of
 * the test CA bundle, because the loader resolves caFile against the config file's folder and
 * checks that the file is a PEM bundle. Dispose deletes the folder, so each test instance starts
 * from a directory holding only that bundle.
 */
using System.Text;

namespace Mmorpg.Launcher.Tests;

public sealed class ConfigTests : IDisposable
{
    /// <summary>
    /// One schema-2 region entry used as a template; copies rewrite its id and name with string
    /// Replace to form a second, distinct region.
    /// </summary>
    private const string Region = "{\"id\":\"eu\",\"name\":\"Europe\",\"manifestUrl\":\"https://example.test/eu.json\",\"caFile\":\"ca.pem\"}";
    private readonly string _folder = TestServer.NewFolder();

    public ConfigTests() => File.Copy(TestServer.CaPath, Path.Combine(_folder, "ca.pem"));

    private string Write(string json)
    {
        var path = Path.Combine(_folder, "launcher-config.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void LoadsEachSchema()
    {
        var single = LauncherConfig.Load(Write(
            "{\"schemaVersion\":1,\"manifestUrl\":\"https://example.test/m.json\",\"caFile\":\"ca.pem\"}"));
        Assert.Equal(("https://example.test/m.json", Path.Combine(_folder, "ca.pem"), (string?)null),
            (single.ManifestUrl, single.CaPath, single.RegionId));
        // A schema-1 file has no region, so its install root is the given folder itself.
        Assert.Equal(_folder, single.InstallRoot(_folder));

        // Replace("eu", "na") also turns the manifest URL into na.json, so the two regions differ
        // in id, name and URL; "Europe" has no lowercase "eu" and survives until the second
        // Replace.
        var regions = "[" + Region + "," + Region.Replace("eu", "na").Replace("Europe", "North America") + "]";
        var (loaded, defaultRegion, launcher) = LauncherConfig.LoadRegions(Write(
            $"{{\"schemaVersion\":2,\"defaultRegion\":\"na\",\"regions\":{regions}}}"));
        Assert.Equal(["Europe", "North America"], loaded.Select(region => region.RegionName));
        Assert.Equal("na", defaultRegion);
        Assert.Null(launcher);
        // Load on a schema-2 file picks the region named by defaultRegion, here the second one.
        Assert.Equal("na", LauncherConfig.Load(Write($"{{\"schemaVersion\":2,\"defaultRegion\":\"na\",\"regions\":{regions}}}")).RegionId);
        // A region installs into regions/<id> under the root it is given, unlike the schema-1 file
        // above.
        Assert.Equal(Path.Combine(_folder, "regions", "na"), loaded[1].InstallRoot(_folder));

        var update = LauncherConfig.LoadLauncherUpdate(Write(
            $"{{\"schemaVersion\":3,\"defaultRegion\":\"eu\",\"regions\":[{Region}],\"launcher\":{{\"descriptorUrl\":\"https://example.test/l.json\",\"caFile\":\"ca.pem\"}}}}"));
        // Schema 3 adds a launcher block whose caFile resolves against the config folder just as a
        // region's does.
        Assert.Equal(new LauncherUpdateConfig("https://example.test/l.json", Path.Combine(_folder, "ca.pem")), update);
    }

    [Theory]
    [InlineData("\"caFile\":\"ca.pem\"", "\"caFile\":\"../ca.pem\"", "Launcher configuration caFile escapes the launcher directory.")]
    [InlineData("\"caFile\":\"ca.pem\"", "\"caFile\":\"launcher-config.json\"", "Launcher certificate authority is not a PEM certificate bundle.")]
    [InlineData("\"id\":\"na\"", "\"id\":\"eu\"", "Launcher region identity is invalid or duplicated.")]
    [InlineData("\"defaultRegion\":\"eu\"", "\"defaultRegion\":\"eu\",\"extra\":1", "Launcher configuration has unexpected or missing fields.")]
    [InlineData("\"defaultRegion\":\"eu\"", "\"defaultRegion\":\"eu\",\"defaultRegion\":\"na\"", "JSON contains duplicate field 'defaultRegion'.")]
    [InlineData("\"schemaVersion\":2", "\"schemaVersion\":4", "Launcher configuration uses an unsupported schema version.")]
    [InlineData("\"defaultRegion\":\"eu\"", "\"defaultRegion\":\"asia\"", "The default region is not configured.")]
    public void RefusesAnUnsafeConfiguration(string original, string replacement, string refusal)
    {
        // Replacing the whole id field gives a base JSON with two valid regions, eu and na, before
        // each case edits it.
        var regions = Region + "," + Region.Replace("\"id\":\"eu\"", "\"id\":\"na\"").Replace("Europe", "America");
        var json = $"{{\"schemaVersion\":2,\"defaultRegion\":\"eu\",\"regions\":[{regions}]}}";
        // Only the first match changes, so in the duplicate-id row the na region becomes a second
        // eu, and in the caFile rows only the eu region is altered.
        var path = Write(ReplaceFirst(json, original, replacement));
        Assert.Equal(refusal, Assert.Throws<LauncherException>(() => LauncherConfig.LoadRegions(path)).Message);
    }

    /// <summary>
    /// Changes the first ordinal match only; every InlineData original occurs in the base JSON, so
    /// IndexOf finds it in each case.
    /// </summary>
    private static string ReplaceFirst(string text, string original, string replacement)
    {
        var index = text.IndexOf(original, StringComparison.Ordinal);
        return new StringBuilder(text).Remove(index, original.Length).Insert(index, replacement).ToString();
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
