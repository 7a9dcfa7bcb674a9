/*
 * Runs a per-user setup that shows the SetupForm window, installs silently or uninstalls,
 * depending on the switches Main parses. Install unpacks the embedded payload.zip into a target
 * folder and copies the running setup exe there as the uninstaller. It then creates Start menu and
 * desktop shortcuts and writes an Uninstall entry under HKEY_CURRENT_USER. Uninstall removes the
 * shortcuts and that entry, then hands folder removal to a delayed cmd script. SafeTarget and
 * IsUnsafeDir choose the folder that the install path acts on. The static switch fields are set in
 * Main before anything reads them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalviNia {
    static class Program {
        /// <summary>
        /// Also serves as the process name that KillRunningApp matches, the subfolder name
        /// SafeTarget appends and the base name of both shortcut files.
        /// </summary>
        const string AppName = "CydaVo";
        const string AppVersion = "2.1.6";
        const string ExeName = "CydaVo.exe";
        const string UninstallName = "CydaVoUninstall.exe";
        /// <summary>
        /// Key under HKEY_CURRENT_USER that RegisterUninstall writes, RunUninstall reads for
        /// InstallLocation and Uninstall deletes, so no admin rights are needed.
        /// </summary>
        const string RegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CydaVo";

        /// <summary>
        /// Set only by the argument loop in Main; _silent also suppresses the error message box in
        /// Main's catch.
        /// </summary>
        static bool _silent;
        static bool _uninstall;
        static string _dirOverride;

        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Switches match case-insensitively after trimming, unknown arguments are ignored, and
            // a later /DIR= replaces an earlier one. Example: /DIR="D:\Apps" gives "D:\Apps" after
            // Substring(5) and the quote trim.
            foreach (string raw in args) {
                string a = raw.Trim();
                if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)
                    || a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)) {
                    _silent = true;
                } else if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) {
                    _uninstall = true;
                } else if (a.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) {
                    _dirOverride = a.Substring(5).Trim('"', ' ');
                }
            }

            try {
                // /uninstall wins over /S when both are given.
                if (_uninstall) {
                    return RunUninstall();
                }
                if (_silent) {
                    // The silent path has no progress callback, and an absent /DIR still resolves
                    // to DefaultDir through SafeTarget.
                    var target = SafeTarget(_dirOverride);
                    Install(target, null);
                    // A failed launch is ignored, so a finished silent install still returns 0.
                    try { Process.Start(Path.Combine(target, ExeName)); } catch { }
                    return 0;
                }
                Application.Run(new SetupForm());
                return 0;
            } catch (Exception ex) {
                // Every failure from the install, the uninstall or the window ends as exit code 1;
                // a message box is shown only when not silent.
                if (!_silent) {
                    MessageBox.Show(Strings.ErrorPrefix + "\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }

        /// <summary>
        /// Tries the folder holding the running exe first, because the uninstaller copy sits beside
        /// CydaVo.exe. It falls back to InstallLocation from the registry and returns 1 when
        /// neither leads to an install.
        /// </summary>
        static int RunUninstall() {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, ExeName))) {
                Uninstall(dir);
                return 0;
            }
            using (var key = Registry.CurrentUser.OpenSubKey(RegKey)) {
                var loc = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc)) {
                    Uninstall(loc);
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Per-user location, for example &lt;LocalAppData&gt;\Programs\CydaVo, which needs no
        /// elevation to write.
        /// </summary>
        internal static string DefaultDir() {
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(Path.Combine(lad, "Programs"), AppName);
        }

        internal static bool IsUnsafeDir(string dir) {
            try {
                // Trimming the trailing backslash makes a drive root such as "C:\" become "C:",
                // which the length test below catches.
                string full = Path.GetFullPath(dir).TrimEnd('\\');
                if (full.Length <= 2) return true;
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                // GetFolderPath returns an empty string for a folder that does not exist, as any
                // of these three may. StartsWith("") is always true, so without these checks every
                // path would count as unsafe.
                if (!string.IsNullOrEmpty(winDir) && full.StartsWith(winDir, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrEmpty(pf) && full.StartsWith(pf, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrEmpty(pf86) && full.StartsWith(pf86, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            } catch {
                // A path that GetFullPath rejects is treated as unsafe, so SafeTarget falls back
                // to the default folder.
                return true;
            }
        }

        /// <summary>
        /// A folder that already holds the exe is reused for a reinstall. Any other folder gets an
        /// app subfolder, e.g. "D:\Apps" becomes "D:\Apps\CydaVo". The wipe in Install and the
        /// rmdir in Uninstall then only act on that subfolder. The default folder is already the
        /// app's own, so the window's prefilled path gets no second subfolder.
        /// </summary>
        internal static string SafeTarget(string dir) {
            // The default and empty input both return DefaultDir unchanged.
            if (string.IsNullOrWhiteSpace(dir) || string.Equals(dir, DefaultDir(), StringComparison.OrdinalIgnoreCase)) return DefaultDir();
            // An unsafe choice silently becomes the default folder rather than an error.
            if (IsUnsafeDir(dir)) return DefaultDir();
            if (File.Exists(Path.Combine(dir, ExeName))) return dir;
            return Path.Combine(dir, AppName);
        }

        internal static bool CanWrite(string dir) {
            try {
                // Creates the folder as a side effect, and it stays even if the probe write then
                // fails; any exception means false.
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".cydavo-write-test");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Reports 5, then 30 to 72 during extraction, then 78, 90 and 100; progress may be null.
        /// Exceptions from extraction propagate to Main or DoInstall.
        /// </summary>
        internal static void Install(string targetDir, Action<int, string> progress) {
            Report(progress, 5, Strings.Preparing);
            // Stops the app first so its files are not locked during the wipe and overwrite.
            KillRunningApp();

            // Clears the folder only when it already holds the exe, i.e. a reinstall. Entries that
            // fail to delete are skipped.
            if (Directory.Exists(targetDir) && File.Exists(Path.Combine(targetDir, ExeName))) {
                foreach (string entry in Directory.GetFileSystemEntries(targetDir)) {
                    try {
                        if (Directory.Exists(entry)) Directory.Delete(entry, true);
                        else File.Delete(entry);
                    } catch { }
                }
            }
            Directory.CreateDirectory(targetDir);

            Report(progress, 30, Strings.Extracting);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
                // The manifest resource name must be exactly "payload.zip".
                if (s == null) throw new InvalidOperationException("payload.zip missing");
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read)) {
                    // Math.Max keeps the progress division below from dividing by zero for an
                    // empty archive.
                    int total = Math.Max(1, zip.Entries.Count);
                    int n = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        n++;
                        // Zip entry names use forward slashes.
                        string rel = entry.FullName.Replace('/', '\\');
                        string dest = Path.Combine(targetDir, rel);
                        // A directory entry ends in a separator or has an empty Name, and only
                        // gets its folder created.
                        if (rel.EndsWith("\\") || string.IsNullOrEmpty(entry.Name)) {
                            Directory.CreateDirectory(dest);
                            continue;
                        }
                        string parent = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        using (Stream input = entry.Open())
                        using (FileStream output = File.Create(dest)) {
                            input.CopyTo(output);
                        }
                        // With 10 entries, after the 5th it reports 30 + (int)(42.0 * 5 / 10) =
                        // 51, and the last file reaches 72. Directory entries count toward n but
                        // report nothing.
                        Report(progress, 30 + (int)(42.0 * n / total), Strings.Extracting);
                    }
                }
            }

            Report(progress, 78, Strings.Shortcuts);
            try {
                // The running setup exe becomes the uninstaller that UninstallString points to. A
                // copy failure is ignored, so that file may be absent.
                File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(targetDir, UninstallName), true);
            } catch { }

            string exe = Path.Combine(targetDir, ExeName);
            // Both shortcuts are always created; SetupForm deletes the desktop one afterwards when
            // its box is unchecked.
            CreateShortcut(StartMenuLink(), exe, targetDir);
            CreateShortcut(DesktopLink(), exe, targetDir);

            Report(progress, 90, Strings.Registering);
            RegisterUninstall(targetDir, exe);
            Report(progress, 100, Strings.Done);
        }

        /// <summary>
        /// The folder and this exe cannot be deleted while this process runs, so a temp cmd script
        /// waits 2 seconds, removes both and then deletes itself. Each % is doubled so cmd does not
        /// expand it as a variable. A failure to start cmd propagates to Main.
        /// </summary>
        internal static void Uninstall(string targetDir) {
            KillRunningApp();
            try { if (File.Exists(StartMenuLink())) File.Delete(StartMenuLink()); } catch { }
            try { if (File.Exists(DesktopLink())) File.Delete(DesktopLink()); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { }

            string self = Assembly.GetExecutingAssembly().Location;
            string script = Path.Combine(Path.GetTempPath(), "cydavo-uninstall.cmd");
            File.WriteAllText(script,
                "@echo off\r\ntimeout /t 2 /nobreak >nul\r\nrmdir /s /q \"" + targetDir.Replace("%", "%%") + "\"\r\ndel /f /q \"" + self.Replace("%", "%%") + "\"\r\ndel /f /q \"" + script.Replace("%", "%%") + "\"\r\n");
            var psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            psi.Arguments = "/c \"" + script + "\"";
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }

        /// <summary>
        /// Matches processes by name without ".exe" and waits up to 5 seconds for each to exit; all
        /// errors are swallowed.
        /// </summary>
        static void KillRunningApp() {
            try {
                foreach (Process p in Process.GetProcessesByName(AppName)) {
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Values read by the Windows installed-programs list; NoModify and NoRepair set to 1 hide
        /// those options. Any failure leaves no entry and is ignored.
        /// </summary>
        static void RegisterUninstall(string targetDir, string exePath) {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey)) {
                    if (key == null) return;
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", AppVersion);
                    key.SetValue("Publisher", AppName);
                    key.SetValue("DisplayIcon", exePath);
                    key.SetValue("InstallLocation", targetDir);
                    key.SetValue("UninstallString", "\"" + Path.Combine(targetDir, UninstallName) + "\" /uninstall");
                    key.SetValue("QuietUninstallString", "\"" + Path.Combine(targetDir, UninstallName) + "\" /uninstall /S");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            } catch { }
        }

        static string StartMenuLink() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
        }

        static string DesktopLink() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
        }

        /// <summary>
        /// Late-binds the WScript.Shell COM object; if the ProgID is not registered or any call
        /// fails, no shortcut is made. ",0" selects the exe's first icon.
        /// </summary>
        static void CreateShortcut(string linkPath, string exePath, string workDir) {
            try {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                dynamic shell = Activator.CreateInstance(t);
                dynamic sc = shell.CreateShortcut(linkPath);
                sc.TargetPath = exePath;
                sc.WorkingDirectory = workDir;
                sc.IconLocation = exePath + ",0";
                sc.Description = AppName;
                sc.Save();
            } catch { }
        }

        /// <summary>
        /// A null callback is allowed, as the silent install passes.
        /// </summary>
        static void Report(Action<int, string> progress, int percent, string text) {
            if (progress != null) progress(percent, text);
        }
    }
}
