/*
 * Brings a region's installed client up to the release its manifest names. If the receipt in the
 * client folder equals the one derived from the manifest and the folder still validates, the
 * method returns at once. Otherwise it downloads the archive into a fresh work folder, extracts
 * and validates it, writes the receipt, and swaps it in. The work folder is deleted in every
 * outcome, together with any previous release moved into it.
 */
using System.Text.Json;

namespace Mmorpg.Launcher;

/// <summary>
/// Installs or updates a region's game client from its release manifest; the launcher
/// itself is updated by <see cref="LauncherSelfUpdater"/>.
/// </summary>
public static class ClientInstaller
{
    /// <returns>The folder of the installed release.</returns>
    public static string Install(
        LauncherConfig region, string root, LauncherPlatform platform, ILauncherTransport transport,
        Action<string> output)
    {
        output("Checking for client updates…");
        var manifest = Manifests.Parse(transport.FetchDescriptor(region.ManifestUrl), region.ManifestUrl, platform);
        var installRoot = region.InstallRoot(root);
        var release = Path.Combine(installRoot, "client");
        var receipt = InstallReceipt.For(manifest);
        if (IsInstalled(release, receipt, platform))
        {
            output($"Client {manifest.ReleaseId} is current.");
            return release;
        }

        // A random suffix keeps this attempt's work folder apart from any left behind by earlier
        // attempts.
        var work = Path.Combine(installRoot, ".client-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(work);
            var archive = Path.Combine(work, "client.zip");
            var lastPercent = -1;
            transport.DownloadPackage(manifest.ArchiveUrl, archive, manifest.Archive.SizeBytes, manifest.Archive.Sha256,
                (received, expected) =>
                {
                    // Starting from -1, the first line appears at 4%, and each later line at least
                    // five points after the last one shown, e.g. 4, 9, 14. 100% is always shown.
                    var percent = (int)(received * 100 / expected);
                    if (percent != 100 && percent < lastPercent + 5) return;
                    output($"Downloading client: {percent}%");
                    lastPercent = percent;
                });

            output("Verifying and installing client…");
            var stage = Path.Combine(work, "client");
            // The caps are 8 GiB of extracted bytes and 65,536 entries.
            ArchiveExtractor.Extract(archive, stage, 8589934592L, 65536);
            // The release.json inside the package must carry the manifest's identity. A package
            // built for another release is refused even though its checksum matched.
            if (ReleaseValidator.Validate(stage, platform) != manifest.Identity)
            {
                throw new LauncherException("The downloaded client does not match its release manifest.");
            }

            File.WriteAllBytes(Path.Combine(stage, "install-receipt.json"),
                JsonSerializer.SerializeToUtf8Bytes(receipt.ToJson()));

            // The old release is kept until the new one stands, and removed with the work folder.
            var previous = Path.Combine(work, "previous");
            if (Directory.Exists(release)) Directory.Move(release, previous);
            try
            {
                Directory.Move(stage, release);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // If the new release cannot take its place, the previous one is moved back before
                // the error is wrapped below.
                if (Directory.Exists(previous)) Directory.Move(previous, release);
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped here. LauncherExceptions from the download,
            // extraction or validation pass through unchanged, and the finally block still removes
            // the work folder.
            throw new LauncherException("The client could not be installed; the installed client was kept.", exception);
        }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Temporary directory cleanup is best effort.
            }
        }

        output($"Installed client {manifest.ReleaseId}.");
        return release;
    }

    private static bool IsInstalled(string release, InstallReceipt receipt, LauncherPlatform platform)
    {
        try
        {
            var installed = Manifests.ParseReceipt(BoundedFiles.ReadBounded(
                Path.Combine(release, "install-receipt.json"), 65536, "Installed release receipt"));
            // A missing or unreadable receipt surfaces as a LauncherException, so it means "not
            // installed" and leads to a reinstall.
            return installed == receipt && ReleaseValidator.Validate(release, platform) is not null;
        }
        catch (LauncherException)
        {
            return false;
        }
    }
}
