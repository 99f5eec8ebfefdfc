/*
 * Tells file errors that another process causes apart from the rest.
 */
using System.IO;

namespace Age.Setup;

static class InstallFiles {
    /// <summary>
    /// True for an IOException whose HRESULT carries ERROR_SHARING_VIOLATION (32) or
    /// ERROR_LOCK_VIOLATION (33).
    /// </summary>
    public static bool SharingFailure(Exception error) =>
        error is IOException && (uint)error.HResult is 0x80070020 or 0x80070021;
}
