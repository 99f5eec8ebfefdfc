/*
 * Wraps two Win32 calls: reading the identity behind a running process's token, and scheduling a
 * file for deletion at the next Windows restart. Failures throw a Win32Exception that carries the
 * last Win32 error.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Age.Setup;

static class TokenUser {
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    public static WindowsIdentity Open(Process process) {
        // The finally closes the raw token handle whether or not the WindowsIdentity constructor
        // succeeds.
        if (!OpenProcessToken(process.Handle, 0x0008, out var token)) throw new Win32Exception();
        try { return new WindowsIdentity(token); }
        finally { CloseHandle(token); }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string existing, string? next, uint flags);

    public static void DeleteOnReboot(string path) {
        // MOVEFILE_DELAY_UNTIL_REBOOT, with a null target.
        if (!MoveFileEx(path, null, 0x00000004)) throw new Win32Exception();
    }
}
