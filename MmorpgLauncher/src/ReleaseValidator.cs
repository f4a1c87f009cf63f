namespace Mmorpg.Launcher;

/// <summary>Checks that an installed game client release is whole before it is started.</summary>
public static class ReleaseValidator
{
    public static ReleaseIdentity Validate(string releaseDirectory, LauncherPlatform platform)
    {
        try
        {
            var identity = Manifests.ParseInstalledMetadata(BoundedFiles.ReadBounded(
                Path.Combine(releaseDirectory, "release.json"), 65536, "Installed release metadata"), platform);
            var entrypoint = LauncherPlatform.PathIn(releaseDirectory, identity.Entrypoint);
            if (!File.Exists(entrypoint) || BoundedFiles.IsSymlink(entrypoint))
            {
                throw new LauncherException("The client entrypoint is missing.");
            }
#if NET
            if (platform.RequiresExecutableBit && !OperatingSystem.IsWindows() &&
                (File.GetUnixFileMode(entrypoint) & UnixFileMode.UserExecute) == 0)
            {
                throw new LauncherException("The client entrypoint is not executable.");
            }
#endif
            Manifests.ValidateClientEndpoints(BoundedFiles.ReadBounded(
                Path.Combine(releaseDirectory, "client-endpoints.json"), 65536, "Client endpoint configuration"));
            if (!BoundedFiles.ContainsPemCertificate(BoundedFiles.ReadBounded(
                    Path.Combine(releaseDirectory, "ca.pem"), 1048576, "Client certificate authority")))
            {
                throw new LauncherException("The client certificate authority is not a PEM certificate bundle.");
            }

            return identity;
        }
        catch (LauncherException exception)
        {
            throw new LauncherException("The installed client is incomplete.", exception);
        }
    }
}
