/*
 * Runs the built installer as a separate mono process and checks what it leaves on disk, in Mono's
 * file-backed registry and among running processes. xUnit builds the class anew for each test, so
 * every test gets a fresh home from TempDir. Run points HOME and TMPDIR at that home, so installs
 * and registry writes land there. RegistryValue reads the uninstall entry from Mono's XML file,
 * and StopProcessesUnder finds processes by their command line. Dispose kills whatever was started
 * under the home and then deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Every install stops the processes named CydaVo, and the window tests share one display, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviNia.Tests {
    /// <summary>
    /// Runs the built CydaVoSetup.exe as users run it: under mono, with stubs/ first on PATH, and
    /// HOME (so the default folder and Mono's registry) and TMPDIR in a folder of the test's own.
    /// </summary>
    public sealed class InstallerTests : IDisposable {
        readonly string _home = TempDir();

        /// <summary>
        /// Run removes XDG_DATA_HOME, so the data folder falls back to HOME/.local/share and the
        /// default install folder is this path under the test's home.
        /// </summary>
        string DefaultDir { get { return Path.Combine(_home, ".local", "share", "Programs", "CydaVo"); } }

        public void Dispose() {
            // A silent install starts the installed app; nothing started here outlives the test.
            StopProcessesUnder(_home);
            // Errors are swallowed so that a leftover file cannot fail a test whose asserts
            // already passed.
            try { Directory.Delete(_home, true); } catch { }
        }

        internal static string TempDir() {
            // The N format gives 32 hex digits with no dashes, so each folder name is unique and
            // free of separators.
            string dir = Path.Combine(Path.GetTempPath(), "cydavo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        int Run(string args) {
            // Program lives in the installer assembly, so its location is the built setup exe.
            return Run(typeof(Program).Assembly.Location, args);
        }

        int Run(string exe, string args) {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            // Only the exe path is quoted; args pass through raw, so tests control their own
            // quoting, as the quoted /DIR case does.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = _home;
            psi.EnvironmentVariables["TMPDIR"] = _home;
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // Commands the installer looks up by name resolve in stubs before the system PATH.
            psi.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + psi.EnvironmentVariables["PATH"];
            using (Process p = Process.Start(psi)) {
                // A dialog would wait for ever; a run that shows one counts as failed.
                if (!p.WaitForExit(60000)) { p.Kill(); return -1; }
                // Returning -1 on timeout keeps a hung run apart from the 0 and 1 exit codes the
                // tests assert.
                return p.ExitCode;
            }
        }

        string RegistryValue(string name) {
            // Mono stores the CurrentUser registry as files under HOME, so this reads exactly what
            // the installer wrote for this test.
            string file = Path.Combine(_home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/cydavo/values.xml");
            if (!File.Exists(file)) return null;
            // Returns null when the key or value is absent. The uninstall tests rely on this null
            // to show that the entry is gone.
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
        }

        static int StopProcessesUnder(string dir) {
            int stopped = 0;
            foreach (Process p in Process.GetProcesses()) {
                try {
                    // /proc cmdline holds the exe path. Processes that exit meanwhile, or cannot
                    // be read or killed, throw and are skipped by the empty catch.
                    if (!File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(dir)) continue;
                    p.Kill();
                    p.WaitForExit(5000);
                    stopped++;
                } catch { }
            }
            return stopped;
        }

        // The uninstall script deletes the folder a few seconds after the uninstaller exits.
        static bool Eventually(Func<bool> done) {
            // Polls at most 100 times at 200 ms, about 20 seconds, then checks once more after the
            // last sleep.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200);
            return done();
        }

        [Fact]
        public void SilentInstallFillsTheDefaultFolderRegistersAndStartsTheApp() {
            Assert.Equal(0, Run("/S"));
            string uninstaller = Path.Combine(DefaultDir, "CydaVoUninstall.exe");
            Assert.True(File.Exists(Path.Combine(DefaultDir, "CydaVo.exe")));
            Assert.True(File.Exists(uninstaller));
            Assert.Equal(DefaultDir, RegistryValue("InstallLocation"));
            Assert.Equal("\"" + uninstaller + "\" /uninstall", RegistryValue("UninstallString"));
            // The count proves that something was started from the install folder, and the kill
            // also stops it.
            Assert.True(StopProcessesUnder(DefaultDir) > 0, "the installed app was not started");
        }

        [Fact]
        public void ReinstallEmptiesTheOldFolderAndStopsTheRunningApp() {
            string dir = Path.Combine(_home, "old");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "CydaVo.exe"), "");
            File.WriteAllText(Path.Combine(dir, "stray.txt"), "");
            // Under Mono the managed app runs as mono-sgen, so a native process named CydaVo
            // stands for it.
            string app = Path.Combine(_home, "CydaVo");
            // Named CydaVo so that the installer's stop-by-name reaches it, while sleep 60 keeps
            // it alive until then.
            File.Copy("/bin/sleep", app);
            using (Process running = Process.Start(new ProcessStartInfo(app, "60") { UseShellExecute = false })) {
                // The folder already holds CydaVo.exe, so it is used as is rather than gaining a
                // subfolder.
                Assert.Equal(0, Run("/S /DIR=" + dir));
                Assert.True(running.WaitForExit(10000), "the running app was not stopped");
            }
            Assert.False(File.Exists(Path.Combine(dir, "stray.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "CydaVoUninstall.exe")));
        }

        [Fact]
        public void SilentInstallWithDirUsesItsAppSubfolderOrExitsWith1() {
            // _home lacks CydaVo.exe, so a CydaVo subfolder is added.
            Assert.Equal(0, Run("/S /DIR=" + _home));
            Assert.True(File.Exists(Path.Combine(_home, "CydaVo", "CydaVo.exe")));
            // \" hands Main the quotes themselves: /DIR="…".
            string quoted = Path.Combine(_home, "quoted");
            Assert.Equal(0, Run("/S /DIR=\\\"" + quoted + "\\\""));
            Assert.True(File.Exists(Path.Combine(quoted, "CydaVo", "CydaVo.exe")));
            string file = Path.Combine(_home, "file");
            File.WriteAllText(file, "");
            // No folder can be made under a regular file, so the silent install exits with 1.
            Assert.Equal(1, Run("/S /DIR=" + Path.Combine(file, "sub")));
        }

        [Fact]
        public void SafeTargetFallsBackReusesOrAddsTheSubfolderAndCanWriteFailsWhereNoFolderCanBeMade() {
            // A blank path and the root both fall back to the default folder.
            Assert.Equal(Program.DefaultDir(), Program.SafeTarget(" "));
            Assert.Equal(Program.DefaultDir(), Program.SafeTarget("/"));
            Assert.Equal(Program.DefaultDir(), Program.SafeTarget(Program.DefaultDir()));
            Assert.Equal(Path.Combine(_home, "CydaVo"), Program.SafeTarget(_home));
            File.WriteAllText(Path.Combine(_home, "CydaVo.exe"), "");
            // A folder already holding CydaVo.exe is reused without a subfolder.
            Assert.Equal(_home, Program.SafeTarget(_home));
            Assert.False(Program.CanWrite(Path.Combine(_home, "CydaVo.exe", "sub")));
        }

        [Fact]
        public void CopiedUninstallerRemovesTheFolderAndTheEntry() {
            Assert.Equal(0, Run("/S"));
            Assert.Equal(0, Run(Path.Combine(DefaultDir, "CydaVoUninstall.exe"), "/uninstall /S"));
            Assert.True(Eventually(() => !Directory.Exists(DefaultDir)), "the install folder stayed");
            Assert.Null(RegistryValue("InstallLocation"));
        }

        [Fact]
        public void UninstallThroughTheRegistryRemovesTheInstallAndExitsWith1WhenThereIsNone() {
            // A copy, because the uninstall script deletes the exe that ran it.
            string setup = Path.Combine(_home, "CydaVoSetup.exe");
            File.Copy(typeof(Program).Assembly.Location, setup);
            // No install is registered yet, so uninstalling finds nothing and exits with 1.
            Assert.Equal(1, Run(setup, "/uninstall /S"));
            Assert.Equal(0, Run("/S"));
            Assert.Equal(0, Run(setup, "/uninstall /S"));
            Assert.True(Eventually(() => !Directory.Exists(DefaultDir) && !File.Exists(setup)), "the install or the uninstaller stayed");
            Assert.Null(RegistryValue("InstallLocation"));
        }
    }
}
