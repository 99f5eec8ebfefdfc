/*
 * Keeps a SHA-256 digest as a hex string constant, fixed at build time.
 */
namespace Age.Setup;

static class PayloadInfo {
    public const string Sha256 = "0f00103438af2df9bcfbc0ebba23daad353f05c95a5aa382ed16e7a7543435b6";
}
