/*
 * Starts the installer: one WPF application showing the setup window for the given arguments.
 */
using System.Windows;

namespace Age.Setup;

static class Program {
    [STAThread]
    static void Main(string[] args) => new Application().Run(new SetupWindow(args));
}
