/*
 * Five named outcomes, from Current to Unknown, for a launcher check.
 */
namespace Mmorpg.Launcher;

public enum LauncherCheckKind
{
    Current,
    Available,
    Unpackaged,
    Unconfigured,
    Unknown
}
