/*
 * Checks a published descriptor against the running launcher's version and, when they differ,
 * replaces the launcher's own files and returns a LauncherRelaunch for the caller to start. Run
 * and Check first rule out an unpackaged or unconfigured launcher, then build an instance and call
 * Examine, which fetches and parses the descriptor once. Update clears leftover .old backups and
 * optionally rearranges the layout. It then either migrates a legacy layout by downloading a setup
 * installer, or installs in place. In-place install holds a directory lock, downloads and extracts
 * the archive into a work folder, validates it, re-fetches the descriptor to confirm it is
 * unchanged, and swaps files with a reversible rename log. Download progress is throttled through
 * the shared _lastProgressPercent field, which each download resets.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace Mmorpg.Launcher;

/// <summary>
/// Updates the standalone launcher from the update endpoint. It never touches the
/// game: the game has its own content pipeline.
/// </summary>
public sealed class LauncherSelfUpdater
{
    /// <summary>
    /// Machine-type values from the PE file format for x86-64 and 32-bit x86; RequireWindowsImage
    /// compares the two bytes after the PE signature against them.
    /// </summary>
    private const ushort PeMachineX64 = 0x8664;
    private const ushort PeMachineI386 = 0x014C;
    /// <summary>
    /// Nullable because the static entry points pass them in unchecked; the instance methods use
    /// the null-forgiving operator on them, so a directly constructed instance needs all three
    /// non-null.
    /// </summary>
    private readonly LauncherUpdateConfig? _config;
    private readonly LauncherIdentity? _identity;
    private readonly LauncherProcess? _process;
    private readonly LauncherPlatform _platform;
    private readonly ILauncherTransport _transport;
    private readonly Action<string> _output;
    private readonly Action<string> _log;
    /// <summary>
    /// Starting at -1 means the first report of a download waits until 4%, because 0 &lt; -1 + 5 is
    /// skipped. Migrate and Install reset it before each download.
    /// </summary>
    private int _lastProgressPercent = -1;
    // When set, the tools layout is normalized before the update check.
    internal bool RearrangeBeforeUpdate { get; init; } = true;

    /// <summary>
    /// Output and log fall back to standard output and standard error when not given.
    /// </summary>
    public LauncherSelfUpdater(
        LauncherUpdateConfig? config,
        LauncherIdentity? identity,
        LauncherProcess? process,
        LauncherPlatform platform,
        ILauncherTransport transport,
        Action<string>? output = null,
        Action<string>? log = null)
    {
        _config = config;
        _identity = identity;
        _process = process;
        _platform = platform;
        _transport = transport;
        _output = output ?? Console.Out.WriteLine;
        _log = log ?? Console.Error.WriteLine;
    }

    /// <summary>
    /// Returns the process to start after an install or migration. It returns null when nothing was
    /// installed: unpackaged, unconfigured, current, or a failed descriptor fetch. A malformed
    /// descriptor or a failed install still propagates as LauncherException.
    /// </summary>
    public static LauncherRelaunch? Run(
        LauncherUpdateConfig? config, LauncherIdentity? identity, LauncherProcess? process,
        LauncherPlatform platform, Action<string> output, Action<string>? log = null,
        ILauncherTransport? transport = null)
    {
        if (identity is null || process is null)
        {
            output("Launcher is unpackaged; self-update skipped.");
            return null;
        }

        if (config is null)
        {
            output("Launcher self-update is not configured.");
            return null;
        }

        // A pinned HTTPS client is built only when no transport is supplied. It is disposed when
        // Run returns, so the whole update must finish within this call.
        using var client = transport is null ? new PinnedHttpsClient(config.CaPath) : null;
        return new LauncherSelfUpdater(config, identity, process, platform, transport ?? client!, output, log)
            .Update();
    }

    /// <summary>
    /// Read-only counterpart to <see cref="Run"/> for the game launcher's version gate.
    /// It only reports whether the launcher is behind and never installs anything.
    /// </summary>
    public static LauncherCheck Check(
        LauncherUpdateConfig? config, LauncherIdentity? identity, LauncherProcess? process,
        LauncherPlatform platform, Action<string> output, Action<string>? log = null,
        ILauncherTransport? transport = null)
    {
        if (identity is null || process is null)
        {
            output("Launcher is unpackaged; self-update skipped.");
            // Identity may be null on this path, so the reported version can be null.
            return new LauncherCheck(LauncherCheckKind.Unpackaged, identity?.Version);
        }

        if (config is null)
        {
            output("Launcher self-update is not configured.");
            return new LauncherCheck(LauncherCheckKind.Unconfigured, identity.Version);
        }

        using var client = transport is null ? new PinnedHttpsClient(config.CaPath) : null;
        return new LauncherSelfUpdater(config, identity, process, platform, transport ?? client!, output, log)
            .Check();
    }

    /// <summary>
    /// Shared by Check and Update. Only the Available result carries the parsed descriptor and the
    /// raw payload; Install keeps the raw bytes to compare against a second fetch just before
    /// swapping.
    /// </summary>
    private (LauncherCheck Result, LauncherDescriptor? Descriptor, byte[]? Payload) Examine()
    {
        _output("Checking for launcher updates…");
        byte[] payload;
        try
        {
            payload = _transport.FetchDescriptor(_config!.DescriptorUrl);
        }
        catch (LauncherException exception)
        {
            // A fetch failure is not fatal: the result is Unknown and the caller keeps running the
            // current launcher.
            _output($"Launcher update check failed: {exception.Message} Continuing with launcher {_identity!.Version}.");
            return (new LauncherCheck(LauncherCheckKind.Unknown, _identity!.Version, exception.Message), null, null);
        }

        LauncherDescriptor descriptor;
        try
        {
            // Unlike a fetch failure, a descriptor that fails to parse is rethrown and stops both
            // Check and Update.
            descriptor = LauncherDescriptors.Parse(payload, _config!.DescriptorUrl, _platform, false);
        }
        catch (LauncherException exception)
        {
            // Name the offending field. Never the payload itself.
            var field = LauncherDescriptors.OffendingField(exception);
            if (field is not null) _log(field);
            throw;
        }

        // Versions are compared for equality only, not ordered, so a published version lower than
        // the running one also counts as Available.
        if (descriptor.LauncherVersion == _identity!.Version && !_process!.IsLegacy)
        {
            _output($"Launcher {_identity.Version} is current.");
            return (new LauncherCheck(LauncherCheckKind.Current, _identity.Version), null, null);
        }

        // Even an equal version on a legacy layout is rewritten.
        return (new LauncherCheck(LauncherCheckKind.Available, descriptor.LauncherVersion), descriptor, payload);
    }

    public LauncherCheck Check()
    {
        var (check, _, _) = Examine();
        if (check.Behind) _output($"Launcher update available: {check.Version}.");
        return check;
    }

    public LauncherRelaunch? Update()
    {
        // Backups left by an earlier update are cleared before the check; Install repeats the
        // sweep once it holds the lock.
        DeleteStaleBackups(_process!.Directory, _platform);
        if (RearrangeBeforeUpdate)
        {
            var stray = LauncherLayout.MoveToolsIntoPlace(_process.Directory, _platform);
            if (stray is not null) _log(stray);
        }

        var (_, descriptor, payload) = Examine();
        // No descriptor means current or unknown, so there is nothing to install.
        if (descriptor is null) return null;

        _output($"Updating launcher to {descriptor.LauncherVersion}…");
        if (_process!.IsLegacy) return Migrate(descriptor);
        // When RelaunchedFrom is set and the version still differs, the update stops instead of
        // installing again. This keeps a mismatched publication from driving repeated
        // install-and-restart cycles.
        if (_process.RelaunchedFrom is not null)
            throw new LauncherException("The updated launcher still does not match the published version.");
        return Install(descriptor, payload!);
    }

    // The launcher setup descriptor sits beside the launcher descriptor.
    public static string SetupDescriptorUrl(string descriptorUrl) =>
        new Uri(new Uri(descriptorUrl, UriKind.Absolute), "escaped-fae-launcher-windows-x64-setup.json")
            .AbsoluteUri;

    /// <summary>
    /// Validates the setup descriptor against the package descriptor it belongs to and returns the
    /// archive info plus its absolute URL. Every failure, including those from the JSON reader and
    /// URL resolution, surfaces as the same generic message, with any cause kept as the inner
    /// exception.
    /// </summary>
    public static (ArchiveInfo Archive, string SetupUrl) ParseSetupDescriptor(
        byte[] payload, string setupUrl, LauncherDescriptor package)
    {
        var invalid = new LauncherException("Launcher installer descriptor is invalid.");
        // Payloads over 64 KiB are refused before any parsing.
        if (payload.Length > 65536L) throw invalid;
        Dictionary<string, JsonElement> fields;
        try
        {
            fields = StrictJson.ParseExactObject(
                payload, Limits.WindowsSetupDescriptorFields,
                "Launcher installer descriptor");
        }
        catch (LauncherException exception) { throw new LauncherException(invalid.Message, exception); }
        // The setup must be schema 1 for Windows x64 and must announce exactly the launcher
        // version the package descriptor published, so a setup descriptor for another release is
        // refused.
        if (
            !StrictJson.IsInteger(fields["schemaVersion"], out var schema) || schema != 1 ||
            StrictJson.AsString(fields["platform"]) != LauncherPlatform.WindowsX64.Name ||
            StrictJson.AsString(fields["launcherVersion"]) != package.LauncherVersion ||
            fields["installer"].ValueKind != JsonValueKind.Object)
            throw invalid;
        var archive = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Copying properties one at a time lets TryAdd catch an installer object that repeats a
        // key.
        foreach (var property in fields["installer"].EnumerateObject())
            if (!archive.TryAdd(property.Name, property.Value)) throw invalid;
        // The installer object must have exactly the archive fields, no more and no fewer.
        if (!archive.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(Limits.ArchiveFields))
            throw invalid;
        var sha = StrictJson.AsString(archive["sha256"]);
        if (sha is null || !Manifests.Sha256Pattern().IsMatch(sha)) throw invalid;
        // The size must be from 1 byte up to 512 MiB (536870912 bytes).
        if (!StrictJson.IsInteger(archive["sizeBytes"], out var size) || size < 1 ||
            size > 536870912L) throw invalid;
        var url = StrictJson.AsString(archive["url"]);
        string resolved;
        // The archive URL is resolved relative to the setup descriptor's URL. The unresolved url
        // is stored in ArchiveInfo, and the resolved one is returned beside it.
        try { resolved = Urls.ResolveArchiveUrl(setupUrl, url); }
        catch (LauncherException exception) { throw new LauncherException(invalid.Message, exception); }
        return (new ArchiveInfo(url, sha, size), resolved);
    }

    /// <summary>
    /// A legacy launcher adopts the normalized layout through the setup installer, which is
    /// told where the old launcher lives.
    /// </summary>
    private LauncherRelaunch Migrate(LauncherDescriptor descriptor)
    {
        var setupUrl = SetupDescriptorUrl(_config!.DescriptorUrl);
        var (setup, resolved) = ParseSetupDescriptor(_transport.FetchDescriptor(setupUrl), setupUrl, descriptor);
        // The installer is staged in a fresh, uniquely named folder under the temp path, not in
        // the launcher folder.
        var staging = Path.Combine(Path.GetTempPath(), "escaped-fae-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        var setupPath = Path.Combine(staging, "Escaped Fae Launcher Setup.exe");
        _lastProgressPercent = -1;
        try
        {
            // The download is given the expected size and SHA-256 from the setup descriptor, plus
            // the throttled Progress callback.
            _transport.DownloadPackage(resolved, setupPath, setup.SizeBytes, setup.Sha256, Progress);
            // Only the image's plausibility is checked here.
            RequireWindowsInstallerImage(setupPath, "The launcher installer");
        }
        catch
        {
            // On any failure the staging folder is removed and the original exception is rethrown.
            // On success it stays, because the returned relaunch runs the installer from it.
            try { Directory.Delete(staging, true); }
            catch (IOException)
            {
                // Temporary directory cleanup is best effort.
            }
            catch (UnauthorizedAccessException)
            {
                // Temporary directory cleanup is best effort.
            }

            throw;
        }

        // The old directory is made absolute and stripped of any trailing separator before it goes
        // into the /MIGRATEFROM switch.
        var old = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_process!.Directory));
        _output($"Moving to Escaped Fae Launcher {descriptor.LauncherVersion}…");
        // The same switches are given both as a list and as RawArguments, so a change to one has
        // to be mirrored in the other.
        return new LauncherRelaunch(
            setupPath,
            new ReadOnlyCollection<string>(new[] { "/S", "/MIGRATEFROM=" + old })) { RawArguments = "/S /MIGRATEFROM=" + old };
    }

    /// <summary>
    /// Runs the whole in-place update under the update lock and returns the launcher path with
    /// restart arguments. The work folder is removed in every outcome, and a failing Swap has
    /// already restored the files it renamed.
    /// </summary>
    private LauncherRelaunch Install(LauncherDescriptor descriptor, byte[] payload)
    {
        using (TakeLock())
        {
            // Fails early with the reinstall message before anything is downloaded.
            RequireWritableDirectory();
            // With the lock held, remnants of earlier updates are outside any operation.
            DeleteStaleBackups(_process!.Directory, _platform);
            // The work folder sits inside the launcher folder, so staged files are moved within
            // that folder rather than across from a temp location.
            var work = Path.Combine(_process.Directory, ".launcher-update-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                // Off Windows, the work folder is limited to the owning user's read, write and
                // execute bits.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(work,
                        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

                var archive = Path.Combine(work, "launcher.zip");
                _lastProgressPercent = -1;
                _transport.DownloadPackage(descriptor.ArchiveUrl, archive,
                    descriptor.Archive.SizeBytes, descriptor.Archive.Sha256, Progress);

                _output("Verifying and installing launcher…");
                var stage = Path.Combine(work, "stage");
                // Extracts into a stage subfolder, which ValidatePayload then checks file by file.
                ArchiveExtractor.Extract(archive, stage, 1073741824L, 2000);
                ValidatePayload(stage, descriptor, _platform, _log);

                // The descriptor is fetched again and compared byte for byte with the one Examine
                // parsed. If anything was republished during the download, nothing is swapped.
                if (!_transport.FetchDescriptor(_config!.DescriptorUrl).SequenceEqual(payload))
                    throw new LauncherException("The launcher changed during the update. Please run the launcher again.");
                Swap(stage, descriptor.Files);
            }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); }
                catch (IOException)
                {
                    // Temporary directory cleanup is best effort.
                }
                catch (UnauthorizedAccessException)
                {
                    // Temporary directory cleanup is best effort.
                }
            }

            _output($"Installed launcher {descriptor.LauncherVersion}. Restarting…");
            // Keeps the original launcher arguments, adds --relaunched-from with the old version,
            // and passes game arguments after a -- separator. Example: launcher args [--x],
            // version 1.2 and game args [a] give [--x, --relaunched-from, 1.2, --, a].
            var arguments = new List<string>(_process!.LauncherArguments) { "--relaunched-from", _identity!.Version };
            if (_process.GameArguments.Count > 0)
            {
                arguments.Add("--");
                arguments.AddRange(_process.GameArguments);
            }

            return new LauncherRelaunch(
                LauncherLayout.RelaunchPath(_process.Directory, _process.ExecutablePath, _platform),
                arguments.AsReadOnly());
        }
    }

    /// <summary>
    /// When the lock cannot be taken, an unwritable folder is reported with the reinstall message;
    /// otherwise the lock's own error, such as another launcher already updating, is rethrown.
    /// </summary>
    private UpdateLock TakeLock()
    {
        try
        {
            return new UpdateLock(_process!.Directory, ".launcher-update.lock",
                "Another Escaped Fae launcher is already updating itself.");
        }
        catch (LauncherException)
        {
            if (!IsWritableDirectory(_process!.Directory))
                throw new LauncherException(
                    "The launcher folder is not writable; download the launcher again from the website.");
            throw;
        }
    }

    private void RequireWritableDirectory()
    {
        if (!IsWritableDirectory(_process!.Directory))
            throw new LauncherException(
                "The launcher folder is not writable; download the launcher again from the website.");
    }

    /// <summary>
    /// Creates and deletes a uniquely named file, and CreateNew never overwrites an existing one.
    /// Any I/O, access or unsupported-path error means not writable, and the probe is then removed
    /// where possible.
    /// </summary>
    private static bool IsWritableDirectory(string directory)
    {
        var probe = Path.Combine(directory, $".launcher-write-{Guid.NewGuid():N}.tmp");
        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Probe only; the swap that follows takes the update lock.
            }

            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            try { File.Delete(probe); }
            catch (IOException)
            {
                // Probe cleanup is best effort.
            }
            catch (UnauthorizedAccessException)
            {
                // Probe cleanup is best effort.
            }

            return false;
        }
    }

    /// <summary>
    /// Reports at most once per five-point step, and always at 100%. Example with 2000 expected:
    /// 130 received is 6% and prints, since 6 &gt;= -1 + 5. Then 200 gives 10% and is skipped,
    /// since 10 &lt; 11. Then 220 gives 11% and prints.
    /// </summary>
    private void Progress(long received, long expected)
    {
        var percent = (int)(received * 100 / expected);
        if (percent != 100 && percent < _lastProgressPercent + 5) return;
        _output($"Downloading launcher: {percent}%");
        _lastProgressPercent = percent;
    }

    /// <summary>
    /// Checks a staged package before any swap: the exact file set, regular files, x86-64 images
    /// and a usable configuration. The legacy flag selects the legacy file and executable lists.
    /// </summary>
    public static void ValidatePayload(
        string stage, LauncherDescriptor descriptor, LauncherPlatform platform,
        Action<string>? log = null, bool legacy = false)
    {
        // Only Windows x64 packages can be validated; any other platform throws at once.
        if (platform != LauncherPlatform.WindowsX64)
            throw new LauncherException($"This launcher cannot validate a {platform.Name} launcher package.");

        var expected = (legacy ? Limits.LegacyLauncherFiles : Limits.LauncherFiles)[platform.Name];
        // Names, not metadata on names: a symlink payload and an absent one differ only there.
        var present = new HashSet<string>(StringComparer.Ordinal);
        if (Directory.Exists(stage))
            foreach (var name in Directory.GetFileSystemEntries(stage))
                present.Add(Path.GetFileName(name));
        // The staged folder and the descriptor's file list must both equal the expected set
        // exactly, so an extra, missing or renamed file in either one fails.
        if (!present.SetEquals(expected) ||
            !descriptor.Files.ToHashSet(StringComparer.Ordinal).SetEquals(expected))
            throw new LauncherException("Launcher package does not contain the expected files.");
        foreach (var name in expected)
        {
            var path = Path.Combine(stage, name);
            // Each expected name must be a regular file, not a symlink or a directory.
            if (!File.Exists(path) || BoundedFiles.IsSymlink(path))
                throw new LauncherException("Launcher package does not contain the expected files.");
        }

        // Before any swap: the executables must be valid images, and the launcher's
        // own configuration must name a region and self-update target.
        try
        {
            foreach (var name in legacy ? Limits.LegacyWindowsLauncherExecutables : Limits.WindowsLauncherExecutables)
                RequireWindowsX64Image(Path.Combine(stage, name), name);
            // The middle value of the loaded configuration is ignored; only the regions and the
            // update section are required.
            var (regions, _, update) = LauncherConfig.LoadRegions(Path.Combine(stage, "launcher-config.json"));
            if (regions.Count == 0) throw new LauncherException("The staged launcher configuration has no region.");
            if (update is null) throw new LauncherException("The staged launcher configuration has no launcher section.");
        }
        catch (LauncherException exception)
        {
            // The detailed reason goes to the log, while callers see a generic message with the
            // detail as the inner exception.
            log?.Invoke(exception.Message);
            throw new LauncherException("Launcher package is not a valid launcher.", exception);
        }
    }

    internal static void RequireWindowsX64Image(string path, string name) =>
        RequireWindowsImage(path, name, name + " is not an x86-64 Windows executable.",
            PeMachineX64);

    internal static void RequireWindowsInstallerImage(string path, string name) =>
        RequireWindowsImage(path, name, name + " is not an x86 or x86-64 Windows executable.",
            PeMachineX64, PeMachineI386);

    /// <summary>
    /// Reads up to 4096 bytes and checks the DOS and PE headers. The file must start with MZ, and
    /// the PE header offset is stored at byte 60. At that offset come PE plus two zero bytes, then
    /// a machine field that must be in the allowed list. Example: offset 128 puts the signature at
    /// bytes 128 to 131 and the machine at 132 to 133, which reads 0x8664 for an x86-64 image.
    /// </summary>
    private static void RequireWindowsImage(
        string path, string name, string refusal, params ushort[] machines)
    {
        // Only the image header is checked.
        byte[] header = new byte[4096];
        int read;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            read = stream.Read(header, 0, header.Length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read failures become LauncherException so that ValidatePayload's catch reports them
            // like any other refusal.
            throw new LauncherException($"{name} could not be read from the launcher package.", exception);
        }

        var refused = new LauncherException(refusal);
        if (read < 64 || header[0] != 'M' || header[1] != 'Z') throw refused;
        var offset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(60, 4));
        // The signature and machine field must lie inside the bytes actually read.
        if (offset < 0 || offset + 6 > read || header[offset] != 'P' || header[offset + 1] != 'E'
            || header[offset + 2] != 0 || header[offset + 3] != 0) throw refused;
        if (Array.IndexOf(machines,
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(offset + 4, 2))) < 0)
            throw refused;
    }

    /// <summary>
    /// For each file, the installed copy becomes .old, a stray copy beside the binaries becomes
    /// .old too, and the staged file moves in. Every successful move is recorded so that an I/O or
    /// access failure can be undone in reverse order.
    /// </summary>
    private void Swap(string stage, IReadOnlyList<string> names)
    {
        var renames = new List<(string From, string To)>();
        void Rename(string from, string to)
        {
            File.Move(from, to);
            renames.Add((from, to));
        }

        try
        {
            foreach (var name in names)
            {
                var destination = LauncherLayout.InstalledPath(_process!.Directory, name);
                var backup = destination + ".old";
                // InstalledPath can place a file under a subfolder, so its parent is created
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // An earlier .old is deleted first because File.Move without overwrite fails when
                // the target exists.
                if (File.Exists(backup)) File.Delete(backup);
                if (File.Exists(destination)) Rename(destination, backup);

                // A copy left beside the launcher binaries, outside the installed place,
                // is backed up as well so it shadows nothing.
                var beside = Path.Combine(_process.Directory, name);
                // The ordinal comparison treats only an exactly equal path as the installed file
                // itself.
                if (!string.Equals(beside, destination, StringComparison.Ordinal) && File.Exists(beside))
                {
                    var strayBackup = beside + ".old";
                    if (File.Exists(strayBackup)) File.Delete(strayBackup);
                    Rename(beside, strayBackup);
                }

                Rename(Path.Combine(stage, name), destination);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Rollback(renames);
            throw new LauncherException("The launcher could not be replaced; the current launcher was kept.", exception);
        }
    }

    /// <summary>
    /// Undoes moves newest first, overwriting whatever is at the original path. Example for one
    /// file: the log holds (A, A.old) then (stage/A, A), so rollback moves A back to stage/A, then
    /// A.old back to A. A failed move is logged and the rest still run.
    /// </summary>
    private void Rollback(IReadOnlyList<(string From, string To)> renames)
    {
        for (var index = renames.Count - 1; index >= 0; index--)
        {
            var (from, to) = renames[index];
            try { if (File.Exists(to)) File.Move(to, from, true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _log($"The launcher file {Path.GetFileName(from)} could not be restored: {exception.GetType().Name}.");
            }
        }
    }

    /// <summary>
    /// Removes .old leftovers, whether file or directory, for each expected launcher file. Each
    /// path is tried up to attempts times, pausing between tries but not after the last. With the
    /// defaults, a path that stays locked costs two 150 ms sleeps and is then left without error.
    /// Platforms missing from Limits.LauncherFiles are skipped.
    /// </summary>
    public static void DeleteStaleBackups(
        string directory, LauncherPlatform platform, int attempts = 3, int delayMilliseconds = 150)
    {
        // Both spots: an unfinished normalization can leave a .old under ./tools while the
        // swap writes the flat one, so sweeping a single place would trap the next update.
        if (!Limits.LauncherFiles.TryGetValue(platform.Name, out var expected)) return;
        // On Windows x64 each name yields both its flat path and its installed relative path;
        // Distinct drops the duplicate when the two coincide.
        foreach (var path in expected
                     .SelectMany(name => platform == LauncherPlatform.WindowsX64
                         ? new[] { name, LauncherLayout.InstalledRelativePath(name) }
                         : new[] { name })
                     .Distinct(StringComparer.Ordinal)
                     .Select(name => Path.Combine(directory, name + ".old")))
        {
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    else if (Directory.Exists(path)) Directory.Delete(path, true);
                    break;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    if (attempt + 1 < attempts && delayMilliseconds > 0) Thread.Sleep(delayMilliseconds);
                }
            }
        }
    }
}
