/*
 * Exercises the pinned HTTPS client against a live test server: a descriptor fetch and a verified
 * package download, downloads whose size or hash disagree, and a server whose certificate the
 * pinned authority did not sign.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mmorpg.Launcher.Tests;

public sealed class TransportTests
{
    [Fact]
    public void FetchesAndDownloadsFromTheServerItIsPinnedTo()
    {
        using var server = new TestServer();
        // 300,000 random bytes, so the last progress report can be checked against the full length
        // and the file compared byte for byte.
        var package = new byte[300_000];
        Random.Shared.NextBytes(package);
        var url = server.Put("launcher.zip", package);
        var destination = Path.Combine(server.Root, "downloaded.zip");
        var progress = new List<long>();

        using var client = new PinnedHttpsClient(TestServer.CaPath);
        // A served file comes back as its exact bytes; a path with no file on the server throws.
        Assert.Equal("{}"u8.ToArray(), client.FetchDescriptor(server.Put("d.json", "{}"u8.ToArray())));
        client.DownloadPackage(url, destination, package.Length, TestServer.Sha256(package),
            (received, _) => progress.Add(received));

        Assert.Equal(package, File.ReadAllBytes(destination));
        Assert.Equal(package.Length, progress[^1]);
        Assert.Throws<LauncherException>(() => client.FetchDescriptor(server.Url("missing.json")));
    }

    [Fact]
    public void RefusesAMismatchedPackageAndLeavesNoFile()
    {
        using var server = new TestServer();
        var url = server.Put("launcher.zip", [1, 2, 3]);
        var destination = Path.Combine(server.Root, "downloaded.zip");

        using var client = new PinnedHttpsClient(TestServer.CaPath);
        // Both calls refuse: the first expects the right size but another hash, the second expects
        // fewer bytes than the server sends. Neither leaves a file at the destination.
        Assert.Throws<LauncherException>(() =>
            client.DownloadPackage(url, destination, 3, TestServer.Sha256([1, 2, 4]), (_, _) => { }));
        Assert.Throws<LauncherException>(() =>
            client.DownloadPackage(url, destination, 2, TestServer.Sha256([1, 2]), (_, _) => { }));
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void RefusesAServerThatAnotherAuthoritySigned()
    {
        using var server = new TestServer();
        using var key = RSA.Create(2048);
        // A self-signed CA valid a day either side of now and unrelated to the server; pinning it
        // must fail the connection with only the generic message.
        var request = new CertificateRequest("CN=Other CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as a critical, unlimited-depth certificate authority.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var other = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var otherCa = Path.Combine(server.Root, "other-ca.pem");
        File.WriteAllText(otherCa, other.ExportCertificatePem());

        using var client = new PinnedHttpsClient(otherCa);
        var error = Assert.Throws<LauncherException>(() => client.FetchDescriptor(server.Put("d.json", "{}"u8.ToArray())));
        Assert.Equal("The update server could not be reached securely.", error.Message);
    }
}
