namespace Mmorpg.Launcher;

/// <summary>Carries data kept under the game's pre-rename name over to the new one.</summary>
public static class Renaming
{
    public static void MigrateGodotUserData(string appUserDataFolder)
    {
        var old = Path.Combine(appUserDataFolder, "MMORPG");
        var renamed = Path.Combine(appUserDataFolder, "Escaped Fae");
        // Skips when there is nothing to move or the new name is already a folder or file, so
        // existing data is never overwritten.
        if (!Directory.Exists(old) || Directory.Exists(renamed) || File.Exists(renamed)) return;
        try
        {
            Directory.Move(old, renamed);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The game starts with fresh user data; the old folder stays for a later start.
        }
    }
}
