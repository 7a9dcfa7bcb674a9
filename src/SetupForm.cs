/*
 * Builds the interactive setup window and runs the install from the Install button on the UI
 * thread. DoInstall resolves the typed folder through Program.SafeTarget and checks it with
 * Program.CanWrite. It then calls Program.Install with a callback that moves the progress bar and
 * status label. Inputs are disabled during the install and re-enabled only if it throws; after
 * success the form offers to launch the app and closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JalviNia {
    sealed class SetupForm : Form {
        readonly TextBox _path;
        readonly Button _browse;
        readonly Button _install;
        readonly Button _cancel;
        readonly ProgressBar _bar;
        readonly Label _status;
        readonly CheckBox _desktop;

        public SetupForm() {
            Text = "CydaVo Setup";
            ClientSize = new Size(590, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(26, 42, 58);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9f);

            var title = new Label();
            title.Text = "CydaVo";
            title.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(244, 202, 134);
            title.AutoSize = true;
            title.Location = new Point(24, 18);

            var pathLabel = new Label();
            pathLabel.Text = Strings.InstallFolder;
            pathLabel.AutoSize = true;
            pathLabel.Location = new Point(26, 78);

            _path = new TextBox();
            // Prefilled with the default folder, which SafeTarget returns as is, without a second
            // CydaVo subfolder.
            _path.Text = Program.DefaultDir();
            _path.Location = new Point(26, 100);
            _path.Width = 424;

            _browse = new Button();
            _browse.Text = Strings.Browse;
            _browse.Location = new Point(458, 99);
            _browse.Size = new Size(104, 26);
            _browse.FlatStyle = FlatStyle.Flat;
            _browse.ForeColor = Color.White;
            _browse.Click += delegate {
                using (var dlg = new FolderBrowserDialog()) {
                    dlg.Description = Strings.InstallFolder;
                    dlg.SelectedPath = _path.Text;
                    // The picked folder may still gain a CydaVo subfolder or fall back to the
                    // default when DoInstall runs SafeTarget.
                    if (dlg.ShowDialog() == DialogResult.OK) _path.Text = dlg.SelectedPath;
                }
            };

            _desktop = new CheckBox();
            _desktop.Text = Strings.Desktop;
            // Program.Install always creates the desktop shortcut; this box only decides whether
            // DoInstall deletes it afterwards.
            _desktop.Checked = true;
            _desktop.AutoSize = true;
            _desktop.Location = new Point(26, 140);
            _desktop.ForeColor = Color.White;

            _bar = new ProgressBar();
            _bar.Location = new Point(26, 180);
            _bar.Width = 536;
            _bar.Height = 16;

            _status = new Label();
            _status.Text = "";
            _status.AutoSize = true;
            _status.ForeColor = Color.FromArgb(184, 208, 210);
            _status.Location = new Point(26, 202);

            _install = new Button();
            _install.Text = Strings.Install;
            _install.Location = new Point(360, 264);
            _install.Size = new Size(104, 34);
            _install.BackColor = Color.FromArgb(185, 139, 80);
            _install.ForeColor = Color.FromArgb(14, 24, 34);
            _install.FlatStyle = FlatStyle.Flat;
            _install.Click += delegate { DoInstall(); };

            _cancel = new Button();
            _cancel.Text = Strings.Cancel;
            _cancel.Location = new Point(470, 264);
            _cancel.Size = new Size(92, 34);
            _cancel.FlatStyle = FlatStyle.Flat;
            _cancel.ForeColor = Color.White;
            // Only closes the window; it is disabled while an install runs.
            _cancel.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { title, pathLabel, _path, _browse, _desktop, _bar, _status, _install, _cancel });
        }

        void DoInstall() {
            string dir = _path.Text.Trim();
            if (string.IsNullOrEmpty(dir)) dir = Program.DefaultDir();
            // Expanding before SafeTarget lets a path such as "%USERPROFILE%\Apps" be checked as a
            // real folder and become <profile>\Apps\CydaVo.
            dir = Environment.ExpandEnvironmentVariables(dir);
            dir = Program.SafeTarget(dir);

            // CanWrite creates the target folder as part of the check.
            if (!Program.CanWrite(dir)) {
                MessageBox.Show(Strings.NoAccess, "CydaVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _install.Enabled = false;
            _cancel.Enabled = false;
            _path.Enabled = false;
            _browse.Enabled = false;
            _desktop.Enabled = false;
            try {
                // Install runs synchronously on the UI thread, so DoEvents in the callback lets
                // the window repaint. The clamp keeps the value inside the bar's default 0 to 100
                // range.
                Program.Install(dir, delegate(int percent, string text) {
                    _bar.Value = Math.Min(100, Math.Max(0, percent));
                    _status.Text = text;
                    Application.DoEvents();
                });
                if (!_desktop.Checked) {
                    // Same path as Program.DesktopLink builds.
                    string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CydaVo.lnk");
                    try { if (File.Exists(link)) File.Delete(link); } catch { }
                }
                DialogResult run = MessageBox.Show(Strings.InstalledRun, "CydaVo", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (run == DialogResult.Yes) {
                    try { Process.Start(Path.Combine(dir, "CydaVo.exe")); } catch { }
                }
                Close();
            } catch (Exception ex) {
                MessageBox.Show(Strings.ErrorPrefix + "\n" + ex.Message, "CydaVo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _install.Enabled = true;
                _cancel.Enabled = true;
                _path.Enabled = true;
                _browse.Enabled = true;
                _desktop.Enabled = true;
            }
        }
    }
}
