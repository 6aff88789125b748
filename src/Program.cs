/*
 * Installs a per-user set of files from a zip resource embedded in the executable, then adds two
 * Start menu shortcuts that run the bundled PowerShell scripts. Main picks the target folders and
 * asks for confirmation. It lets only one setup run at a time through a named mutex, and it
 * refuses to update while the panel's own mutex is held. Install writes each file through
 * InstallFile, which records every change so that a failure rolls back all of them. The
 * "/test-install" argument redirects everything under the temp path and reports errors on standard
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class Setup {
    private const string Title = "Боковая панель задач";
    private static string Child(string parent, string name) { return Path.Combine(parent, name); }
    /// <summary>
    /// Writes to a randomly named temp file in the destination folder and then swaps it in. An
    /// existing file is replaced and kept as a uniquely named .bak, while a new file is simply
    /// moved. The Change is recorded only after the swap succeeds, so rollback touches only files
    /// this call placed. The finally removes any temp copy left by a failed write or swap.
    /// </summary>
    private static void InstallFile(string destination, Action<string> write, List<Change> changes) {
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        string id = Guid.NewGuid().ToString("N");
        string temp = Child(Path.GetDirectoryName(destination), id + Path.GetExtension(destination));
        try {
            write(temp);
            Change c = new Change { FileName = destination };
            if (File.Exists(destination)) { c.Backup = destination + "." + id + ".bak"; File.Replace(temp, destination, c.Backup); }
            else File.Move(temp, destination);
            changes.Add(c);
        } finally { File.Delete(temp); }
    }
    private static string PowerShell() { return Child(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"); }
    private static void MakeLink(string path, string app, string script) {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        dynamic link = shell.CreateShortcut(path); link.TargetPath = PowerShell();
        link.Arguments = "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + Child(app, script) + "\"";
        link.WorkingDirectory = app; link.IconLocation = Child(app, @"assets\panel.ico") + ",0"; link.Save();
    }
    /// <summary>
    /// Returns true only when another process holds the panel's mutex. A missing mutex means
    /// nothing is running. A successful zero wait, including an abandoned mutex, which also grants
    /// ownership, is released at once and counts as free.
    /// </summary>
    private static bool Running() {
        Mutex mutex;
        if (!Mutex.TryOpenExisting("Local\\CodexProjectPanelPrototype", out mutex)) return false;
        using (mutex) {
            try { if (!mutex.WaitOne(0)) return true; } catch (AbandonedMutexException) {}
            mutex.ReleaseMutex(); return false;
        }
    }
    private static void Install(string app, string programs) {
        List<Change> changes = new List<Change>();
        try {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string output = Child(app, entry.FullName);
                    // Entry paths are joined under app as they stand, so archive folders become
                    // subfolders. The lambda copies the entry into the temp path that InstallFile
                    // passes in.
                    InstallFile(output, file => { using (Stream input = entry.Open()) using (Stream target = File.Create(file)) input.CopyTo(target); }, changes);
                }
            }
            string folder = Child(programs, Title);
            InstallFile(Child(folder, "Боковая панель задач.lnk"), path => MakeLink(path, app, "Panel.ps1"), changes);
            InstallFile(Child(folder, "Удаление.lnk"), path => MakeLink(path, app, "Uninstall.ps1"), changes);
        } catch {
            // Undoes the newest changes first. Entries without a backup were new files and are
            // deleted; the others are restored from their backup.
            changes.Reverse();
            foreach (Change c in changes) { if (c.Backup == null) File.Delete(c.FileName); else File.Replace(c.Backup, c.FileName, null); }
            throw;
        }
        // Backups are deleted only after every file and shortcut is in place.
        foreach (Change c in changes) if (c.Backup != null) File.Delete(c.Backup);
    }
    /// <summary>
    /// The script exits with 0 only on Python 3.9 or newer. A process that runs past five seconds
    /// is killed, and a failure to start counts as unavailable.
    /// </summary>
    private static bool PythonAvailable() {
        try {
            ProcessStartInfo startInfo = new ProcessStartInfo("python.exe", "-I -c \"import sys;sys.exit(sys.version_info < (3,9))\"");
            startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo)) {
                if (!process.WaitForExit(5000)) { process.Kill(); return false; }
                return process.ExitCode == 0;
            }
        } catch { return false; }
    }
    [STAThread]
    private static int Main(string[] args) {
        // Test mode needs exactly two arguments. Any other non-empty argument list returns 2
        // before any dialog appears.
        bool test = args.Length == 2 && args[0] == "/test-install";
        try {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            if (test) {
                string root = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
                if (!root.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Тестовая установка возможна только во временной папке.");
                local = Child(root, "LocalAppData"); programs = Child(root, "Programs");
            } else if (args.Length != 0) return 2;
            string app = Child(local, "CodexTaskPanel");
            if (!test && MessageBox.Show("Установить панель для текущего пользователя?\n\n" + app, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;
            using (Mutex setup = new Mutex(false, "Local\\CodexTaskPanelSetup")) {
                // A zero wait fails at once when another setup owns the mutex. An abandoned mutex
                // still grants ownership, so setup continues.
                try { if (!setup.WaitOne(0)) throw new IOException("Установка уже выполняется."); } catch (AbandonedMutexException) {}
                try {
                    // The check is skipped in test mode and on a first install, when Panel.ps1
                    // does not exist yet.
                    if (!test && File.Exists(Child(app, "Panel.ps1")) && Running()) throw new IOException("Закройте панель через её значок в области уведомлений и повторите обновление.");
                    Install(app, programs);
                } finally { setup.ReleaseMutex(); }
            }
            if (!test) {
                string message = "Панель установлена. Ярлык находится в меню «Пуск». Откройте шестерёнку, чтобы прочитать инструкцию и скопировать команду для подключения проекта.";
                if (!PythonAvailable()) message += "\n\nДля работы с задачами нужен Python 3.9 или новее с командой python.exe в PATH. После установки Python перезапустите панель.";
                if (MessageBox.Show(message + "\n\nОткрыть панель сейчас?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(Child(Child(programs, Title), "Боковая панель задач.lnk"));
            }
            return 0;
        } catch (Exception ex) {
            // Any failure returns 1, while success or cancellation returns 0.
            if (!test) MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error); else Console.Error.WriteLine(ex);
            return 1;
        }
    }
    private sealed class Change { public string FileName; public string Backup; }
}
