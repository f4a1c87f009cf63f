/*
 * Exception type the launcher throws for failures, optionally wrapping a cause.
 */
namespace Mmorpg.Launcher;

public sealed class LauncherException(string message, Exception? inner = null) :
    Exception(message, inner);
