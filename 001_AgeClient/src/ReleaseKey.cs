/*
 * The public key that release metadata is signed with. The maker's own release key is not part of
 * this source; this placeholder key's private half was never kept, so no release verifies against
 * it until the real public key is put here.
 */
namespace Age.Client;

internal static class ReleaseKey
{
    public const string PublicKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECSopdoyheuOzAm72ObIFtz8XB4oA
        +dp7YrogeWOepIj59+5y856Rz6md57qajInDumG1MmQUfVIpdYDkw4u0BA==
        -----END PUBLIC KEY-----
        """;
}
