/*
 * Implements the launcher transport over HttpClient, with TLS trust limited to the certificates in
 * a PEM bundle. The constructor loads the bundle once, and every handshake goes through IsTrusted.
 * Both public operations go through Send, which checks the URL, blocks on an async GET, demands
 * status 200, and maps network and TLS failures to LauncherException. Redirects are turned off, so
 * a 3xx answer is reported as an error instead of being followed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mmorpg.Launcher;

/// <summary>
/// HTTPS to the update server, trusting only the certificate authorities of the configured bundle.
/// </summary>
public sealed class PinnedHttpsClient : ILauncherTransport, IDisposable
{
    /// <summary>
    /// Cap on a descriptor or manifest body, 64 KiB.
    /// </summary>
    private const int MaxDescriptorBytes = 65536;
    private readonly List<X509Certificate2> _authorities;
    private readonly HttpClient _client;

    public PinnedHttpsClient(string caPath)
    {
        // The bundle file may be up to 1 MiB. Blocks that fail to decode are skipped, so an empty
        // list means no usable certificate.
        _authorities = BoundedFiles.PemCertificates(
            BoundedFiles.ReadBounded(caPath, 1048576, "Launcher certificate authority"));
        if (_authorities.Count == 0)
        {
            throw new LauncherException("Launcher certificate authority is not a PEM certificate bundle.");
        }

        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate is not null && IsTrusted(certificate, errors)
        };
        _client = new HttpClient(handler);
    }

    private bool IsTrusted(X509Certificate2 certificate, SslPolicyErrors errors)
    {
        // Only the host name is taken from the platform's verdict; trust comes from the bundle alone.
        if ((errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
        {
            return false;
        }

        // The chain uses the bundle as its extra store and allows unknown roots, so the platform's
        // own trust store does not decide. Revocation is not checked.
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.ExtraStore.AddRange(_authorities.ToArray());
        if (!chain.Build(certificate))
        {
            return false;
        }

        // Because unknown roots are allowed, Build can succeed for any root. Trust therefore rests
        // on this byte-for-byte comparison of the chain's last element with a bundle certificate.
        var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        return _authorities.Any(authority => authority.RawData.SequenceEqual(root.RawData));
    }

    public byte[] FetchDescriptor(string url)
    {
        return Send(url, async response =>
        {
            using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                memory.Write(buffer, 0, read);
                // The size is checked after each write, so a body over 65,536 bytes fails as soon
                // as a chunk crosses the cap, without reading the rest.
                if (memory.Length > MaxDescriptorBytes)
                {
                    throw new LauncherException("The update server sent a document that is too large.");
                }
            }

            return memory.ToArray();
        });
    }

    public void DownloadPackage(
        string url, string destinationPath, long sizeBytes, string sha256, Action<long, long> progress)
    {
        try
        {
            Send(url, async response =>
            {
                using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var hash = SHA256.Create();
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    // The count is checked before hashing or writing, so no byte past the
                    // published size reaches the file.
                    if (received > sizeBytes)
                    {
                        throw new LauncherException("The downloaded package is larger than published.");
                    }

                    hash.TransformBlock(buffer, 0, read, null, 0);
                    await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    progress(received, sizeBytes);
                }

                hash.TransformFinalBlock(buffer, 0, 0);
                // After the stream ends, the total must equal the published size exactly. The
                // hash, as lowercase hex without dashes, must then equal the published value
                // ordinally, so an uppercase published hash never matches.
                if (received != sizeBytes)
                {
                    throw new LauncherException("The downloaded package is smaller than published.");
                }

                if (!string.Equals(BitConverter.ToString(hash.Hash!).Replace("-", "").ToLowerInvariant(), sha256,
                        StringComparison.Ordinal))
                {
                    throw new LauncherException("The downloaded package does not match its published checksum.");
                }

                return true;
            });
        }
        catch (LauncherException)
        {
            // Send also turns network, TLS and I/O failures into LauncherException, so those
            // failures also remove the partial file before the exception is rethrown.
            try { File.Delete(destinationPath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The caller's staging folder is removed as a whole.
            }

            throw;
        }
    }

    private T Send<T>(string url, Func<HttpResponseMessage, Task<T>> read)
    {
        Urls.HttpsOrigin(url, "Update server URL");
        try
        {
            // Task.Run moves the async work onto the thread pool, so blocking on GetResult does
            // not deadlock a caller that has a synchronization context, such as a UI thread.
            return Task.Run(async () =>
            {
                // ResponseHeadersRead returns once the headers arrive, which lets the read
                // callback stream the body instead of buffering it.
                using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new LauncherException($"The update server answered {(int)response.StatusCode}.");
                }

                return await read(response).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException
                                              or System.Security.Authentication.AuthenticationException)
        {
            throw new LauncherException("The update server could not be reached securely.", exception);
        }
    }

    public void Dispose() => _client.Dispose();
}
