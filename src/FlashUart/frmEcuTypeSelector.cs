/*
 * Shows the given ECU type names in a list and lets the user pick one, which the caller reads from
 * SelectedIndex after the dialog closes. The constructor fills the list and sets SelectedIndex to
 * -1. OK and a double-click on the list share one handler, which copies the list's selection and
 * closes the dialog with OK. Cancel closes the dialog without touching SelectedIndex, so it stays
 * -1.
 */
namespace FlashUart
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Asks for the ECU type when neither the file nor the parameters give one. SelectedIndex is
    /// the picked index after OK, and -1 after Cancel or closing.
    /// </summary>
    public class frmEcuTypeSelector : Form
    {
        private ListBox lbEcuTypes;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        public frmEcuTypeSelector(String[] ecuTypes)
        {
            this.InitializeComponent();
            this.lbEcuTypes.Items.AddRange(ecuTypes);
            this.SelectedIndex = -1;
        }

        public int SelectedIndex { get; private set; }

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
            this.lbEcuTypes = new ListBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // lbEcuTypes
            // 
            this.lbEcuTypes.Location = new Point(12, 12);
            this.lbEcuTypes.Name = "lbEcuTypes";
            this.lbEcuTypes.Size = new Size(200, 108);
            this.lbEcuTypes.TabIndex = 0;
            this.lbEcuTypes.DoubleClick += new EventHandler(this.btnOk_Click);
            // 
            // btnOk
            // 
            this.btnOk.FlatStyle = FlatStyle.System;
            this.btnOk.Location = new Point(56, 130);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.FlatStyle = FlatStyle.System;
            this.btnCancel.Location = new Point(137, 130);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            // 
            // frmEcuTypeSelector
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(224, 165);
            this.Controls.Add(this.lbEcuTypes);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmEcuTypeSelector";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select ECU Type";
            this.ResumeLayout(false);
        }
        #endregion

        private void btnOk_Click(object sender, EventArgs e)
        {
            // ListBox.SelectedIndex is -1 when no row is selected, so pressing OK with nothing
            // chosen reports -1, the same as Cancel.
            this.SelectedIndex = this.lbEcuTypes.SelectedIndex;
            // Setting DialogResult on a dialog shown modally closes it.
            this.DialogResult = DialogResult.OK;
        }
    }
}
