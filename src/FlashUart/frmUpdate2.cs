/*
 * Shows the available version number and the download path as a link, and starts whatever the link
 * text names when it is clicked. The close button is both the accept and the cancel button, so
 * Enter, Escape and a click all end the dialog with OK.
 */
namespace FlashUart
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Tells that a newer version can be downloaded and links to it.
    /// </summary>
    public class frmUpdate2 : Form
    {
        private Label lblVersion;
        private LinkLabel lnkDownload;
        private Button btnClose;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        public frmUpdate2(String downloadPath, String downloadVersion)
        {
            this.InitializeComponent();
            this.lblVersion.Text = String.Format("Version {0} is available for download:", downloadVersion);
            // The click handler reads the target back from this text, so the path shown and the
            // path opened are always the same string.
            this.lnkDownload.Text = downloadPath;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">Disposing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblVersion = new Label();
            this.lnkDownload = new LinkLabel();
            this.btnClose = new Button();
            this.SuspendLayout();
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new Point(12, 12);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(360, 16);
            this.lblVersion.TabIndex = 0;
            // 
            // lnkDownload
            // 
            this.lnkDownload.Location = new Point(12, 34);
            this.lnkDownload.Name = "lnkDownload";
            this.lnkDownload.Size = new Size(360, 32);
            this.lnkDownload.TabIndex = 1;
            this.lnkDownload.TabStop = true;
            this.lnkDownload.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkDownload_LinkClicked);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = DialogResult.OK;
            this.btnClose.FlatStyle = FlatStyle.System;
            this.btnClose.Location = new Point(297, 72);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            // 
            // frmUpdate2
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(384, 107);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lnkDownload);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmUpdate2";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Update available";
            this.ResumeLayout(false);
        }
        #endregion

        private void lnkDownload_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Any text that Process.Start cannot start makes it throw here, and this handler does
            // not catch the exception.
            Process.Start(this.lnkDownload.Text);
        }
    }
}
