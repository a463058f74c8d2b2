/*
 * A WinForms control that shows one package's details and lets the user install, repair or
 * uninstall it. The worker thread started by refreshAll fetches the project summary and icon
 * through CommonFunctions. It then fills the public fields and the labels, and calls
 * UpdateInstallButtonText, which looks for an existing installation in the registry and compares
 * versions. Install and repair open an Installer dialog that receives this control as app.
 * Uninstall relaunches this executable with command-line arguments. Both refresh again while the
 * control still has a parent. The command-line entry points block on AllReady until the details
 * are filled.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Timers;
using Ionic.Zip;

namespace UpdateServer
{
    public class AppIcon : UserControl
    {
        /// <summary>
        /// These text fields stay empty until refreshAll parses the project summary.
        /// </summary>
        public string Title = "";
        public string About = "";
        public string Company = "";
        public string whatsNew = "";
        public string LastUpdated { get; set; } = "";

        public string AppID = "";
        public string ProjectSummary = "";
        public Image Icon;
        public bool InstalledByAdmin = false;
        /// <summary>
        /// Remains Nouns.Unknown until UpdateInstallButtonText classifies the package as a new
        /// install or an update.
        /// </summary>
        public string InstallationType = Nouns.Unknown;
        /// <summary>
        /// -1 means no usable version was parsed; values outside the short range, such as 40000,
        /// also give -1.
        /// </summary>
        public int latestVersion { get; set; } = -1;
        /// <summary>
        /// Holds the installed version read from the installation's own Summary.txt, and is reset
        /// to 0 when the repair button is pressed.
        /// </summary>
        public int curVersion { get; set; } = 0;

        /// <summary>
        /// updateRoot receives the registry Path value and is passed to the uninstall process as
        /// the installation root.
        /// </summary>
        public string projectRoot = "", updateRoot = "";

        /// <summary>
        /// A manual-reset event, so once set it stays signalled for every later WaitOne.
        /// </summary>
        ManualResetEvent AllReady = new ManualResetEvent(false);

        public AppIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the background refresh at once, before the control has a window handle.
        /// </summary>
        public AppIcon(string projectRoot)
        {
            InitializeComponent();
            this.projectRoot = projectRoot;

            refreshAll();
        }

        // invocation from command line
        public void InvokeOfflineInstallation()
        {
            // WaitOne returns only after refreshAll calls AllReady.Set, which happens in the
            // branch where projectRoot has ':' as its second character.
            refreshAll();
            AllReady.WaitOne ();

            installB_Click(this, new EventArgs());
        }

        internal void InvokeUninstallation()
        {
            refreshAll();
            AllReady.WaitOne();

            uninstallB_Click(this, new EventArgs());
        }

        /// <summary>
        /// Checks the machine-wide key under HKLM first, then the per-user key under HKCU.
        /// InstalledByAdmin records which of the two was searched last, and OpenSubKey returns null
        /// when a key is missing.
        /// </summary>
        public void UpdateInstallButtonText()
        {
            var regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
            regKey = regKey.OpenSubKey(@"Software\Classes\RENROTOR UpdateServer\" + AppID, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
            
            //if installed for not-all-user mode
            if (regKey == null)
            {
                regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default);
                regKey = regKey.OpenSubKey(@"Software\RENROTOR UpdateServer\" + AppID);
                InstalledByAdmin = false;
            }
            else InstalledByAdmin = true;

            if (regKey == null)
            {
                installB.Text = "Install";
                installB.Enabled = true;
                InstallationType = Nouns.InstallationType_Install;
            }
            else
            {
                InstallationType = Nouns.InstallationType_Update;

                try
                {
                    // A missing Path value, a missing Summary.txt or a non-numeric version all
                    // throw here, and the outer catch then treats the package as not installed.
                    var path = regKey.GetValue("Path").ToString();
                    regKey.Close();  // an open key outlives its removal by the uninstaller under Mono
                    updateRoot = path;
                    var currentInstalledVersion = CommonFunctions.getParamFromSummary(File.ReadAllText(Path.Combine(path, @"PackageUpdates\Summary.txt")), Args.CurrentVersion, "--");
                    curVersion = int.Parse(currentInstalledVersion);
                    try
                    {
                        // Example: latest 5 and installed 3 give "Update from v3 to v5"; equal
                        // versions, or latestVersion -1 with any installed version of 0 or more,
                        // disable the button.
                        if (latestVersion > curVersion) // current version installed is older than latest version
                            installB.Text = "Update from v" + curVersion + " to v" + latestVersion;
                        else
                        {
                            installB.Text = "Latest version installed";
                            installB.Enabled = false;
                        }
                        modifyB.Visible = true; uninstallB.Visible = true;
                    }
                    catch { }
                }
                catch
                {
                    InstallationType = Nouns.InstallationType_Install;
                    installB.Text = "Install";
                    installB.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Shared by the install and repair buttons; for repair, curVersion is set to 0 before
        /// Installer receives this control.
        /// </summary>
        private void installB_Click(object sender, EventArgs e)
        {
            if(sender == modifyB)
            {
                curVersion = 0;
            }

            var install = new Installer();
            install.app = this;
            install.StartPosition = FormStartPosition.CenterParent;
            // ShowDialog blocks until the installer window closes.
            install.ShowDialog();

            if (Parent != null)  // in case the UI is deleted while mid-installation
                refreshAll();
            // else no cleanup necessary.
        }

        private void uninstallB_Click(object sender, EventArgs e)
        {
            if(MessageBox.Show("You are about to uninstall " + Title + " completely from your computer. Any user file created in the installation directory will also be DELETED in this process. \r\n\r\n Do you want to continue?", "Uninstalling " + Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                var process = new Process();
                // Quotes are stripped from AppID so it cannot end its quoted argument early; for
                // example, a"b is passed as "ab".
                process.StartInfo = new ProcessStartInfo(Application.ExecutablePath, "mode uninstall appid \"" + (AppID ?? "").Replace("\"", "") + "\" adminmode " + (InstalledByAdmin ? "true" : "false") + " isntallationroot \"" + updateRoot + "\"");
                // The runas verb requests elevation for a machine-wide installation; it requires
                // UseShellExecute to be true.
                if(InstalledByAdmin) process.StartInfo.Verb = "runas";
                process.StartInfo.UseShellExecute = true;
                process.Start();
                // Waiting for the process to exit lets the refresh read the registry as the
                // uninstaller left it.
                process.WaitForExit();

                if (Parent != null)  // in case the UI is deleted while mid-uninstallation
                    refreshAll();
                // else no cleanup necessary.
            }
        }

        /// <summary>
        /// The UI part runs directly on the worker thread for a drive-letter projectRoot; otherwise
        /// it is marshalled with Invoke and retried until the handle exists.
        /// </summary>
        private void refreshAll()
        {
            try { Enabled = false; } 
            catch (InvalidOperationException) { } // Since we are being called in the constructor. so skip for now.

            new Thread(() =>
            {
                // This sets the protocol for the whole process, before any download starts.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var summary = "";
                try { summary = CommonFunctions.getProjectSummary(projectRoot); }
                catch { installB.Enabled = false; }
                ProjectSummary = summary;

                while (true)
                {
                    // The icon is fetched again on each retry pass.
                    var img = CommonFunctions.getIcon(projectRoot);

                    var produceAction = new Action(()=> 
                    {
                        // With an empty summary nothing is updated, but in the drive-letter branch
                        // AllReady is still set afterwards.
                        if (ProjectSummary == "") return;  // If the summary failed to download.

                        Icon = img;
                        AppID = CommonFunctions.getParamFromSummary(summary, Args.AppID, "--");
                        Title = CommonFunctions.getParamFromSummary(summary, Args.ApplicationTitle , "--");
                        Company = CommonFunctions.getParamFromSummary(summary, Args.Company, "--");
                        About = CommonFunctions.getParamFromSummary(summary, Args.About, "--");
                        whatsNew = CommonFunctions.getParamFromSummary(summary, Args.WhatsNew, "--");
                        // The Version value is passed as the fallback for the CurrentVersion
                        // lookup; a value that is not a number leaves -1, as before any summary.
                        latestVersion = short.TryParse(CommonFunctions.getParamFromSummary(summary, Args.CurrentVersion, CommonFunctions.getParamFromSummary(summary, Args.Version, "--")), out var version) ? version : -1;
                        LastUpdated = CommonFunctions.getParamFromSummary(summary, Args.LastUpdated, "--");
                        // Copies the icon as Icon.png next to the executable; any failure is
                        // ignored.
                        try { img.Save(Path.Combine(Application.StartupPath, "Icon.png")); } catch (Exception ) { }

                        try
                        {
                            // Hides the repair and uninstall buttons first, so that
                            // UpdateInstallButtonText shows them only for an installed package.
                            modifyB.Visible = false; uninstallB.Visible = false;
                            UpdateInstallButtonText();
                            packImageP.BackgroundImage = img;
                            statusPB.Visible = false;

                            titleCB.Text = Title;
                            publisherL.Text = Company;
                            versionL.Text = latestVersion.ToString();
                            lastUpdatedL.Text = LastUpdated;
                            aboutL.Text = About;
                            whatsNewB.Text = whatsNew;

                            // If a control update throws InvalidOperationException, the fields
                            // assigned above keep their new values and Enabled is skipped.
                            Enabled = true;
                        }catch (InvalidOperationException) {  }

                        // Raised even when the control updates were skipped.
                        OnDetailsUpdated?.Invoke(this, new EventArgs());
                    });

                    // A second character of ':' marks a drive path, such as C:\packages.
                    if (projectRoot[1] == ':')
                    {
                        produceAction();
                        AllReady.Set();
                        return;
                    }

                    // Invoke throws until the control's window handle exists, so this retries
                    // every 30 ms until the form is loaded, and gives up once it is disposed.
                    try { Invoke(produceAction); }
                    catch (InvalidOperationException)
                    {   // if the form was not loaded when this function was invoked.
                        // Stops retrying once the control is disposed, so the thread can end.
                        if (IsDisposed) return;
                        Thread.Sleep(30);
                        continue;
                    }

                    break;
                }
            }).Start();
        }

        /// <summary>
        /// Raised on whichever thread ran the details update.
        /// </summary>
        public event EventHandler OnDetailsUpdated;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Releases designer components before the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: modifyB shares installB_Click, while the repair and uninstall buttons
        /// start hidden and the progress bar shows a marquee until details arrive.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.whatsNewB = new System.Windows.Forms.TextBox();
            this.versionL = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.lastUpdatedL = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.packImageP = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.publisherL = new System.Windows.Forms.Label();
            this.titleCB = new System.Windows.Forms.Label();
            this.installB = new System.Windows.Forms.Button();
            this.statusPB = new System.Windows.Forms.ProgressBar();
            this.modifyB = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.aboutL = new System.Windows.Forms.TextBox();
            this.uninstallB = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(162, 53);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 16);
            this.label1.TabIndex = 1;
            this.label1.Text = "Version: ";
            // 
            // whatsNewB
            // 
            this.whatsNewB.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.whatsNewB.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.whatsNewB.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.whatsNewB.Location = new System.Drawing.Point(165, 138);
            this.whatsNewB.Multiline = true;
            this.whatsNewB.Name = "whatsNewB";
            this.whatsNewB.ReadOnly = true;
            this.whatsNewB.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.whatsNewB.Size = new System.Drawing.Size(542, 95);
            this.whatsNewB.TabIndex = 2;
            this.whatsNewB.Text = "--";
            // 
            // versionL
            // 
            this.versionL.AutoSize = true;
            this.versionL.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.versionL.Location = new System.Drawing.Point(235, 53);
            this.versionL.Name = "versionL";
            this.versionL.Size = new System.Drawing.Size(16, 16);
            this.versionL.TabIndex = 1;
            this.versionL.Text = "--";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(276, 53);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(92, 16);
            this.label3.TabIndex = 1;
            this.label3.Text = "Last Updated:";
            // 
            // lastUpdatedL
            // 
            this.lastUpdatedL.AutoSize = true;
            this.lastUpdatedL.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lastUpdatedL.Location = new System.Drawing.Point(374, 53);
            this.lastUpdatedL.Name = "lastUpdatedL";
            this.lastUpdatedL.Size = new System.Drawing.Size(16, 16);
            this.lastUpdatedL.TabIndex = 1;
            this.lastUpdatedL.Text = "--";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(162, 76);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(111, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "About the project:";
            // 
            // packImageP
            // 
            this.packImageP.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.packImageP.Location = new System.Drawing.Point(3, 38);
            this.packImageP.Name = "packImageP";
            this.packImageP.Size = new System.Drawing.Size(150, 150);
            this.packImageP.TabIndex = 3;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(162, 32);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(67, 16);
            this.label4.TabIndex = 1;
            this.label4.Text = "Publisher:";
            // 
            // publisherL
            // 
            this.publisherL.AutoSize = true;
            this.publisherL.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.publisherL.Location = new System.Drawing.Point(235, 32);
            this.publisherL.Name = "publisherL";
            this.publisherL.Size = new System.Drawing.Size(16, 16);
            this.publisherL.TabIndex = 1;
            this.publisherL.Text = "--";
            // 
            // titleCB
            // 
            this.titleCB.AutoSize = true;
            this.titleCB.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F);
            this.titleCB.Location = new System.Drawing.Point(10, 7);
            this.titleCB.Name = "titleCB";
            this.titleCB.Size = new System.Drawing.Size(26, 25);
            this.titleCB.TabIndex = 4;
            this.titleCB.Text = "--";
            // 
            // installB
            // 
            this.installB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.installB.Location = new System.Drawing.Point(580, 3);
            this.installB.Name = "installB";
            this.installB.Size = new System.Drawing.Size(127, 23);
            this.installB.TabIndex = 5;
            this.installB.Text = "Install";
            this.installB.UseVisualStyleBackColor = true;
            this.installB.Click += new System.EventHandler(this.installB_Click);
            // 
            // statusPB
            // 
            this.statusPB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.statusPB.Location = new System.Drawing.Point(0, 223);
            this.statusPB.Name = "statusPB";
            this.statusPB.Size = new System.Drawing.Size(711, 10);
            this.statusPB.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.statusPB.TabIndex = 6;
            this.statusPB.Value = 100;
            // 
            // modifyB
            // 
            this.modifyB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.modifyB.Location = new System.Drawing.Point(464, 3);
            this.modifyB.Name = "modifyB";
            this.modifyB.Size = new System.Drawing.Size(110, 23);
            this.modifyB.TabIndex = 5;
            this.modifyB.Text = "Repair";
            this.modifyB.UseVisualStyleBackColor = true;
            this.modifyB.Visible = false;
            this.modifyB.Click += new System.EventHandler(this.installB_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(162, 119);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(102, 16);
            this.label5.TabIndex = 1;
            this.label5.Text = "Release Notes:";
            // 
            // aboutL
            // 
            this.aboutL.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.aboutL.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.aboutL.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.aboutL.Location = new System.Drawing.Point(279, 78);
            this.aboutL.Multiline = true;
            this.aboutL.Name = "aboutL";
            this.aboutL.ReadOnly = true;
            this.aboutL.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.aboutL.Size = new System.Drawing.Size(428, 41);
            this.aboutL.TabIndex = 25;
            // 
            // uninstallB
            // 
            this.uninstallB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.uninstallB.Location = new System.Drawing.Point(348, 3);
            this.uninstallB.Name = "uninstallB";
            this.uninstallB.Size = new System.Drawing.Size(110, 23);
            this.uninstallB.TabIndex = 5;
            this.uninstallB.Text = "Uninstall";
            this.uninstallB.UseVisualStyleBackColor = true;
            this.uninstallB.Visible = false;
            this.uninstallB.Click += new System.EventHandler(this.uninstallB_Click);
            // 
            // AppIcon
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.aboutL);
            this.Controls.Add(this.statusPB);
            this.Controls.Add(this.uninstallB);
            this.Controls.Add(this.modifyB);
            this.Controls.Add(this.installB);
            this.Controls.Add(this.titleCB);
            this.Controls.Add(this.packImageP);
            this.Controls.Add(this.whatsNewB);
            this.Controls.Add(this.lastUpdatedL);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.publisherL);
            this.Controls.Add(this.versionL);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label1);
            this.Name = "AppIcon";
            this.Size = new System.Drawing.Size(710, 236);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Child controls created by InitializeComponent; refreshAll fills the value labels and
        /// text boxes.
        /// </summary>
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox whatsNewB;
        private System.Windows.Forms.Label versionL;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lastUpdatedL;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel packImageP;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label publisherL;
        private System.Windows.Forms.Label titleCB;
        private System.Windows.Forms.Button installB;
        private System.Windows.Forms.ProgressBar statusPB;
        private System.Windows.Forms.Button modifyB;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox aboutL;
        private System.Windows.Forms.Button uninstallB;
    }
}
