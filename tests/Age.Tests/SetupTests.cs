/*
 * Tests two install-time checks: only the listed IOException result codes count as sharing
 * failures, and payload verification throws InvalidDataException when the SHA-256 hex digest
 * differs.
 */
using System.Security.Cryptography;
using Age.Setup;

namespace Age.Tests;

public class SetupTests
{
    [Fact]
    public void SharingFailureTellsLocksFromOtherErrors()
    {
        // Each exception carries its HResult through the constructor's second argument, while the
        // false cases below are other exception types.
        Assert.True(InstallFiles.SharingFailure(new IOException("sharing", unchecked((int)0x80070020))));
        Assert.True(InstallFiles.SharingFailure(new IOException("lock", unchecked((int)0x80070021))));
        Assert.False(InstallFiles.SharingFailure(new FileNotFoundException("missing")));
        Assert.False(InstallFiles.SharingFailure(new UnauthorizedAccessException()));
    }

    [Fact]
    public void PayloadDigestCheckRefusesAMismatch()
    {
        var payload = new MemoryStream([1, 2, 3]);
        Installer.VerifyPayload(payload, Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1, 2, 3 })));
        Assert.Throws<InvalidDataException>(() => Installer.VerifyPayload(new MemoryStream([1, 2, 4]), Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1, 2, 3 }))));
        // Reuses the stream the first call already read and checks it against PayloadInfo.Sha256,
        // which must be refused.
        Assert.Throws<InvalidDataException>(() => Installer.VerifyPayload(payload, PayloadInfo.Sha256));
    }
}
