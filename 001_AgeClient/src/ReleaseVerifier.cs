/*
 * Checks signed release metadata from the update service and the installer downloaded for it. The
 * reply carries "release", base64 of the release JSON, and "signature", base64 of an ECDSA P-256
 * SHA-256 signature over those exact bytes; no release field is read before the signature holds.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Age.Shared;

namespace Age.Client;

internal sealed record WindowsRelease(long Code, string Version, string Notes, long Size, int MinBuild, string Path, string Sha256);

internal static class ReleaseVerifier
{
    /// <summary>
    /// Throws InvalidDataException on a missing or bad signature or on malformed release fields.
    /// The key is a PEM SubjectPublicKeyInfo.
    /// </summary>
    public static WindowsRelease Verify(JsonObject reply, string key)
    {
        byte[] release, signature;
        try
        {
            release = Convert.FromBase64String(JsonExtensions.GetString(reply, "release"));
            signature = Convert.FromBase64String(JsonExtensions.GetString(reply, "signature"));
        }
        catch (FormatException) { throw new InvalidDataException("Подпись обновления не прошла проверку"); }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(key);
        if (signature.Length == 0 || !ecdsa.VerifyData(release, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("Подпись обновления не прошла проверку");
        var value = JsonExtensions.Parse(Encoding.UTF8.GetString(release));
        var result = new WindowsRelease(JsonExtensions.GetLong(value, "code"), JsonExtensions.GetString(value, "version"), JsonExtensions.GetString(value, "notes"), JsonExtensions.GetLong(value, "size"), (int)JsonExtensions.GetLong(value, "min_build"), JsonExtensions.GetString(value, "path"), JsonExtensions.GetString(value, "sha256").ToLowerInvariant());
        if (result.Size <= 0 || !result.Path.StartsWith('/') || result.Sha256.Length != 64) throw new InvalidDataException("Неверное описание обновления");
        return result;
    }

    /// <summary>
    /// Throws InvalidDataException unless the file has the signed size and SHA-256 digest.
    /// </summary>
    public static async Task VerifyFileAsync(string file, WindowsRelease release, CancellationToken ct)
    {
        await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length != release.Size) throw new InvalidDataException("Размер обновления не совпал");
        if (Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct)) != release.Sha256) throw new InvalidDataException("Контрольная сумма обновления не совпала");
    }
}
