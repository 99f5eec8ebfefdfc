/*
 * Does the installer's work on a worker thread: checks the embedded payload against
 * PayloadInfo.Sha256, unpacks it into the program folder, registers and starts the AGE service when
 * the payload holds it and adds the Start menu entry; Uninstall undoes all of that but leaves the
 * user's account settings. Both run synchronously and return a finished task, for SetupWindow's
 * Task.Run. Every step is written to a log whose path LastLogFile gives.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Age.Setup;

record InstallProgress(int Percent, string Text);

static class Installer {
    const string Service = "AGE.Service";
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AGE");
    static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "AGE.lnk");

    public static string? LastLogFile { get; private set; }

    public static Task Install(string[] args, Action<InstallProgress> progress) {
        StartLog("install");
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        bool update = args.Contains("--update");
        if (update && int.TryParse(Arg("--wait-pid"), out var pid)) {
            Report(progress, 5, "Ждём завершения AGE…");
            WaitForClient(pid, Arg("--owner-sid") ?? throw new InvalidDataException("Не указан владелец AGE"));
        }
        Report(progress, 15, "Проверяем пакет установки…");
        using var payload = new MemoryStream();
        using (var resource = typeof(Installer).Assembly.GetManifestResourceStream("payload.zip") ?? throw new InvalidDataException("Пакет установки не найден"))
            resource.CopyTo(payload);
        VerifyPayload(payload, PayloadInfo.Sha256);
        Report(progress, 30, "Останавливаем службу…");
        Sc("stop", Service);
        Report(progress, 45, "Копируем файлы AGE…");
        Directory.CreateDirectory(Folder);
        payload.Position = 0;
        ZipFile.ExtractToDirectory(payload, Folder, true);
        var service = Path.Combine(Folder, Service + ".exe");
        if (File.Exists(service)) {
            Report(progress, 70, "Регистрируем службу…");
            if (Sc("create", Service, "binPath=", $"\"{service}\"", "start=", "auto", "DisplayName=", "AGE") != 0)
                Sc("config", Service, "binPath=", $"\"{service}\"", "start=", "auto");
            if (Sc("start", Service) != 0) Log("service did not start");
        }
        Report(progress, 85, "Добавляем AGE в меню «Пуск»…");
        var shell = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException();
        dynamic host = Activator.CreateInstance(shell)!;
        dynamic link = host.CreateShortcut(Shortcut);
        link.TargetPath = Path.Combine(Folder, "Age.Client.exe");
        link.WorkingDirectory = Folder;
        link.Save();
        // explorer.exe starts the client in the desktop user's own, unelevated session.
        if (update) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Path.Combine(Folder, "Age.Client.exe")}\"") { UseShellExecute = false })?.Dispose();
        Report(progress, 100, "Установка завершена.");
        return Task.CompletedTask;
    }

    public static Task Uninstall(Action<InstallProgress> progress) {
        StartLog("uninstall");
        Report(progress, 20, "Останавливаем службу…");
        Sc("stop", Service);
        Sc("delete", Service);
        Report(progress, 50, "Удаляем файлы AGE…");
        if (Directory.Exists(Folder))
            foreach (var file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories)) {
                try { File.Delete(file); }
                catch (IOException error) when (InstallFiles.SharingFailure(error)) { TokenUser.DeleteOnReboot(file); Log("delete on reboot: " + file); }
            }
        if (Directory.Exists(Folder))
            foreach (var directory in Directory.GetDirectories(Folder, "*", SearchOption.AllDirectories).Append(Folder).OrderByDescending(d => d.Length))
                try { Directory.Delete(directory); } catch (IOException) { TokenUser.DeleteOnReboot(directory); }
        Report(progress, 85, "Удаляем ярлык…");
        File.Delete(Shortcut);
        Report(progress, 100, "Удаление завершено.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws InvalidDataException unless the payload's SHA-256 is the digest fixed at build time.
    /// </summary>
    internal static void VerifyPayload(Stream payload, string sha256) {
        payload.Position = 0;
        if (Convert.ToHexStringLower(SHA256.HashData(payload)) != sha256) throw new InvalidDataException("Пакет установки повреждён");
    }

    /// <summary>
    /// Waits up to a minute for the client that started the update, after checking that the process
    /// belongs to the given user; a client already gone counts as ended.
    /// </summary>
    static void WaitForClient(int pid, string sid) {
        Process process;
        try { process = Process.GetProcessById(pid); } catch (ArgumentException) { return; }
        using (process) {
            using (var identity = TokenUser.Open(process))
                if (identity.User?.Value != sid) throw new InvalidDataException("Процесс AGE принадлежит другому пользователю");
            if (!process.WaitForExit(TimeSpan.FromMinutes(1))) throw new TimeoutException("AGE не завершился");
        }
        Log($"client {pid} ended");
    }

    static int Sc(params string[] args) {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Log($"sc {string.Join(' ', args)} -> {process.ExitCode} {output.Trim()}");
        return process.ExitCode;
    }

    static void StartLog(string kind) {
        LastLogFile = Path.Combine(Path.GetTempPath(), $"AGE-Setup-{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Log("AGE setup " + kind);
    }

    static void Log(string text) {
        if (LastLogFile is not null) File.AppendAllText(LastLogFile, $"{DateTime.Now:O} {text}{Environment.NewLine}");
    }

    static void Report(Action<InstallProgress> progress, int percent, string text) {
        Log($"{percent}% {text}");
        progress(new InstallProgress(percent, text));
    }
}
