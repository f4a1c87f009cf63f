using System.IO.Compression;

namespace Mmorpg.Launcher;

/// <summary>Extracts a downloaded zip into a new folder, within bounds.</summary>
public static class ArchiveExtractor
{
    public static void Extract(string archivePath, string destination, long maxBytes, int maxEntries)
    {
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            Directory.CreateDirectory(root);
            using var archive = ZipFile.OpenRead(archivePath);
            if (archive.Entries.Count > maxEntries)
            {
                throw new LauncherException("The archive holds too many entries.");
            }

            long total = 0;
            var buffer = new byte[81920];
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (Path.IsPathRooted(entry.FullName) || !target.StartsWith(root, StringComparison.Ordinal))
                {
                    throw new LauncherException("The archive holds a path outside its folder.");
                }

                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var input = entry.Open())
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        if (total > maxBytes)
                        {
                            throw new LauncherException("The archive is larger than allowed.");
                        }

                        output.Write(buffer, 0, read);
                    }
                }
#if NET
                // Keep the stored permission bits: the macOS entrypoint must stay executable.
                var mode = (entry.ExternalAttributes >> 16) & 0x1FF;
                if (!OperatingSystem.IsWindows() && mode != 0) File.SetUnixFileMode(target, (UnixFileMode)mode);
#endif
            }
        }
        catch (Exception exception) when (exception is LauncherException or InvalidDataException or IOException
                                              or UnauthorizedAccessException)
        {
            try { Directory.Delete(root, true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // Cleanup is best effort; the caller removes its staging folder as a whole.
            }

            throw exception as LauncherException ??
                  new LauncherException("The downloaded archive could not be extracted.", exception);
        }
    }
}
