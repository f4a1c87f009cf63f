/*
 * Shared helpers for the launcher tests: an HTTPS release server serving files from a fresh temp
 * folder, plus builders for JSON documents, archive entries, minimal Windows image headers and zip
 * packages. A TestServer publishes files with Put and hands out their addresses with Url; Dispose
 * stops the app and deletes the folder, so each instance needs disposing.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Mmorpg.Launcher.Stubs;

namespace Mmorpg.Launcher.Tests;

/// <summary>A temporary folder served by the release server stand-in.</summary>
public sealed class TestServer : IDisposable
{
    private readonly WebApplication _app;

    public TestServer()
    {
        Directory.CreateDirectory(Root);
        // Started with port 0; Url asks the running app for its actual port each time it builds an
        // address.
        _app = ReleaseServer.Start(Root, 0);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "escaped-fae-test-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The bundle in the test output folder; tests pin the client to it or copy it into an install
    /// folder.
    /// </summary>
    public static string CaPath => Path.Combine(AppContext.BaseDirectory, "ca.pem");

    public string Url(string path) => $"https://localhost:{ReleaseServer.Port(_app)}/{path}";

    /// <summary>Publishes a file and returns its URL.</summary>
    public string Put(string path, byte[] data)
    {
        var file = Path.Combine(Root, path);
        // Creates any missing folders so that nested paths such as launcher/launcher.zip can be
        // published.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
        return Url(path);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "escaped-fae-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>
    /// Lowercase hex, the form the descriptors carry and the downloads are checked against.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static object Archive(string url, byte[] data) => new { url, sha256 = Sha256(data), sizeBytes = data.Length };

    /// <summary>The header of a Windows image for <paramref name="machine"/>.</summary>
    public static byte[] PeImage(ushort machine = 0x8664)
    {
        // Byte 60 holds the offset of the PE signature, here 64; the two-byte machine field
        // follows the four-byte signature at 68, and the remaining bytes of the 128 stay zero.
        var image = new byte[128];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        image[60] = 64;
        "PE\0\0"u8.CopyTo(image.AsSpan(64));
        BitConverter.GetBytes(machine).CopyTo(image, 68);
        return image;
    }

    /// <summary>A zip of text or byte entries; a name ending in * is stored executable.</summary>
    public static byte[] Zip(params (string Name, object Data)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, data) in entries)
            {
                // The trailing * is stripped from the stored name; the mode bits rwxr-xr-x or
                // rw-r--r-- go in the high 16 bits of the external attributes, where Unix zip
                // tools read them.
                var entry = zip.CreateEntry(name.TrimEnd('*'));
                entry.ExternalAttributes = (name.EndsWith('*') ? 0b111_101_101 : 0b110_100_100) << 16;
                using var stream = entry.Open();
                // Data must be a byte array or a string; any other type fails the cast.
                stream.Write(data as byte[] ?? Encoding.UTF8.GetBytes((string)data));
            }
        }

        // ToArray runs after the using block because the archive's central directory is written
        // only when the ZipArchive is disposed.
        return memory.ToArray();
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Root, true);
    }
}
