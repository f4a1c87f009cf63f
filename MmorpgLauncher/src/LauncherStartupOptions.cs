/*
 * Turns launcher command-line arguments into a record that keeps launcher tokens apart from
 * everything after "--", which passes through to the game. It also rebuilds an argument list for a
 * relaunch. Parse reads argv once, recording the known flags. It copies each launcher token, plus
 * any value it consumes, so RelaunchArguments can replay them unchanged.
 */
using System.Collections.Generic;

namespace Mmorpg.Launcher;

public sealed record LauncherStartupOptions(
    string? RegionId,
    bool Continue,
    string? RelaunchedFrom,
    bool SelfUpdate,
    IReadOnlyList<string> LauncherArguments,
    IReadOnlyList<string> GameArguments)
{
    public static LauncherStartupOptions Parse(IReadOnlyList<string> argv)
    {
        string? regionId = null;
        string? relaunchedFrom = null;
        var continueStartup = false;
        // Self-update stays on unless "--no-self-update" appears.
        var selfUpdate = true;
        var launcherArguments = new List<string>();
        var gameArguments = new List<string>();

        for (var index = 0; index < argv.Count; index++)
        {
            var current = argv[index];
            if (current == "--")
            {
                for (var rest = index + 1; rest < argv.Count; rest++)
                    gameArguments.Add(argv[rest]);
                break;
            }

            // Every token before "--" is kept, recognised or not, so a relaunch repeats unknown
            // flags too.
            launcherArguments.Add(current);
            switch (current)
            {
                case "--region":
                    regionId = NextValue(ref index);
                    break;
                case "--relaunched-from":
                    relaunchedFrom = NextValue(ref index);
                    break;
                case "--continue":
                    continueStartup = true;
                    break;
                case "--no-self-update":
                    selfUpdate = false;
                    break;
            }
        }

        return new LauncherStartupOptions(
            regionId,
            continueStartup,
            relaunchedFrom,
            selfUpdate,
            launcherArguments.AsReadOnly(),
            gameArguments.AsReadOnly());

        string? NextValue(ref int index)
        {
            // A flag at the end of argv, or followed directly by "--", gets null and consumes
            // nothing. That leaves "--" for the loop's split check.
            if (index + 1 >= argv.Count || argv[index + 1] == "--")
                return null;

            launcherArguments.Add(argv[++index]);
            return argv[index];
        }
    }

    public IReadOnlyList<string> RelaunchArguments(string? selectedRegionId)
    {
        var arguments = new List<string>(LauncherArguments);
        // The original "--region" pair stays in the copy, and a different selection is added after
        // it. For example, "--region eu" with "na" selected gives both pairs, and Parse keeps the
        // later one.
        if (selectedRegionId is not null && selectedRegionId != RegionId)
        {
            arguments.Add("--region");
            arguments.Add(selectedRegionId);
        }

        // Adds "--continue" only when it isn't already set, so it is never duplicated.
        if (!Continue)
            arguments.Add("--continue");

        return arguments.AsReadOnly();
    }
}
