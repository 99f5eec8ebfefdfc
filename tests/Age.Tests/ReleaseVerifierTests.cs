using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Age.Client;

namespace Age.Tests;

public sealed class ReleaseVerifierTests : IDisposable
{
    readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string file = Path.GetTempFileName();
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes");

    string Key => signer.ExportSubjectPublicKeyInfoPem();

    static byte[] Release(long size) => Encoding.UTF8.GetBytes(new JsonObject { ["code"] = 12, ["version"] = "1.1.7", ["notes"] = "Исправления", ["size"] = size, ["min_build"] = 19041, ["path"] = "/downloads/AGE-Setup.exe", ["sha256"] = Convert.ToHexString(SHA256.HashData(Installer)) }.ToJsonString());

    JsonObject Reply(byte[] release, byte[]? signature = null) => new() { ["available"] = true, ["release"] = Convert.ToBase64String(release), ["signature"] = Convert.ToBase64String(signature ?? signer.SignData(release, HashAlgorithmName.SHA256)) };

    public void Dispose() { signer.Dispose(); File.Delete(file); }

    [Fact]
    public async Task AcceptsSignedReleaseAndMatchingFile()
    {
        var release = ReleaseVerifier.Verify(Reply(Release(Installer.Length)), Key);
        Assert.Equal(12, release.Code);
        Assert.Equal("/downloads/AGE-Setup.exe", release.Path);
        await File.WriteAllBytesAsync(file, Installer);
        await ReleaseVerifier.VerifyFileAsync(file, release, default);
    }

    [Fact]
    public void RefusesTamperedOrUnsignedRelease()
    {
        var signed = Release(Installer.Length);
        var signature = signer.SignData(signed, HashAlgorithmName.SHA256);
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Verify(Reply(Release(Installer.Length + 1), signature), Key));
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Verify(new JsonObject { ["release"] = Convert.ToBase64String(signed) }, Key));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Verify(Reply(signed), other.ExportSubjectPublicKeyInfoPem()));
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Verify(Reply(signed), ReleaseKey.PublicKey));
    }

    [Fact]
    public async Task RefusesFileOfWrongSizeOrDigest()
    {
        var release = ReleaseVerifier.Verify(Reply(Release(Installer.Length)), Key);
        await File.WriteAllBytesAsync(file, [.. Installer, 0]);
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseVerifier.VerifyFileAsync(file, release, default));
        var tampered = Installer.ToArray();
        tampered[0] ^= 1;
        await File.WriteAllBytesAsync(file, tampered);
        await Assert.ThrowsAsync<InvalidDataException>(() => ReleaseVerifier.VerifyFileAsync(file, release, default));
    }
}
