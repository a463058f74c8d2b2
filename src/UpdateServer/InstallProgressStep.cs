/*
 * Runs the install on a background thread. For each pending version, it fetches and extracts that
 * version's archive into a fresh temporary folder, runs the version's update commands against the
 * install folder, then deletes the temporary folder. After the loop, it copies app.ProjectSummary
 * to PackageUpdates/Summary.txt and stores the install folder as "Path" under the hive the user
 * chose. The working flag refuses Cancel and closing until the thread posts its result to the
 * label and turns Next on.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UpdateServer
{
    /// <summary>
    /// The wizard step that applies every version after app.curVersion up to app.latestVersion
    /// into the chosen folder and records the installation.
    /// </summary>
    public class InstallProgressStep : WizardStep
    {
        private AppIcon app;
        private bool working = false;

        public InstallProgressStep(AppIcon app)
        {
            InitializeComponent();
            this.app = app;
        }

        public override bool CanGoBack { get { return false; } }

        public override bool CanAbort() { return !working; }

        public override void InputArgsChanged()
        {
            // The flag is set before the thread starts, so Installer.Cancel and OnFormClosing
            // refuse from the first moment.
            working = true;
            ChangeGoToNext(false);
            var installRoot = InputArgs[Installer.PathArg];
            var allUsers = bool.Parse(InputArgs[Installer.AllUsersArg]);

            new Thread(() =>
            {
                string result;
                try
                {
                    // Any exception, including a failed fetch, ends the loop early. In that case
                    // the Summary.txt copy and the registry key are never written.
                    Install(installRoot, allUsers);
                    result = app.Title + " version " + app.latestVersion + " is installed in " + installRoot + ".";
                }
                catch (Exception ex)
                {
                    result = "The installation failed: " + ex.Message;
                }
                OnUI(() =>
                {
                    statusL.Text = result;
                    working = false;
                    ChangeGoToNext(true);
                });
            }).Start();
        }

        private void Install(string installRoot, bool allUsers)
        {
            // Example: curVersion 1 and latestVersion 3 apply version 2, then version 3. Equal
            // values apply nothing but still write the summary and the key.
            for (int version = app.curVersion + 1; version <= app.latestVersion; version++)
            {
                var updateDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                var message = "Applying version " + version + " of " + app.latestVersion + "...";
                OnUI(() => { statusL.Text = message; progressPB.Value = 0; });

                Exception error = null;
                var zip = new Zip();
                zip.ProgressChanged += (s, e) => OnUI(() => progressPB.Value = e.ProgressPercentage);
                zip.Completed += (s, e) => error = e.Error;
                zip.DownloadOrCopyAndExtract(app.projectRoot, version, updateDir);
                // Completed's error is read as soon as the call returns and is rethrown, which
                // stops any later versions from being applied.
                if (error != null) throw error;

                foreach (var command in UpdateScript.Read(updateDir).Commands)
                {
                    // Shortcut commands receive only the install folder; every other command gets
                    // both the extracted folder and the install folder.
                    if (command is MakeDesktopShortcutCommand)
                        ((MakeDesktopShortcutCommand)command).ExecuteUpdate(installRoot);
                    else
                        command.ExecuteUpdate(updateDir, installRoot);
                }
                Directory.Delete(updateDir, true);
            }

            Directory.CreateDirectory(Path.Combine(installRoot, "PackageUpdates"));
            File.WriteAllText(Path.Combine(installRoot, "PackageUpdates", "Summary.txt"), app.ProjectSummary);
            var key = allUsers ? Registry.LocalMachine.CreateSubKey(Installer.AllUsersKey + app.AppID) : Registry.CurrentUser.CreateSubKey(Installer.ThisUserKey + app.AppID);
            using (key)
                key.SetValue("Path", installRoot);
        }

        // Runs action on the window's thread once the step is shown, else on the calling one.
        private void OnUI(Action action)
        {
            if (InvokeRequired) Invoke(action);
            else action();
        }

        private void InitializeComponent()
        {
            this.statusL = new System.Windows.Forms.Label();
            this.progressPB = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // statusL
            // 
            this.statusL.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.statusL.Location = new System.Drawing.Point(12, 15);
            this.statusL.Name = "statusL";
            this.statusL.Size = new System.Drawing.Size(467, 60);
            this.statusL.TabIndex = 0;
            this.statusL.Text = "Preparing...";
            // 
            // progressPB
            // 
            this.progressPB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressPB.Location = new System.Drawing.Point(15, 85);
            this.progressPB.Name = "progressPB";
            this.progressPB.Size = new System.Drawing.Size(464, 23);
            this.progressPB.TabIndex = 1;
            // 
            // InstallProgressStep
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.progressPB);
            this.Controls.Add(this.statusL);
            this.Name = "InstallProgressStep";
            this.Size = new System.Drawing.Size(494, 220);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label statusL;
        private System.Windows.Forms.ProgressBar progressPB;
    }
}
