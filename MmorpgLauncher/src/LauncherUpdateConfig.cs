/*
 * Holds the update descriptor URL and CA path as an immutable record.
 */
namespace Mmorpg.Launcher;

public sealed record LauncherUpdateConfig(string DescriptorUrl, string CaPath);
