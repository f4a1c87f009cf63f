namespace Mmorpg.Launcher;

/// <summary>An exclusive lock file in a folder, held for as long as this lives.</summary>
public sealed class UpdateLock : IDisposable
{
    private readonly FileStream _file;

    public UpdateLock(string directory, string fileName, string busyMessage)
    {
        try
        {
            // FileShare.None makes a second open fail while this one is held. DeleteOnClose
            // removes the file when the stream is disposed.
            _file = new FileStream(Path.Combine(directory, fileName), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException(busyMessage, exception);
        }
    }

    public void Dispose() => _file.Dispose();
}
