/*
 * Loads small files into memory under a size cap and extracts X.509 certificates from PEM text.
 * ReadBounded turns oversize files and I/O or access failures into LauncherException, so callers
 * handle one exception type. PemCertificates scans for BEGIN/END CERTIFICATE blocks and keeps each
 * block that decodes, and ContainsPemCertificate builds on it.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Mmorpg.Launcher;

/// <summary>Reads files no larger than their limit, and the certificates in a PEM bundle.</summary>
public static class BoundedFiles
{
    public static byte[] ReadBounded(string path, long maxBytes, string description)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length check up front refuses an oversized file before anything is copied. The
            // check after the copy covers a file that grew while it was being read.
            if (stream.Length > maxBytes)
            {
                throw new LauncherException($"{description} is too large.");
            }

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.Length <= maxBytes
                ? memory.ToArray()
                : throw new LauncherException($"{description} is too large.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new LauncherException($"{description} could not be read.", exception);
        }
    }

    public static bool ContainsPemCertificate(byte[] bytes) => PemCertificates(bytes).Count > 0;

    internal static List<X509Certificate2> PemCertificates(byte[] bytes)
    {
        var certificates = new List<X509Certificate2>();
        // The bytes are decoded as ASCII, so content outside the pattern simply fails to match.
        // Group 1 is the base64 body; it may hold line breaks, which Convert.FromBase64String
        // ignores.
        foreach (Match block in Regex.Matches(Encoding.ASCII.GetString(bytes),
                     "-----BEGIN CERTIFICATE-----([A-Za-z0-9+/=\\s]+)-----END CERTIFICATE-----"))
        {
            try
            {
                certificates.Add(new X509Certificate2(Convert.FromBase64String(block.Groups[1].Value)));
            }
            catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException)
            {
                // Not a certificate; the bundle's other blocks may still be.
            }
        }

        return certificates;
    }

    public static bool IsSymlink(string path) =>
        new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint);
}
