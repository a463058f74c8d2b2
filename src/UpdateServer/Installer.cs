/*
 * Shows a list of WizardStep controls in one panel, one at a time, all sharing the args dictionary
 * that earlier steps fill and later ones read. Start chooses the steps from app.InstallationType.
 * A fresh install asks for a location before the progress step; any other type goes straight to
 * progress. Back, Next and Cancel follow the current step's flags, and each step's events either
 * refresh the buttons or force a move forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace UpdateServer
{
    /// <summary>
    /// The wizard that installs, updates or repairs app: it shows its steps one after the other and
    /// hands them one shared set of arguments.
    /// </summary>
    public class Installer : Form
    {
        // Keys of the arguments the steps share.
        internal const string PathArg = "Path";
        internal const string AllUsersArg = "AllUsers";

        // Registry keys under HKLM (all users) and HKCU (this user) that hold each installed
        // package's Path, as AppIcon.UpdateInstallButtonText reads them.
        internal const string AllUsersKey = @"Software\Classes\RENROTOR UpdateServer\";
        internal const string ThisUserKey = @"Software\RENROTOR UpdateServer\";

        public AppIcon app;

        private List<WizardStep> steps = new List<WizardStep>();
        private Dictionary<string, string> args = new Dictionary<string, string>();
        /// <summary>
        /// This is -1 until Start shows a step, which is why OnFormClosing checks it before
        /// indexing steps.
        /// </summary>
        private int current = -1;

        public Installer()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Start();
        }

        // Picks the steps for app's installation type and shows the first one.
        internal void Start()
        {
            Text = app.InstallationType + " " + app.Title;
            if (app.InstallationType == Nouns.InstallationType_Install)
            {
                // The default folder is LocalApplicationData\<Title>, installed for this user
                // only.
                args[PathArg] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app.Title);
                args[AllUsersArg] = false.ToString();
                app.curVersion = 0;  // nothing is installed, whatever an earlier lookup read
                steps.Add(new InstallLocationStep());
            }
            else
            {
                // Other types skip the location step, so the folder and the hive come from
                // app.updateRoot and app.InstalledByAdmin.
                args[PathArg] = app.updateRoot;
                args[AllUsersArg] = app.InstalledByAdmin.ToString();
            }
            steps.Add(new InstallProgressStep(app));
            foreach (var step in steps)
            {
                step.OnCanGoToNextChanged += (s, e) => UpdateButtons();
                step.OnNextStepForced += (s, e) => GoNext();
            }
            ShowStep(0);
        }

        private void ShowStep(int index)
        {
            current = index;
            stepP.Controls.Clear();
            // Only the current step sits in the panel. Clear detaches the previous step without
            // disposing it, so Back shows that same instance with its inputs intact.
            steps[current].Dock = DockStyle.Fill;
            stepP.Controls.Add(steps[current]);
            UpdateButtons();
            steps[current].InputArgs = args;
        }

        private void UpdateButtons()
        {
            // Back stays off on the first step. The progress step's CanGoBack is false, so an
            // install never returns to the location page.
            backB.Enabled = current > 0 && steps[current].CanGoBack;
            nextB.Enabled = steps[current].CanForward;
            // With only the progress step, as for an update, the single button reads Finish from
            // the start.
            nextB.Text = current == steps.Count - 1 ? "Finish" : "Next >";
            cancelB.Enabled = steps[current].CanAbort();
        }

        internal void GoNext()
        {
            // Next on the last step closes the form; OnFormClosing still blocks that while the
            // step is working.
            if (current == steps.Count - 1)
                Close();
            else
                ShowStep(current + 1);
        }

        internal void GoBack()
        {
            ShowStep(current - 1);
        }

        internal void Cancel()
        {
            // A working step ignores Cancel and is not aborted.
            if (!steps[current].CanAbort()) return;
            steps[current].Abort();
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A step that is still working keeps the wizard open.
            if (current >= 0 && !steps[current].CanAbort()) e.Cancel = true;
            base.OnFormClosing(e);
        }

        private void backB_Click(object sender, EventArgs e)
        {
            GoBack();
        }

        private void nextB_Click(object sender, EventArgs e)
        {
            GoNext();
        }

        private void cancelB_Click(object sender, EventArgs e)
        {
            Cancel();
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.stepP = new System.Windows.Forms.Panel();
            this.backB = new System.Windows.Forms.Button();
            this.nextB = new System.Windows.Forms.Button();
            this.cancelB = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // stepP
            // 
            this.stepP.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.stepP.Location = new System.Drawing.Point(0, 0);
            this.stepP.Name = "stepP";
            this.stepP.Size = new System.Drawing.Size(494, 220);
            this.stepP.TabIndex = 0;
            // 
            // backB
            // 
            this.backB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.backB.Location = new System.Drawing.Point(245, 229);
            this.backB.Name = "backB";
            this.backB.Size = new System.Drawing.Size(75, 23);
            this.backB.TabIndex = 1;
            this.backB.Text = "< Back";
            this.backB.UseVisualStyleBackColor = true;
            this.backB.Click += new System.EventHandler(this.backB_Click);
            // 
            // nextB
            // 
            this.nextB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextB.Location = new System.Drawing.Point(326, 229);
            this.nextB.Name = "nextB";
            this.nextB.Size = new System.Drawing.Size(75, 23);
            this.nextB.TabIndex = 2;
            this.nextB.Text = "Next >";
            this.nextB.UseVisualStyleBackColor = true;
            this.nextB.Click += new System.EventHandler(this.nextB_Click);
            // 
            // cancelB
            // 
            this.cancelB.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelB.Location = new System.Drawing.Point(407, 229);
            this.cancelB.Name = "cancelB";
            this.cancelB.Size = new System.Drawing.Size(75, 23);
            this.cancelB.TabIndex = 3;
            this.cancelB.Text = "Cancel";
            this.cancelB.UseVisualStyleBackColor = true;
            this.cancelB.Click += new System.EventHandler(this.cancelB_Click);
            // 
            // Installer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(494, 264);
            this.Controls.Add(this.cancelB);
            this.Controls.Add(this.nextB);
            this.Controls.Add(this.backB);
            this.Controls.Add(this.stepP);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Installer";
            this.Text = "Installer";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel stepP;
        private System.Windows.Forms.Button backB;
        private System.Windows.Forms.Button nextB;
        private System.Windows.Forms.Button cancelB;
    }
}
