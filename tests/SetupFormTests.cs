using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace JalviNia.Tests {
    /// <summary>
    /// Drives the real setup window in this process, under the display of the README's test command.
    /// </summary>
    public sealed class SetupFormTests : IDisposable {
        readonly string _dir = InstallerTests.TempDir();
        readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly List<string> _dialogTexts = new List<string>();

        public SetupFormTests() {
            // Mono reads XDG_DATA_HOME at each call, so this moves the default folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            // Mono read HOME once, so the window's install registered in the real registry.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CydaVo", false);
            try { Directory.Delete(_dir, true); } catch { }
        }

        static Button InstallButton(Form form) {
            return form.Controls.OfType<Button>().Single(b => b.Text == Strings.Install);
        }

        /// <summary>
        /// Types the folder, unchecks the desktop box and clicks Install. Each message box that
        /// shows is answered No, and its strings are kept.
        /// </summary>
        SetupForm ClickInstall(string folder) {
            var form = new SetupForm();
            form.Show();
            form.Controls.OfType<TextBox>().Single().Text = folder;
            form.Controls.OfType<CheckBox>().Single().Checked = false;
            using (var timer = new Timer { Interval = 200 }) {
                timer.Tick += delegate {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) {
                        _dialogTexts.AddRange(box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                            .Select(f => f.GetValue(box) as string).Where(s => s != null));
                        box.DialogResult = DialogResult.No;
                    }
                };
                timer.Start();
                InstallButton(form).PerformClick();
            }
            return form;
        }

        [Fact]
        public void InstallFillsTheTypedFolderAsksToRunAndCloses() {
            string typed = Path.Combine(_dir, "typed");
            SetupForm form = ClickInstall(typed);
            Assert.True(File.Exists(Path.Combine(typed, "CydaVo", "CydaVo.exe")));
            Assert.True(File.Exists(Path.Combine(typed, "CydaVo", "CydaVoUninstall.exe")));
            Assert.Contains(Strings.InstalledRun, _dialogTexts);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void UnwritableFolderWarnsInstallsNothingAndKeepsInstallEnabled() {
            string file = Path.Combine(_dir, "file");
            File.WriteAllText(file, "");
            using (SetupForm form = ClickInstall(Path.Combine(file, "sub"))) {
                Assert.Contains(Strings.NoAccess, _dialogTexts);
                Assert.True(form.Visible);
                Assert.True(InstallButton(form).Enabled);
            }
            Assert.Empty(Directory.GetFiles(_dir, "CydaVo.exe", SearchOption.AllDirectories));
        }

        [Fact]
        public void EmptyFolderInstallsIntoTheDefaultFolder() {
            ClickInstall("").Dispose();
            Assert.True(File.Exists(Path.Combine(_dir, "Programs", "CydaVo", "CydaVo.exe")));
        }
    }
}
