/*
 * Checks that the server end of the VPN service pipe is the installed AGE service, so requests are
 * never written to a process that merely took the pipe name.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace Age.Shared;

public static class ServiceIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint process);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The service executable the installer places in the program folder.
    /// </summary>
    private static string ServicePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AGE", "AGE.Service.exe");

    /// <summary>
    /// Throws UnauthorizedAccessException unless the pipe's server process runs the installed
    /// service executable; the check needs Windows and fails elsewhere.
    /// </summary>
    public static void Verify(NamedPipeClientStream pipe)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Служба AGE работает только в Windows");
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var id)) throw new Win32Exception();
        // PROCESS_QUERY_LIMITED_INFORMATION is enough to read the image path of a service process.
        var process = OpenProcess(0x1000, false, id);
        if (process == 0) throw new Win32Exception();
        try
        {
            var name = new StringBuilder(1024);
            int size = name.Capacity;
            if (!QueryFullProcessImageName(process, 0, name, ref size)) throw new Win32Exception();
            if (!string.Equals(name.ToString(), ServicePath, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Канал занят не службой AGE");
        }
        finally { CloseHandle(process); }
    }
}
