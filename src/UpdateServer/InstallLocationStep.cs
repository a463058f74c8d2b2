/*
 * Binds a path box and an all-users check box, in both directions, to the shared Installer.PathArg
 * and Installer.AllUsersArg entries. Next is enabled only while the path has non-blank text.
 */
using System;
using System.Windows.Forms;

namespace UpdateServer
{
    /// <summary>
    /// The wizard step that asks where to install and whether for all users.
    /// </summary>
    public class InstallLocationStep : WizardStep
    {
        public InstallLocationStep()
        {
            InitializeComponent();
        }

        public override void InputArgsChanged()
        {
            pathT.Text = InputArgs[Installer.PathArg];
            // bool.Parse accepts the "True"/"False" text that Installer.Start and the check box
            // store.
            allUsersC.Checked = bool.Parse(InputArgs[Installer.AllUsersArg]);
        }

        private void pathT_TextChanged(object sender, EventArgs e)
        {
            InputArgs[Installer.PathArg] = pathT.Text;
            // The text is trimmed, so a path of only spaces keeps Next off.
            ChangeGoToNext(pathT.Text.Trim() != "");
        }

        private void allUsersC_CheckedChanged(object sender, EventArgs e)
        {
            InputArgs[Installer.AllUsersArg] = allUsersC.Checked.ToString();
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.pathT = new System.Windows.Forms.TextBox();
            this.allUsersC = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Install folder:";
            // 
            // pathT
            // 
            this.pathT.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pathT.Location = new System.Drawing.Point(15, 34);
            this.pathT.Name = "pathT";
            this.pathT.Size = new System.Drawing.Size(464, 20);
            this.pathT.TabIndex = 1;
            this.pathT.TextChanged += new System.EventHandler(this.pathT_TextChanged);
            // 
            // allUsersC
            // 
            this.allUsersC.AutoSize = true;
            this.allUsersC.Location = new System.Drawing.Point(15, 66);
            this.allUsersC.Name = "allUsersC";
            this.allUsersC.Size = new System.Drawing.Size(125, 17);
            this.allUsersC.TabIndex = 2;
            this.allUsersC.Text = "Install for all users";
            this.allUsersC.UseVisualStyleBackColor = true;
            this.allUsersC.CheckedChanged += new System.EventHandler(this.allUsersC_CheckedChanged);
            // 
            // InstallLocationStep
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.allUsersC);
            this.Controls.Add(this.pathT);
            this.Controls.Add(this.label1);
            this.Name = "InstallLocationStep";
            this.Size = new System.Drawing.Size(494, 220);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox pathT;
        private System.Windows.Forms.CheckBox allUsersC;
    }
}
