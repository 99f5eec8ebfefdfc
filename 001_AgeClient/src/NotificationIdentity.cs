/*
 * Gives the process an explicit application identity, so Windows groups its notifications and
 * taskbar entries under AGE.
 */
using System.Runtime.InteropServices;

namespace Age.Client;

internal static class NotificationIdentity
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    /// <summary>
    /// A failing call throws the COMException for its HRESULT.
    /// </summary>
    public static void Register() => Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID("AGE.Windows.Client"));
}
