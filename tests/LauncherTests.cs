/*
 * Covers three launcher pieces that need no network: parsing the command line and rebuilding it
 * for a relaunch, the install layout that keeps the tool executable in a tools folder, and the
 * version identity read from assembly stamping.
 */
namespace Mmorpg.Launcher.Tests;

public sealed class LauncherTests
{
    [Fact]
    public void ParsesStartupOptionsAndRelaunchesWithThem()
    {
        // Everything after -- passes to the game untouched, so that --region is not read as the
        // launcher's own.
        var options = LauncherStartupOptions.Parse(["--no-self-update", "--relaunched-from", "00000000000000aa", "--", "--region", "x"]);
        Assert.Equal((null, false, "00000000000000aa", false), (options.RegionId, options.Continue, options.RelaunchedFrom, options.SelfUpdate));
        Assert.Equal(["--region", "x"], options.GameArguments);
        // RelaunchArguments keeps --no-self-update and --relaunched-from, puts in the chosen
        // region and appends --continue; the game arguments after -- are not part of this list.
        Assert.Equal(["--no-self-update", "--relaunched-from", "00000000000000aa", "--region", "na", "--continue"],
            options.RelaunchArguments("na"));

        var chosen = LauncherStartupOptions.Parse(["--region", "eu", "--continue"]);
        Assert.Equal(("eu", true, true), (chosen.RegionId, chosen.Continue, chosen.SelfUpdate));
        Assert.Equal(["--region", "eu", "--continue"], chosen.RelaunchArguments("eu"));
        // Parsing the rebuilt list round-trips, so the new region takes effect on the relaunch.
        Assert.Equal("na", LauncherStartupOptions.Parse(chosen.RelaunchArguments("na")).RegionId);
    }

    [Fact]
    public void KeepsTheInstallLayout()
    {
        var root = TestServer.NewFolder();
        var tools = Path.Combine(root, "tools");
        File.WriteAllText(Path.Combine(root, "launcher-config.json"), "{}");
        File.WriteAllText(Path.Combine(root, "Escaped Fae Launcher.exe"), "window");
        File.WriteAllText(Path.Combine(root, "escaped-fae-launcher.exe"), "tool");

        // For the macOS target nothing moves and null comes back; on Windows the tool goes into
        // tools once, and a second call finds nothing to do and returns null.
        Assert.Null(LauncherLayout.MoveToolsIntoPlace(root, LauncherPlatform.MacOsArm64));
        Assert.Equal("Moved escaped-fae-launcher.exe into tools.", LauncherLayout.MoveToolsIntoPlace(root, LauncherPlatform.WindowsX64));
        Assert.Equal("tool", File.ReadAllText(Path.Combine(tools, "escaped-fae-launcher.exe")));
        Assert.Null(LauncherLayout.MoveToolsIntoPlace(root, LauncherPlatform.WindowsX64));

        // RootFor maps the tools folder back to its parent and accepts a trailing separator.
        Assert.Equal(root, LauncherLayout.RootFor(tools));
        Assert.Equal(root, LauncherLayout.RootFor(root + Path.DirectorySeparatorChar));
        // A running path whose file name matches the tool's name, ignoring case, is redirected to
        // the tool inside tools; any other path is returned as given.
        Assert.Equal(Path.Combine(tools, "escaped-fae-launcher.exe"),
            LauncherLayout.RelaunchPath(root, "/elsewhere/ESCAPED-FAE-LAUNCHER.EXE", LauncherPlatform.WindowsX64));
        Assert.Equal("/elsewhere/other.exe", LauncherLayout.RelaunchPath(root, "/elsewhere/other.exe", LauncherPlatform.WindowsX64));

        Directory.Delete(root, true);
    }

    [Fact]
    public void ReadsTheStampedIdentity()
    {
        // The test assembly carries a stamped version and source revision and the launcher
        // assembly does not, so FromAssembly returns null for it and the status line falls back to
        // unpackaged.
        var stamped = LauncherIdentity.FromAssembly(typeof(LauncherTests).Assembly);
        Assert.Equal("Launcher version: 0123456789abcdef (source 0123456789abcdef0123456789abcdef01234567)",
            LauncherIdentity.StatusLine(stamped));
        Assert.Null(LauncherIdentity.FromAssembly(typeof(LauncherIdentity).Assembly));
        Assert.Equal("Launcher version: unpackaged", LauncherIdentity.StatusLine(null));
    }
}
