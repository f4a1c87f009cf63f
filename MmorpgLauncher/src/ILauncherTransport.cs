namespace Mmorpg.Launcher;

/// <summary>How the launcher reaches its update server.</summary>
public interface ILauncherTransport
{
    /// <summary>A small JSON document: a launcher descriptor or a release manifest.</summary>
    byte[] FetchDescriptor(string url);

    /// <summary>Streams a package to <paramref name="destinationPath"/>, refused unless its size and SHA-256 match.</summary>
    void DownloadPackage(string url, string destinationPath, long sizeBytes, string sha256, Action<long, long> progress);
}
