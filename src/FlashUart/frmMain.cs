/*
 * Runs a Windows Forms tool that flashes firmware onto a device over a serial port through one
 * long-lived Sbf object created in frmMain_Load. The user works through the numbered group boxes
 * in order: connect the port, browse a firmware file, adjust parameters, then flash.
 * UpdateGuiSettings derives an ECU type and default parameters from the chosen file, and
 * SetFormMode enables each stage and records the mode in currentFormMode. btnFlash_Click validates
 * the form through CheckValidParams, writes the parameters and calls Sbf.Flash, after which Sbf
 * reports size, progress and status through three callbacks that re-enter on the UI thread. A
 * BackgroundWorker checks a published version list at startup, and closing the form unsubscribes
 * from Sbf, disconnects it and disposes it.
 */
namespace FlashUart
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Net;
    using System.Reflection;
    using System.Windows.Forms;
    using System.Xml;

    using Mivatix.Ibs;

    /// <summary>
    /// Single form holding all state for one flashing session; the step numbers in the group box
    /// captions (1 to 4) follow the order in which SetFormMode unlocks the boxes.
    /// </summary>
    public class frmMain2 : Form
    {
        /// <summary>
        /// Default last source addresses that UpdateGuiSettings writes into numLastSourceAddress
        /// for the IMU, STU and SCU cases; each lies below that control's maximum of 253 set in
        /// InitializeComponent.
        /// </summary>
        private const byte DEFAULT_SA_IMU = 0x3E;
        private const byte DEFAULT_SA_STU = 0x13;
        private const byte DEFAULT_SA_SCU = 0x84;

        #region Controls

        private GroupBox gbFlashFile;
        private Label lblFileSize;
        private Label lblFileCreation;
        private Label label2;
        private TextBox txtFile;
        private Button btnBrowse;
        private Label label4;
        private Button btnFlash;
        internal GroupBox gbPortSettings;
        internal ComboBox cmbPort;
        internal ComboBox cmbBaudRate;
        internal Button btnConnect;
        internal Label Label1;
        internal GroupBox gbParameters;
        internal Label label9;
        internal Label label10;
        internal Label label11;
        internal Label label6;
        internal Label label7;
        internal Label label5;
        internal Button btnSetParams;
        internal Label label3;
        private NumericUpDown numLastSourceAddress;
        private NumericUpDown numHardwareVersion;
        internal ComboBox cbEcuType;
        internal ComboBox cbIndustryGroup;
        internal ComboBox cbDeviceClass;
        internal ComboBox cbManufacturer;
        private NumericUpDown numSerialNumber;
        internal Button btnGetParams;
        internal ComboBox cbFunction;
        internal Label label8;
        internal Label label12;
        private ProgressBar pbFlashProgress;
        private NumericUpDown numEcuStartAddress;
        internal Label label13;
        internal Label label15;
        private TextBox txtBootloaderVersion;
        internal Label label14;
        private CheckBox chbSelfConfigurableAddress;
        private CheckBox chbEcuValid;
        private GroupBox groupBox1;
        private Label lblFlashFinished;
        internal Button btnChangeSize;
        #endregion
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Serial Port.
        /// </summary>
        private Sbf sbfData;
        /// <summary>
        /// Total size reported by Sbf before flashing; FlashFileSizeHandler stores it and uses it
        /// as the progress bar maximum.
        /// </summary>
        private uint flashFileSize;
        /// <summary>
        /// True while the parameter box is expanded; it starts true so the call from frmMain_Load
        /// collapses the form.
        /// </summary>
        private bool flgShowAll = true;
        /// <summary>
        /// Full path of the chosen firmware; it stays empty until Browse succeeds, and Connect uses
        /// that emptiness to choose between PortOpen and FileSelected.
        /// </summary>
        private String inputFile = string.Empty;
        /// <summary>
        /// Starting folder for the open dialog; it is replaced by the folder of each chosen file.
        /// </summary>
        private String dir = Application.StartupPath;
        /// <summary>
        /// Mode last applied by SetFormMode; FlashStatusHandler reads it so that a success report
        /// is acted on only while Flashing.
        /// </summary>
        private formControlsModeType currentFormMode = formControlsModeType.PortClosed;
        /// <summary>
        /// ECU type found in the firmware info or the file name by UpdateGuiSettings; it is reset
        /// on every browse.
        /// </summary>
        private ECU_TYPE ecuTypeInFilename = ECU_TYPE.NON_SPECIFIC;

        /// <summary>
        /// UI states applied by SetFormMode; each value enables a different set of group boxes and
        /// controls.
        /// </summary>
        private enum formControlsModeType
        {
            PortClosed,
            PortOpen,
            Flashing,
            FlashDone,
            FileSelected
        }

        /// <summary>
        /// Both fields are written by swUpdate_DoWork on the worker thread and read by
        /// swUpdate_RunWorkerCompleted on the UI thread; downloadPath stays null unless the
        /// published version is newer.
        /// </summary>
        private String downloadPath;
        private String downloadVersion;

        public frmMain2()
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMain2));
            this.gbFlashFile = new GroupBox();
            this.lblFileSize = new Label();
            this.lblFileCreation = new Label();
            this.label2 = new Label();
            this.txtFile = new TextBox();
            this.btnBrowse = new Button();
            this.label4 = new Label();
            this.pbFlashProgress = new ProgressBar();
            this.btnFlash = new Button();
            this.gbPortSettings = new GroupBox();
            this.label12 = new Label();
            this.cmbPort = new ComboBox();
            this.cmbBaudRate = new ComboBox();
            this.btnConnect = new Button();
            this.Label1 = new Label();
            this.gbParameters = new GroupBox();
            this.chbEcuValid = new CheckBox();
            this.label14 = new Label();
            this.chbSelfConfigurableAddress = new CheckBox();
            this.label15 = new Label();
            this.cbFunction = new ComboBox();
            this.label8 = new Label();
            this.txtBootloaderVersion = new TextBox();
            this.numLastSourceAddress = new NumericUpDown();
            this.cbEcuType = new ComboBox();
            this.numEcuStartAddress = new NumericUpDown();
            this.cbIndustryGroup = new ComboBox();
            this.label3 = new Label();
            this.cbDeviceClass = new ComboBox();
            this.label13 = new Label();
            this.cbManufacturer = new ComboBox();
            this.btnChangeSize = new Button();
            this.btnSetParams = new Button();
            this.label11 = new Label();
            this.label10 = new Label();
            this.label6 = new Label();
            this.label9 = new Label();
            this.label7 = new Label();
            this.btnGetParams = new Button();
            this.label5 = new Label();
            this.numHardwareVersion = new NumericUpDown();
            this.numSerialNumber = new NumericUpDown();
            this.groupBox1 = new GroupBox();
            this.lblFlashFinished = new Label();
            this.gbFlashFile.SuspendLayout();
            this.gbPortSettings.SuspendLayout();
            this.gbParameters.SuspendLayout();
            ((ISupportInitialize)this.numLastSourceAddress).BeginInit();
            ((ISupportInitialize)this.numEcuStartAddress).BeginInit();
            ((ISupportInitialize)this.numHardwareVersion).BeginInit();
            ((ISupportInitialize)this.numSerialNumber).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbFlashFile
            // 
            this.gbFlashFile.Controls.Add(this.lblFileSize);
            this.gbFlashFile.Controls.Add(this.lblFileCreation);
            this.gbFlashFile.Controls.Add(this.label2);
            this.gbFlashFile.Controls.Add(this.txtFile);
            this.gbFlashFile.Controls.Add(this.btnBrowse);
            this.gbFlashFile.Controls.Add(this.label4);
            this.gbFlashFile.FlatStyle = FlatStyle.System;
            this.gbFlashFile.Location = new Point(12, 79);
            this.gbFlashFile.Name = "gbFlashFile";
            this.gbFlashFile.Size = new Size(466, 90);
            this.gbFlashFile.TabIndex = 6;
            this.gbFlashFile.TabStop = false;
            this.gbFlashFile.Text = "2. Select firmware";
            // 
            // lblFileSize
            // 
            this.lblFileSize.Location = new Point(104, 46);
            this.lblFileSize.Name = "lblFileSize";
            this.lblFileSize.Size = new Size(144, 16);
            this.lblFileSize.TabIndex = 0;
            this.lblFileSize.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblFileCreation
            // 
            this.lblFileCreation.Location = new Point(104, 63);
            this.lblFileCreation.Name = "lblFileCreation";
            this.lblFileCreation.Size = new Size(144, 16);
            this.lblFileCreation.TabIndex = 0;
            this.lblFileCreation.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label2
            // 
            this.label2.Location = new Point(16, 46);
            this.label2.Name = "label2";
            this.label2.Size = new Size(88, 16);
            this.label2.TabIndex = 0;
            this.label2.Text = "Size:";
            this.label2.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtFile
            // 
            this.txtFile.Enabled = false;
            this.txtFile.Location = new Point(16, 22);
            this.txtFile.Name = "txtFile";
            this.txtFile.Size = new Size(316, 20);
            this.txtFile.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnBrowse.FlatStyle = FlatStyle.System;
            this.btnBrowse.Location = new Point(360, 20);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(88, 23);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            // 
            // label4
            // 
            this.label4.Location = new Point(16, 63);
            this.label4.Name = "label4";
            this.label4.Size = new Size(88, 16);
            this.label4.TabIndex = 0;
            this.label4.Text = "Creation Date:";
            this.label4.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // pbFlashProgress
            // 
            this.pbFlashProgress.Location = new Point(10, 32);
            this.pbFlashProgress.MarqueeAnimationSpeed = 0;
            this.pbFlashProgress.Maximum = 5000;
            this.pbFlashProgress.Name = "pbFlashProgress";
            this.pbFlashProgress.Size = new Size(358, 23);
            this.pbFlashProgress.Step = 0;
            this.pbFlashProgress.TabIndex = 9;
            // 
            // btnFlash
            // 
            this.btnFlash.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnFlash.Enabled = false;
            this.btnFlash.FlatStyle = FlatStyle.System;
            this.btnFlash.Location = new Point(374, 32);
            this.btnFlash.Name = "btnFlash";
            this.btnFlash.Size = new Size(74, 23);
            this.btnFlash.TabIndex = 3;
            this.btnFlash.Text = "Flash...";
            this.btnFlash.Click += new EventHandler(this.btnFlash_Click);
            // 
            // gbPortSettings
            // 
            this.gbPortSettings.Controls.Add(this.label12);
            this.gbPortSettings.Controls.Add(this.cmbPort);
            this.gbPortSettings.Controls.Add(this.cmbBaudRate);
            this.gbPortSettings.Controls.Add(this.btnConnect);
            this.gbPortSettings.Controls.Add(this.Label1);
            this.gbPortSettings.FlatStyle = FlatStyle.System;
            this.gbPortSettings.Location = new Point(12, 12);
            this.gbPortSettings.Name = "gbPortSettings";
            this.gbPortSettings.Size = new Size(466, 61);
            this.gbPortSettings.TabIndex = 7;
            this.gbPortSettings.TabStop = false;
            this.gbPortSettings.Text = "1. Connect device";
            // 
            // label12
            // 
            this.label12.FlatStyle = FlatStyle.System;
            this.label12.Location = new Point(171, 26);
            this.label12.Name = "label12";
            this.label12.Size = new Size(58, 16);
            this.label12.TabIndex = 3;
            this.label12.Text = "Baudrate:";
            this.label12.TextAlign = ContentAlignment.MiddleRight;
            // 
            // cmbPort
            // 
            this.cmbPort.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbPort.Location = new Point(54, 24);
            this.cmbPort.Name = "cmbPort";
            this.cmbPort.Size = new Size(92, 21);
            this.cmbPort.TabIndex = 1;
            // 
            // cmbBaudRate
            // 
            this.cmbBaudRate.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbBaudRate.Location = new Point(235, 24);
            this.cmbBaudRate.Name = "cmbBaudRate";
            this.cmbBaudRate.Size = new Size(97, 21);
            this.cmbBaudRate.TabIndex = 1;
            // 
            // btnConnect
            // 
            this.btnConnect.FlatStyle = FlatStyle.System;
            this.btnConnect.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnConnect.Location = new Point(360, 23);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(89, 23);
            this.btnConnect.TabIndex = 0;
            this.btnConnect.Text = "Connect";
            this.btnConnect.Click += new EventHandler(this.cmdConnect_Click);
            // 
            // Label1
            // 
            this.Label1.FlatStyle = FlatStyle.System;
            this.Label1.Location = new Point(9, 26);
            this.Label1.Name = "Label1";
            this.Label1.Size = new Size(39, 16);
            this.Label1.TabIndex = 2;
            this.Label1.Text = "Port:";
            this.Label1.TextAlign = ContentAlignment.MiddleRight;
            // 
            // gbParameters
            // 
            this.gbParameters.Controls.Add(this.chbEcuValid);
            this.gbParameters.Controls.Add(this.label14);
            this.gbParameters.Controls.Add(this.chbSelfConfigurableAddress);
            this.gbParameters.Controls.Add(this.label15);
            this.gbParameters.Controls.Add(this.cbFunction);
            this.gbParameters.Controls.Add(this.label8);
            this.gbParameters.Controls.Add(this.txtBootloaderVersion);
            this.gbParameters.Controls.Add(this.numLastSourceAddress);
            this.gbParameters.Controls.Add(this.cbEcuType);
            this.gbParameters.Controls.Add(this.numEcuStartAddress);
            this.gbParameters.Controls.Add(this.cbIndustryGroup);
            this.gbParameters.Controls.Add(this.label3);
            this.gbParameters.Controls.Add(this.cbDeviceClass);
            this.gbParameters.Controls.Add(this.label13);
            this.gbParameters.Controls.Add(this.cbManufacturer);
            this.gbParameters.Controls.Add(this.btnChangeSize);
            this.gbParameters.Controls.Add(this.btnSetParams);
            this.gbParameters.Controls.Add(this.label11);
            this.gbParameters.Controls.Add(this.label10);
            this.gbParameters.Controls.Add(this.label6);
            this.gbParameters.Controls.Add(this.label9);
            this.gbParameters.Controls.Add(this.label7);
            this.gbParameters.Controls.Add(this.btnGetParams);
            this.gbParameters.Controls.Add(this.label5);
            this.gbParameters.Controls.Add(this.numHardwareVersion);
            this.gbParameters.Controls.Add(this.numSerialNumber);
            this.gbParameters.FlatStyle = FlatStyle.System;
            this.gbParameters.Location = new Point(12, 175);
            this.gbParameters.Name = "gbParameters";
            this.gbParameters.Size = new Size(466, 170);
            this.gbParameters.TabIndex = 8;
            this.gbParameters.TabStop = false;
            this.gbParameters.Text = "3. Adjust parameters";
            // 
            // chbEcuValid
            // 
            this.chbEcuValid.AutoSize = true;
            this.chbEcuValid.Enabled = false;
            this.chbEcuValid.Location = new Point(310, 327);
            this.chbEcuValid.Name = "chbEcuValid";
            this.chbEcuValid.Size = new Size(74, 17);
            this.chbEcuValid.TabIndex = 39;
            this.chbEcuValid.Text = "ECU Valid";
            this.chbEcuValid.UseVisualStyleBackColor = true;
            this.chbEcuValid.Visible = false;
            // 
            // label14
            // 
            this.label14.FlatStyle = FlatStyle.System;
            this.label14.Location = new Point(11, 329);
            this.label14.Name = "label14";
            this.label14.Size = new Size(137, 16);
            this.label14.TabIndex = 38;
            this.label14.Text = "Self Configurable Address:";
            this.label14.TextAlign = ContentAlignment.TopRight;
            // 
            // chbSelfConfigurableAddress
            // 
            this.chbSelfConfigurableAddress.AutoSize = true;
            this.chbSelfConfigurableAddress.Enabled = false;
            this.chbSelfConfigurableAddress.Location = new Point(153, 330);
            this.chbSelfConfigurableAddress.Name = "chbSelfConfigurableAddress";
            this.chbSelfConfigurableAddress.Size = new Size(15, 14);
            this.chbSelfConfigurableAddress.TabIndex = 37;
            this.chbSelfConfigurableAddress.UseVisualStyleBackColor = true;
            // 
            // label15
            // 
            this.label15.FlatStyle = FlatStyle.System;
            this.label15.Location = new Point(10, 138);
            this.label15.Name = "label15";
            this.label15.Size = new Size(140, 16);
            this.label15.TabIndex = 36;
            this.label15.Text = "Bootloader Version:";
            this.label15.TextAlign = ContentAlignment.TopRight;
            // 
            // cbFunction
            // 
            this.cbFunction.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cbFunction.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbFunction.Enabled = false;
            this.cbFunction.Location = new Point(153, 267);
            this.cbFunction.Name = "cbFunction";
            this.cbFunction.Size = new Size(300, 21);
            this.cbFunction.TabIndex = 31;
            // 
            // label8
            // 
            this.label8.FlatStyle = FlatStyle.System;
            this.label8.Location = new Point(11, 269);
            this.label8.Name = "label8";
            this.label8.Size = new Size(137, 16);
            this.label8.TabIndex = 30;
            this.label8.Text = "Function:";
            this.label8.TextAlign = ContentAlignment.TopRight;
            // 
            // txtBootloaderVersion
            // 
            this.txtBootloaderVersion.Location = new Point(153, 138);
            this.txtBootloaderVersion.Name = "txtBootloaderVersion";
            this.txtBootloaderVersion.ReadOnly = true;
            this.txtBootloaderVersion.Size = new Size(61, 20);
            this.txtBootloaderVersion.TabIndex = 35;
            // 
            // numLastSourceAddress
            // 
            this.numLastSourceAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.numLastSourceAddress.Enabled = false;
            this.numLastSourceAddress.Location = new Point(153, 297);
            this.numLastSourceAddress.Maximum = new Decimal(new int[] {
            253,
            0,
            0,
            0});
            this.numLastSourceAddress.Name = "numLastSourceAddress";
            this.numLastSourceAddress.Size = new Size(61, 20);
            this.numLastSourceAddress.TabIndex = 22;
            this.numLastSourceAddress.Value = new Decimal(new int[] {
            126,
            0,
            0,
            0});
            // 
            // cbEcuType
            // 
            this.cbEcuType.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cbEcuType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbEcuType.Enabled = false;
            this.cbEcuType.Location = new Point(153, 19);
            this.cbEcuType.Name = "cbEcuType";
            this.cbEcuType.Size = new Size(300, 21);
            this.cbEcuType.TabIndex = 20;
            // 
            // numEcuStartAddress
            // 
            this.numEcuStartAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.numEcuStartAddress.Enabled = false;
            this.numEcuStartAddress.Hexadecimal = true;
            this.numEcuStartAddress.Increment = new Decimal(new int[] {
            512,
            0,
            0,
            0});
            this.numEcuStartAddress.Location = new Point(153, 78);
            this.numEcuStartAddress.Maximum = new Decimal(new int[] {
            255,
            0,
            0,
            0});
            this.numEcuStartAddress.Name = "numEcuStartAddress";
            this.numEcuStartAddress.Size = new Size(61, 20);
            this.numEcuStartAddress.TabIndex = 33;
            // 
            // cbIndustryGroup
            // 
            this.cbIndustryGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cbIndustryGroup.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbIndustryGroup.Enabled = false;
            this.cbIndustryGroup.Location = new Point(153, 237);
            this.cbIndustryGroup.Name = "cbIndustryGroup";
            this.cbIndustryGroup.Size = new Size(300, 21);
            this.cbIndustryGroup.TabIndex = 19;
            // 
            // label3
            // 
            this.label3.FlatStyle = FlatStyle.System;
            this.label3.Location = new Point(11, 109);
            this.label3.Name = "label3";
            this.label3.Size = new Size(139, 16);
            this.label3.TabIndex = 2;
            this.label3.Text = "Serial Number:";
            this.label3.TextAlign = ContentAlignment.TopRight;
            // 
            // cbDeviceClass
            // 
            this.cbDeviceClass.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cbDeviceClass.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbDeviceClass.Enabled = false;
            this.cbDeviceClass.Location = new Point(153, 207);
            this.cbDeviceClass.Name = "cbDeviceClass";
            this.cbDeviceClass.Size = new Size(300, 21);
            this.cbDeviceClass.TabIndex = 18;
            // 
            // label13
            // 
            this.label13.FlatStyle = FlatStyle.System;
            this.label13.Location = new Point(10, 81);
            this.label13.Name = "label13";
            this.label13.Size = new Size(140, 15);
            this.label13.TabIndex = 32;
            this.label13.Text = "ECU Start Address:";
            this.label13.TextAlign = ContentAlignment.TopRight;
            // 
            // cbManufacturer
            // 
            this.cbManufacturer.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cbManufacturer.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbManufacturer.Enabled = false;
            this.cbManufacturer.Location = new Point(153, 177);
            this.cbManufacturer.Name = "cbManufacturer";
            this.cbManufacturer.Size = new Size(300, 21);
            this.cbManufacturer.TabIndex = 3;
            // 
            // btnChangeSize
            // 
            this.btnChangeSize.FlatStyle = FlatStyle.System;
            this.btnChangeSize.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnChangeSize.Location = new Point(374, 133);
            this.btnChangeSize.Name = "btnChangeSize";
            this.btnChangeSize.Size = new Size(75, 23);
            this.btnChangeSize.TabIndex = 0;
            this.btnChangeSize.Text = "Less...";
            this.btnChangeSize.Click += new EventHandler(this.btnChangeSize_Click);
            // 
            // btnSetParams
            // 
            this.btnSetParams.FlatStyle = FlatStyle.System;
            this.btnSetParams.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnSetParams.Location = new Point(377, 78);
            this.btnSetParams.Name = "btnSetParams";
            this.btnSetParams.Size = new Size(75, 23);
            this.btnSetParams.TabIndex = 0;
            this.btnSetParams.Text = "Set";
            this.btnSetParams.Visible = false;
            this.btnSetParams.Click += new EventHandler(this.btnSetParams_Click);
            // 
            // label11
            // 
            this.label11.FlatStyle = FlatStyle.System;
            this.label11.Location = new Point(11, 299);
            this.label11.Name = "label11";
            this.label11.Size = new Size(137, 16);
            this.label11.TabIndex = 10;
            this.label11.Text = "Last Source Addres:";
            this.label11.TextAlign = ContentAlignment.TopRight;
            // 
            // label10
            // 
            this.label10.FlatStyle = FlatStyle.System;
            this.label10.Location = new Point(11, 21);
            this.label10.Name = "label10";
            this.label10.Size = new Size(137, 16);
            this.label10.TabIndex = 11;
            this.label10.Text = "ECU Type:";
            this.label10.TextAlign = ContentAlignment.TopRight;
            // 
            // label6
            // 
            this.label6.FlatStyle = FlatStyle.System;
            this.label6.Location = new Point(11, 239);
            this.label6.Name = "label6";
            this.label6.Size = new Size(137, 16);
            this.label6.TabIndex = 7;
            this.label6.Text = "Industry Group:";
            this.label6.TextAlign = ContentAlignment.TopRight;
            // 
            // label9
            // 
            this.label9.FlatStyle = FlatStyle.System;
            this.label9.Location = new Point(11, 51);
            this.label9.Name = "label9";
            this.label9.Size = new Size(137, 16);
            this.label9.TabIndex = 14;
            this.label9.Text = "Hardware Version:";
            this.label9.TextAlign = ContentAlignment.TopRight;
            // 
            // label7
            // 
            this.label7.FlatStyle = FlatStyle.System;
            this.label7.Location = new Point(11, 209);
            this.label7.Name = "label7";
            this.label7.Size = new Size(137, 16);
            this.label7.TabIndex = 6;
            this.label7.Text = "Device Class:";
            this.label7.TextAlign = ContentAlignment.TopRight;
            // 
            // btnGetParams
            // 
            this.btnGetParams.FlatStyle = FlatStyle.System;
            this.btnGetParams.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnGetParams.Location = new Point(378, 49);
            this.btnGetParams.Name = "btnGetParams";
            this.btnGetParams.Size = new Size(75, 23);
            this.btnGetParams.TabIndex = 16;
            this.btnGetParams.Text = "Get";
            this.btnGetParams.Visible = false;
            this.btnGetParams.Click += new EventHandler(this.btnGetParams_Click);
            // 
            // label5
            // 
            this.label5.FlatStyle = FlatStyle.System;
            this.label5.Location = new Point(11, 179);
            this.label5.Name = "label5";
            this.label5.Size = new Size(137, 16);
            this.label5.TabIndex = 3;
            this.label5.Text = "Manufacturer:";
            this.label5.TextAlign = ContentAlignment.TopRight;
            // 
            // numHardwareVersion
            // 
            this.numHardwareVersion.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.numHardwareVersion.Location = new Point(153, 49);
            this.numHardwareVersion.Maximum = new Decimal(new int[] {
            255,
            0,
            0,
            0});
            this.numHardwareVersion.Name = "numHardwareVersion";
            this.numHardwareVersion.Size = new Size(61, 20);
            this.numHardwareVersion.TabIndex = 21;
            this.numHardwareVersion.Value = new Decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // numSerialNumber
            // 
            this.numSerialNumber.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.numSerialNumber.Location = new Point(153, 107);
            this.numSerialNumber.Maximum = new Decimal(new int[] {
            -1,
            0,
            0,
            0});
            this.numSerialNumber.Name = "numSerialNumber";
            this.numSerialNumber.Size = new Size(61, 20);
            this.numSerialNumber.TabIndex = 17;
            this.numSerialNumber.ValueChanged += new EventHandler(this.numSerialNumber_ValueChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.groupBox1.Controls.Add(this.lblFlashFinished);
            this.groupBox1.Controls.Add(this.pbFlashProgress);
            this.groupBox1.Controls.Add(this.btnFlash);
            this.groupBox1.Location = new Point(12, 353);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(466, 75);
            this.groupBox1.TabIndex = 9;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "4. Flash device";
            // 
            // lblFlashFinished
            // 
            this.lblFlashFinished.AutoSize = true;
            this.lblFlashFinished.BackColor = SystemColors.Control;
            this.lblFlashFinished.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblFlashFinished.Location = new Point(374, 35);
            this.lblFlashFinished.Name = "lblFlashFinished";
            this.lblFlashFinished.Size = new Size(87, 15);
            this.lblFlashFinished.TabIndex = 10;
            this.lblFlashFinished.Text = "Flash Finished";
            this.lblFlashFinished.Visible = false;
            //
            // frmMain2
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(486, 437);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.gbParameters);
            this.Controls.Add(this.gbPortSettings);
            this.Controls.Add(this.gbFlashFile);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain2";
            this.Text = "UART Flash Tool";
            this.Load += new EventHandler(this.frmMain_Load);
            this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
            this.KeyDown += new KeyEventHandler(this.frmMain_KeyDown);
            this.gbFlashFile.ResumeLayout(false);
            this.gbFlashFile.PerformLayout();
            this.gbPortSettings.ResumeLayout(false);
            this.gbParameters.ResumeLayout(false);
            this.gbParameters.PerformLayout();
            ((ISupportInitialize)this.numLastSourceAddress).EndInit();
            ((ISupportInitialize)this.numEcuStartAddress).EndInit();
            ((ISupportInitialize)this.numHardwareVersion).EndInit();
            ((ISupportInitialize)this.numSerialNumber).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion


        /// <summary>
        /// Form load
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event</param>
        private void frmMain_Load(object sender, EventArgs e)
        {
            // The title shows Major.Minor of the running assembly with Constants.BUILD appended
            // directly, with no separator.
            this.Text = String.Format("UART Flash Tool {0}.{1}{2}", Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor, Constants.BUILD);
            btnFlash.Enabled = false;

            // Get all serial ports and add them to the combobox
            string[] ports = SerialPort.GetPortNames();
            // Sorting compares strings, so COM10 lands before COM2.
            Array.Sort(ports);
            cmbPort.BeginUpdate();
            foreach (string port in ports)
            {
                cmbPort.Items.Add(port);
            }
            // With no ports the list stays empty and cmbPort.Text is empty, which is the port the
            // Sbf object below is first given.
            if (cmbPort.Items.Count > 0)
            {
                cmbPort.SelectedIndex = 0;
            }

            cmbPort.EndUpdate();

            // Fill all baud rates into the combobox
            cmbBaudRate.BeginUpdate();
            cmbBaudRate.Items.Add("9600");
            cmbBaudRate.Items.Add("19200");
            cmbBaudRate.Items.Add("38400");
            cmbBaudRate.Items.Add("57600");
            cmbBaudRate.Items.Add("115200");
            cmbBaudRate.Items.Add("230400");
            cmbBaudRate.Items.Add("460800");
            cmbBaudRate.Items.Add("921600");
            cmbBaudRate.Items.Add("1250000");
            // Index 4 selects 115200.
            cmbBaudRate.SelectedIndex = 4;
            cmbBaudRate.EndUpdate();

            string aPort = this.cmbPort.Text;
            int aBaudrate = int.Parse(this.cmbBaudRate.Text);
            // The Sbf instance lives as long as the form; Connect overwrites Port and Baudrate
            // from the combos on every connect, so these first values only matter until then.
            this.sbfData = new Sbf { Port = aPort, Baudrate = aBaudrate };
            // subscribe to the status callbacks
            this.sbfData.OnFlashStatusFileSizeIndication += this.FlashFileSizeHandler;
            this.sbfData.OnFlashStatusProgressIndication += this.FlashProgressHandler;
            this.sbfData.OnFlashStatusIndication += this.FlashStatusHandler;

            // Widens the range set in InitializeComponent (maximum 255) before any code assigns a
            // value. UpdateGuiSettings writes 0x00010000 and device parameters can be larger, and
            // a NumericUpDown throws ArgumentOutOfRangeException for a value outside its range.
            numEcuStartAddress.Maximum = int.MaxValue;
            numEcuStartAddress.Minimum = int.MinValue;
            // The combos must hold the enum names before UpdateGuiSettings or btnGetParams_Click
            // select items by name.
            LoadDefaultValues();
            // Starting in PortClosed also zeroes the serial number, which keeps btnFlash disabled
            // through numSerialNumber_ValueChanged.
            SetFormMode(formControlsModeType.PortClosed);
            // flgShowAll starts true, so this call collapses the parameter box to 170 pixels and
            // labels the button More....
            btnChangeSize_Click(null, null);

            // Check for updated version
            BackgroundWorker swUpdate = new BackgroundWorker();
            swUpdate.DoWork += this.swUpdate_DoWork;
            swUpdate.RunWorkerCompleted += this.swUpdate_RunWorkerCompleted;
            // The version check runs off the UI thread; its completion handler runs back on the UI
            // thread because the worker was started from it.
            swUpdate.RunWorkerAsync();

        }

        /// <summary>
        /// On closing the form, closedown the port
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event</param>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // unsubscribe from events
            this.sbfData.OnFlashStatusFileSizeIndication -= this.FlashFileSizeHandler;
            this.sbfData.OnFlashStatusProgressIndication -= this.FlashProgressHandler;
            this.sbfData.OnFlashStatusIndication -= this.FlashStatusHandler;

            // The handlers are removed first so that no status callback raised while disconnecting
            // reaches a closing form; the port is closed only if it is open, and the Sbf object is
            // disposed in both cases.
            if (this.sbfData.IsConnected)
            {
                this.sbfData.Disconnect();
            }
            this.sbfData.Dispose();
        }


        /// <summary>
        /// Because KeyPreview is set in InitializeComponent, the form sees the key before the
        /// focused control does. Ctrl+Alt+Shift+D toggles the ECU Valid checkbox and clears it each
        /// time, so it is always unchecked when it appears; btnSetParams_Click reads it only while
        /// it is visible.
        /// </summary>
        private void frmMain_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt && e.Control && e.Shift && e.KeyCode == Keys.D)
            {
                chbEcuValid.Checked = false;
                chbEcuValid.Visible = !chbEcuValid.Visible;
            }
        }

        /// <summary>
        /// Browse function
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event</param>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // Filter index 1 selects SREC files; RestoreDirectory puts the process working
            // directory back after the dialog closes.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Open File",
                InitialDirectory = dir,
                Filter = @"SREC File(*.SREC)|*.srec|hex File(*.hex)|*.hex|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true
            };
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                inputFile = openFileDialog.FileName;

                string shortName = "";
                // Long paths are shortened for display to the root segment, an ellipsis and the
                // file name: C:\data\firmware\builds\release\device_app.srec (47 characters)
                // becomes C:\...\device_app.srec. The full path stays in inputFile.
                if (inputFile.Length > 40)
                {
                    int firstIndex = inputFile.IndexOf(Path.DirectorySeparatorChar);
                    int lastIndex = inputFile.LastIndexOf(Path.DirectorySeparatorChar);
                    shortName = inputFile.Substring(0, firstIndex + 1) + "...";
                    shortName += inputFile.Substring(lastIndex, inputFile.Length - lastIndex);
                }
                else
                {
                    shortName = inputFile;
                }
                txtFile.Text = shortName;

                FileInfo info = new FileInfo(inputFile);
                dir = info.DirectoryName;
                long fileSize = info.Length;
                // Size is shown in bytes and in kilobytes with one decimal: 51200 bytes prints as
                // 51200 bytes (50.0 kB).
                lblFileSize.Text = String.Format("{0} bytes ({1:F1} kB)", fileSize, (fileSize / 1024f));
                lblFileCreation.Text = info.CreationTime.ToString("d MMMM yyyy, HH:mm");
                // The type is cleared before UpdateGuiSettings derives it again from the new file;
                // Browse is reachable only while gbFlashFile is enabled, so the port is open at
                // this point.
                ecuTypeInFilename = ECU_TYPE.NON_SPECIFIC;
                SetFormMode(formControlsModeType.FileSelected);
                UpdateGuiSettings();
            }
        }

        /// <summary>
        /// Toggles between the compact layout (parameter box 170, form 462 pixels high) and the
        /// full one (356 and 650), which reveals the lower parameter rows such as Industry Group,
        /// Function and Last Source Address; the button text names the next action.
        /// </summary>
        private void btnChangeSize_Click(object sender, EventArgs e)
        {
            if (flgShowAll)
            {
                flgShowAll = false;
                gbParameters.Height = 170;
                Height = 462;
                btnChangeSize.Text = "More...";
            }
            else
            {
                flgShowAll = true;
                gbParameters.Height = 356;
                Height = 650;
                btnChangeSize.Text = "Less...";
            }
        }

        /// <summary>
        /// Handle the connect / disconnect button
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event</param>
        private void cmdConnect_Click(object sender, EventArgs e)
        {
            // The button caption is the connection state: Connect sets it to Disconnect on
            // success, and DisConnect sets it back.
            if (btnConnect.Text == "Connect")
            {
                if (Connect())
                {
                    // Right after connecting, only the serial number and hardware version are read
                    // back from the device.
                    this.GetDeviceSpecificParams();
                }
            }
            else
            {
                this.DisConnect();
            }
        }

        /// <summary>
        /// Decodes the packed bootloader version as top 4 bits, next 4 bits and low byte, so 0x1203
        /// shows as 1.2.3.
        /// </summary>
        private void updateBootLoaderVersion(ushort Version)
        {
            this.txtBootloaderVersion.Text = ((Version >> 12) & 0x0F).ToString() + "." + ((Version >> 8) & 0x0F) + "." + (Version & 0xFF);
        }

        /// <summary>
        /// handles the flash button
        /// </summary>
        private void btnFlash_Click(object sender, EventArgs e)
        {
            // The device is queried before the form is validated; if the form is invalid,
            // CheckValidParams has already shown the reason and nothing is written.
            var currentDeviceParams = this.sbfData.GetParameters();
            var guiParams = CheckValidParams();

            if (!guiParams.DataValid)
            {
                return;
            }

            if (currentDeviceParams.DataValid)
            {
                updateBootLoaderVersion(Convert.ToUInt16(currentDeviceParams.BootloaderVersion));

                // A device ECU type of 0 skips the match check; any other value must equal the
                // type chosen in the form, otherwise flashing is refused.
                if (currentDeviceParams.EcuType != 0x00)
                {
                    if (guiParams.EcuType != currentDeviceParams.EcuType)
                    {
                        MessageBox.Show("Ecu Type in device does not match the parameters.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
            }

            // With ECU type 0 in the form the user must pick one. The selector gets the same
            // Enum.GetNames list that LoadDefaultValues put into cbEcuType, so its index selects
            // the same name, and cancelling (index -1) aborts.
            if (guiParams.EcuType == 0x00)
            {
                frmEcuTypeSelector form = new frmEcuTypeSelector(Enum.GetNames(typeof(ECU_TYPE)));
                form.ShowDialog();
                if (form.SelectedIndex != -1)
                {
                    cbEcuType.SelectedIndex = form.SelectedIndex;
                    guiParams.EcuType = Convert.ToUInt32(Enum.Parse(typeof(ECU_TYPE), cbEcuType.Text));
                }
                else
                {
                    return;
                }
            }

            // Parameters are written to the device before flashing starts.
            this.sbfData.SetParameters(guiParams);

            pbFlashProgress.Value = 0;
            // On true the form switches to Flashing; FlashStatusHandler acts on success only in
            // that mode, and progress arrives through the other two handlers.
            if (sbfData.Flash(this.inputFile))
            {
                SetFormMode(formControlsModeType.Flashing);
            }
        }

        /// <summary>
        /// Get device specific params
        /// </summary>
        private void btnGetParams_Click(object sender, EventArgs e)
        {
            // Copies every field of a valid device block into the form. Each enum-backed field
            // shows the enum name when the value is defined and otherwise the number as text,
            // which CheckValidParams accepts back through uint.TryParse.
            Sbf.InfoEcuBlock_t deviceParams = this.sbfData.GetParameters();

            if (deviceParams.DataValid)
            {
                this.numSerialNumber.Value = deviceParams.SerialNr;
                this.numHardwareVersion.Value = deviceParams.HwVersion;

                this.numLastSourceAddress.Value = deviceParams.LastSa;
                this.numEcuStartAddress.Value = deviceParams.StartAddressEcu;

                // Any nonzero value checks the box.
                this.chbSelfConfigurableAddress.Checked = System.Convert.ToBoolean(deviceParams.SelfConfigurableAddress);

                if (System.Enum.IsDefined(typeof(DC), (byte)deviceParams.DeviceClass))
                {
                    this.cbDeviceClass.Text = System.Enum.GetName(typeof(DC), (byte)deviceParams.DeviceClass);
                }
                else
                {
                    this.cbDeviceClass.Text = deviceParams.DeviceClass.ToString();
                }

                if (System.Enum.IsDefined(typeof(MC), deviceParams.Manufacturer))
                {
                    this.cbManufacturer.Text = System.Enum.GetName(typeof(MC), deviceParams.Manufacturer);
                }
                else
                {
                    this.cbManufacturer.Text = deviceParams.Manufacturer.ToString();
                }

                if (System.Enum.IsDefined(typeof(ECU_TYPE), (byte)deviceParams.EcuType))
                {
                    this.cbEcuType.Text = System.Enum.GetName(typeof(ECU_TYPE), (byte)deviceParams.EcuType);
                }
                else
                {
                    this.cbEcuType.Text = deviceParams.EcuType.ToString();
                }


                if (System.Enum.IsDefined(typeof(IG), (byte)deviceParams.IndustryGroup))
                {
                    this.cbIndustryGroup.Text = System.Enum.GetName(typeof(IG), (byte)deviceParams.IndustryGroup);
                }
                else
                {
                    this.cbIndustryGroup.Text = deviceParams.IndustryGroup.ToString();
                }

                if (System.Enum.IsDefined(typeof(FN), (byte)deviceParams.Function))
                {
                    this.cbFunction.Text = System.Enum.GetName(typeof(FN), (byte)deviceParams.Function);
                }
                else
                {
                    this.cbFunction.Text = deviceParams.Function.ToString();
                }


                updateBootLoaderVersion(Convert.ToUInt16(deviceParams.BootloaderVersion));
            }
        }

        /// <summary>
        /// Narrower read used right after Connect. A value outside a control's range, such as a
        /// hardware version above 255, raises ArgumentOutOfRangeException, which is swallowed so
        /// the field keeps its previous value.
        /// </summary>
        private void GetDeviceSpecificParams()
        {
            Sbf.InfoEcuBlock_t deviceParams = this.sbfData.GetParameters();

            if (deviceParams.DataValid)
            {
                try
                {
                    this.numSerialNumber.Value = deviceParams.SerialNr;
                }
                catch (ArgumentOutOfRangeException)
                {
                }

                try
                {
                    this.numHardwareVersion.Value = deviceParams.HwVersion;
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }

        /// <summary>
        /// Sets the new parameters.
        /// </summary>
        private void btnSetParams_Click(object sender, EventArgs e)
        {
            // FlashEcu is 0xAA only when the hidden ECU Valid box has been revealed and checked,
            // and 0xFF otherwise; nothing is sent when validation failed.
            Sbf.InfoEcuBlock_t infoBlock = CheckValidParams();
            infoBlock.FlashEcu = 0xFF;
            if (chbEcuValid.Visible)
            {
                if (chbEcuValid.Checked)
                {
                    infoBlock.FlashEcu = 0xAA;
                }
            }

            if (infoBlock.DataValid)
            {
                this.sbfData.SetParameters(infoBlock);
            }
        }


        /// <summary>
        /// Flashing needs a nonzero serial number; PortClosed zeroes it, which disables the button
        /// through this handler.
        /// </summary>
        private void numSerialNumber_ValueChanged(object sender, EventArgs e)
        {
            btnFlash.Enabled = numSerialNumber.Value > 0;
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread, so it only fills fields and touches no controls.
        /// Any failure, whether network, parse or a missing node, is caught below and leaves
        /// downloadPath unset.
        /// </summary>
        void swUpdate_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                // With no resolver, the document does not fetch external resources it refers to.
                xml.XmlResolver = null;
                using (var wc = new WebClient())
                using (StreamReader sr = new StreamReader(wc.OpenRead("https://download.vendor.example/software_versions.xml")))
                {
                    xml.Load(sr);
                }

                // Only the entry with id 11 is considered; a missing version or path child throws
                // and is caught below.
                XmlNode node = xml.SelectSingleNode("versions/software[@id='11']");
                if (node != null)
                {
                    XmlNode ver = node.SelectSingleNode("version");
                    String path = node.SelectSingleNode("path").InnerText;

                    Version v1 = new Version(ver.InnerText);
                    Version v2 = Assembly.GetExecutingAssembly().GetName().Version;
                    // Versions are compared field by field: the remote one is newer when Major is
                    // higher, or Major is equal and Minor higher, or both are equal and Build
                    // higher. Remote 2.3.1 against local 2.3.0 sets downloadPath; a two-part
                    // remote 2.3 has Build -1 and never beats 2.3.x.
                    if (v1.Major > v2.Major)
                    {
                        downloadPath = path;
                    }
                    if (v1.Major == v2.Major)
                    {
                        if (v1.Minor > v2.Minor)
                        {
                            downloadPath = path;
                        }
                    }
                    if (v1.Major == v2.Major)
                    {
                        if (v1.Minor == v2.Minor)
                        {
                            if (v1.Build > v2.Build)
                            {
                                downloadPath = path;
                            }
                        }
                    }
                    // Stored whenever the entry exists, but used only when downloadPath was set.
                    downloadVersion = ver.InnerText;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error validating software version: " + ex.Message);
                // No update
            }
        }

        void swUpdate_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The update dialog is offered only when a newer version was found; it is modal and is
            // disposed after it closes.
            if (!String.IsNullOrEmpty(downloadPath))
            {
                using (frmUpdate2 updateForm = new frmUpdate2(downloadPath, downloadVersion))
                {
                    updateForm.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Call this function to disconnect the serial port
        /// </summary>
        private void DisConnect()
        {
            // Always returns the form to PortClosed, which also zeroes the serial number and the
            // progress bar.
            this.sbfData.Disconnect();
            btnConnect.Text = "Connect";
            SetFormMode(formControlsModeType.PortClosed);
        }

        /// <summary>
        /// Call this function to connect the selected serial port
        /// </summary>
        private bool Connect()
        {
            // Port and baud rate are read from the combos on every connect, so a changed selection
            // takes effect the next time.
            String port = this.cmbPort.Text;

            int baudrate = int.Parse(this.cmbBaudRate.Text);

            this.sbfData.Port = port;
            this.sbfData.Baudrate = baudrate;

            try
            {
                this.sbfData.Connect();
            }
            catch (Exception ex)
            {
                // On failure the message goes through FlashStatusHandler, which shows it and calls
                // DisConnect; returning false skips reading device parameters.
                this.sbfData.Disconnect();
                this.FlashStatusHandler(false, ex.Message);
                return false;
            }


            // A file chosen earlier, for example before a finished flash, leads straight to
            // FileSelected, so flashing can be repeated without browsing again.
            if (inputFile != string.Empty)
            {
                SetFormMode(formControlsModeType.FileSelected);
            }
            else
            {
                SetFormMode(formControlsModeType.PortOpen);
            }

            this.btnConnect.Text = "Disconnect";

            {
                Sbf.CommandBlock_t sb1, sb2;
                {
                    sb1 = new Sbf.CommandBlock_t();
                    sb1.Cmd = 4;
                    sb1.Padding1 = 1;
                    sb1.Padding2 = 2;

                    byte[] data = sb1.ToByteArray();
                    sb2 = new Sbf.CommandBlock_t();
                    sb2.FromByteArray(data);
                }
            }

            {
                Sbf.FlashAddressBlock_t sb1, sb2;
                {
                    sb1 = new Sbf.FlashAddressBlock_t();
                    sb1.Address = 0x10123001;

                    byte[] data = sb1.ToByteArray();
                    sb2 = new Sbf.FlashAddressBlock_t();
                    sb2.FromByteArray(data);
                }
            }

            {
                Sbf.FlashDataBlock_t sb1, sb2;
                {
                    sb1 = new Sbf.FlashDataBlock_t();
                    sb1.Data = new byte[] { (1), (2), (3), (4), (5), (6), (7), (8), (9), (10) };
                    sb1.Padding1 = 5;
                    sb1.Padding2 = 9;
                    sb1.BlockSize = (ushort)sb1.Data.Length;

                    byte[] data = sb1.ToByteArray();
                    sb2 = new Sbf.FlashDataBlock_t();
                    sb2.FromByteArray(data);
                }
            }

            {
                Sbf.FlashDataResponseBlock_t sb1, sb2;
                {
                    sb1 = new Sbf.FlashDataResponseBlock_t();
                    sb1.Address = 0x00003039;
                    sb1.ErrorCode = Sbf.ErrorCode_e.FailedToEraseSector;
                    sb1.Padding1 = 21;
                    sb1.Padding2 = 23;

                    byte[] data = sb1.ToByteArray();
                    sb2 = new Sbf.FlashDataResponseBlock_t();
                    sb2.FromByteArray(data);
                }
            }

            {
                Sbf.InfoEcuBlock_t sb1, sb2;
                {
                    sb1 = new Sbf.InfoEcuBlock_t();
                    sb1.HwVersion = 0x01;
                    sb1.BlockSize = 0x02;
                    sb1.DeviceClass = 0x03;
                    sb1.EcuType = 0x04;
                    sb1.SerialNr = 0x05;
                    sb1.FlashEcu = 0x06;
                    sb1.Function = 0x07;
                    sb1.IndustryGroup = 0x08;
                    sb1.Info = 0x09;
                    sb1.LastSa = 0x0A;
                    sb1.Manufacturer = 0x0B;
                    sb1.SelfConfigurableAddress = 0x01;
                    sb1.StartAddressEcu = 0x0F;

                    byte[] data = sb1.ToByteArray();
                    sb2 = new Sbf.InfoEcuBlock_t();
                    sb2.FromByteArray(data);
                }
            }

            return true;
        }

        /// <summary>
        /// Derives the ECU type from the selected file and fills in the default parameters
        /// </summary>
        private void UpdateGuiSettings()
        {
            // Names come in enum order and every match overwrites the previous one, so when
            // several names occur, the last one in that order wins.
            String[] ecuTypes = Enum.GetNames(typeof(ECU_TYPE));
            ecuTypeInFilename = ECU_TYPE.NON_SPECIFIC;

            if (String.IsNullOrEmpty(inputFile)) return;

            // Text from the file's own info takes precedence, and the file name is searched only
            // when that text is empty. Matching uses the upper-cased text, so scu_app.srec yields
            // SCU unless a later name also matches.
            string fileInfo = SrecParser.GetFileInfo(inputFile);

            if (fileInfo != string.Empty)
            {
                foreach (String name in ecuTypes)
                {
                    if (fileInfo.ToUpper().Contains(name))
                    {
                        ecuTypeInFilename = (ECU_TYPE)Enum.Parse(typeof(ECU_TYPE), name);
                    }
                }
            }
            else
            {
                foreach (String name in ecuTypes)
                {
                    if (Path.GetFileName(inputFile).ToUpper().Contains(name))
                    {
                        ecuTypeInFilename = (ECU_TYPE)Enum.Parse(typeof(ECU_TYPE), name);
                    }
                }
            }

            // The combos hold enum names, so selection is by name.
            cbEcuType.SelectedItem = Enum.GetName(typeof(ECU_TYPE), ecuTypeInFilename);

            // These defaults apply to every file, before the type-specific values below.
            cbManufacturer.SelectedItem = Enum.GetName(typeof(MC), MC.ZENVERA);
            cbDeviceClass.SelectedItem = Enum.GetName(typeof(DC), DC.TRACTOR);
            cbIndustryGroup.SelectedItem = Enum.GetName(typeof(IG), IG.AGRICULTURE);

            numEcuStartAddress.Value = 0x00010000;
            chbSelfConfigurableAddress.Checked = true;

            cbFunction.SelectedItem = Enum.GetName(typeof(FN), FN.NOT_AVAILABLE);

            // Only IMU breaks out of the switch and reaches the lines that disable the identity
            // controls, keeping its hardware version unchanged; every other listed type returns
            // early, and a type not listed throws.
            switch (ecuTypeInFilename)
            {
                case ECU_TYPE.NON_SPECIFIC:
                    return;
                case ECU_TYPE.IMU:
                    numLastSourceAddress.Value = DEFAULT_SA_IMU;
                    break;
                case ECU_TYPE.USBCAN:
                    numLastSourceAddress.Value = 0x8D;
                    numHardwareVersion.Value = 0x01;
                    return;
                case ECU_TYPE.PCU:
                    numLastSourceAddress.Value = 0x8E;
                    numHardwareVersion.Value = 0x01;
                    return;
                case ECU_TYPE.SMARTBASE:
                    return;
                case ECU_TYPE.SCU:
                    numLastSourceAddress.Value = DEFAULT_SA_SCU;
                    numHardwareVersion.Value = 0x01;
                    return;
                case ECU_TYPE.STU:
                    numLastSourceAddress.Value = DEFAULT_SA_STU;
                    numHardwareVersion.Value = 0x01;
                    return;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            cbManufacturer.Enabled = false;
            cbDeviceClass.Enabled = false;
            cbEcuType.Enabled = false;
            cbFunction.Enabled = false;
            cbIndustryGroup.Enabled = false;
            numLastSourceAddress.Enabled = false;
            numEcuStartAddress.Enabled = false;
            chbSelfConfigurableAddress.Enabled = false;
        }

        private void LoadDefaultValues()
        {
            // Clearing first stops repeated calls from duplicating entries; UpdateGuiSettings and
            // btnFlash_Click rely on this name order for selection by name and by index.
            cbManufacturer.Items.Clear();
            cbManufacturer.Items.AddRange(Enum.GetNames(typeof(MC)));

            cbDeviceClass.Items.Clear();
            cbDeviceClass.Items.AddRange(Enum.GetNames(typeof(DC)));

            cbEcuType.Items.Clear();
            cbEcuType.Items.AddRange(Enum.GetNames(typeof(ECU_TYPE)));

            cbIndustryGroup.Items.Clear();
            cbIndustryGroup.Items.AddRange(Enum.GetNames(typeof(IG)));

            cbFunction.Items.Clear();
            cbFunction.Items.AddRange(Enum.GetNames(typeof(FN)));
        }



        #region Event Handlers

        /// <summary>
        /// Sets the progress bar maximum to the reported size, so a progress value equal to that
        /// size fills the bar.
        /// </summary>
        private void FlashFileSizeHandler(uint aFlashFileSize)
        {
            // this property lets you know whether you need to call Invoke to handle UI control from
            // this thread or not. If you're in a thread other than the one that created the control, 
            // it returns true.
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so the Sbf thread waits until the UI thread has applied
                // the value.
                this.Invoke(new Sbf.OnFlashStatusFileSizeEvent(this.FlashFileSizeHandler), aFlashFileSize);
                return;
            }

            this.flashFileSize = aFlashFileSize;
            this.pbFlashProgress.Maximum = (int)this.flashFileSize;
        }

        private void FlashProgressHandler(uint ProgressSize)
        {
            // this property lets you know whether you need to call Invoke to handle UI control from
            // this thread or not. If you're in a thread other than the one that created the control, 
            // it returns true.
            if (this.InvokeRequired)
            {
                this.Invoke(new Sbf.OnFlashStatusProgressEvent(this.FlashProgressHandler), ProgressSize);
                return;
            }

            // Refresh repaints the bar at once instead of waiting for the next paint message.
            this.pbFlashProgress.Value = (int)ProgressSize;
            this.pbFlashProgress.Refresh();
        }

        private void FlashStatusHandler(bool StatusPassed, String ErrorMessage)
        {
            // this property lets you know whether you need to call Invoke to handle UI control from
            // this thread or not. If you're in a thread other than the one that created the control, 
            // it returns true.
            if (this.InvokeRequired)
            {
                this.Invoke(new Sbf.OnFlashStatusEvent(this.FlashStatusHandler), StatusPassed, ErrorMessage);
                return;
            }

            // Success matters only during Flashing: the form shows FlashDone and then disconnects.
            // The PortClosed case applied by DisConnect leaves the finished label visible and the
            // flash button hidden because it does not touch them; the next FileSelected resets
            // both.
            if (StatusPassed)
            {
                // Update the form
                if (currentFormMode == formControlsModeType.Flashing)
                {
                    SetFormMode(formControlsModeType.FlashDone);

                    this.DisConnect();
                }
            }
            else
            {
                // Any failure, including one passed in by Connect, is shown with this form as
                // owner and then closes the port.
                MessageBox.Show(this, ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                this.DisConnect();
            }

        }
        #endregion


        /// <summary>
        /// Only the controls named in a case change; anything else keeps the state from the
        /// previous mode. Flashing disables all three upper group boxes so nothing can be edited
        /// mid-flash.
        /// </summary>
        private void SetFormMode(formControlsModeType controlMode)
        {
            currentFormMode = controlMode;

            switch (controlMode)
            {
                case formControlsModeType.PortClosed:
                    gbFlashFile.Enabled = false;
                    gbParameters.Enabled = false;
                    cmbBaudRate.Enabled = true;
                    cmbPort.Enabled = true;
                    numHardwareVersion.Enabled = false;
                    numSerialNumber.Enabled = false;
                    // Zeroing fires numSerialNumber_ValueChanged, which disables btnFlash.
                    numSerialNumber.Value = 0;
                    gbPortSettings.Enabled = true;
                    pbFlashProgress.Value = 0;

                    break;

                case formControlsModeType.PortOpen:
                    gbFlashFile.Enabled = true;
                    gbParameters.Enabled = false;
                    cmbBaudRate.Enabled = false;
                    cmbPort.Enabled = false;
                    pbFlashProgress.Value = 0;
                    gbPortSettings.Enabled = true;
                    numHardwareVersion.Enabled = false;
                    numSerialNumber.Enabled = false;
                    lblFlashFinished.Visible = false;
                    break;

                case formControlsModeType.FileSelected:
                    gbFlashFile.Enabled = true;
                    gbParameters.Enabled = true;
                    cmbBaudRate.Enabled = false;
                    cmbPort.Enabled = false;
                    gbPortSettings.Enabled = true;
                    numHardwareVersion.Enabled = true;
                    numSerialNumber.Enabled = true;
                    btnFlash.Visible = true;
                    lblFlashFinished.Visible = false;
                    break;

                case formControlsModeType.Flashing:
                    gbFlashFile.Enabled = false;
                    gbParameters.Enabled = false;
                    gbPortSettings.Enabled = false;
                    numHardwareVersion.Enabled = false;
                    numSerialNumber.Enabled = false;
                    lblFlashFinished.Visible = false;
                    break;

                case formControlsModeType.FlashDone:
                    gbFlashFile.Enabled = true;
                    gbParameters.Enabled = true;
                    gbPortSettings.Enabled = true;
                    numHardwareVersion.Enabled = false;
                    numSerialNumber.Enabled = false;
                    // FlashDone swaps the flash button for the finished label, which sits at the
                    // same position.
                    btnFlash.Visible = false;
                    lblFlashFinished.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Builds a parameter block from the form. The four numeric fields are cast straight to
        /// uint, and the serial number maximum from InitializeComponent (decimal bits -1, 0, 0, 0)
        /// is 4294967295, so it fits. Each of the five enum-backed combos accepts an enum name or a
        /// plain unsigned number; the first that is neither shows an error and returns with
        /// DataValid false and the later fields unset.
        /// </summary>
        private Sbf.InfoEcuBlock_t CheckValidParams()
        {
            Sbf.InfoEcuBlock_t guiParams = new Sbf.InfoEcuBlock_t
            {
                SerialNr = (uint)numSerialNumber.Value,
                HwVersion = (uint)numHardwareVersion.Value,
                LastSa = (uint)numLastSourceAddress.Value,
                StartAddressEcu = (uint)numEcuStartAddress.Value,
            };

            guiParams.DataValid = true;

            // Enum.IsDefined with a string matches names case-sensitively; otherwise text such as
            // 12 parses to 12, while empty text fails.
            if (Enum.IsDefined(typeof(DC), cbDeviceClass.Text))
            {
                guiParams.DeviceClass = Convert.ToUInt32(Enum.Parse(typeof(DC), cbDeviceClass.Text));
            }
            else
            {
                uint temp;
                if (uint.TryParse(cbDeviceClass.Text, out temp))
                {
                    guiParams.DeviceClass = temp;
                }
                else
                {
                    guiParams.DataValid = false;
                    MessageBox.Show("Device class is not valid, select a value or enter a byte value", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return guiParams;
                }
            }

            if (Enum.IsDefined(typeof(MC), cbManufacturer.Text))
            {
                guiParams.Manufacturer = Convert.ToUInt32(Enum.Parse(typeof(MC), cbManufacturer.Text));
            }
            else
            {
                uint temp;
                if (uint.TryParse(cbManufacturer.Text, out temp))
                {
                    guiParams.Manufacturer = temp;
                }
                else
                {
                    guiParams.DataValid = false;
                    MessageBox.Show("Manufacturer is not valid, select a value or enter an uint16 value", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return guiParams;
                }
            }


            if (Enum.IsDefined(typeof(ECU_TYPE), cbEcuType.Text))
            {
                guiParams.EcuType = Convert.ToUInt32(Enum.Parse(typeof(ECU_TYPE), cbEcuType.Text));
            }
            else
            {
                uint temp;
                if (uint.TryParse(cbEcuType.Text, out temp))
                {
                    guiParams.EcuType = temp;
                }
                else
                {
                    guiParams.DataValid = false;
                    MessageBox.Show("Ecu Type is not valid, select a value or enter a byte value", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return guiParams;
                }
            }

            if (Enum.IsDefined(typeof(IG), cbIndustryGroup.Text))
            {
                guiParams.IndustryGroup = Convert.ToUInt32(Enum.Parse(typeof(IG), cbIndustryGroup.Text));
            }
            else
            {
                uint temp;
                if (uint.TryParse(cbIndustryGroup.Text, out temp))
                {
                    guiParams.IndustryGroup = temp;
                }
                else
                {
                    guiParams.DataValid = false;
                    MessageBox.Show("Industry Group is not valid, select a value or enter a byte value", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return guiParams;
                }
            }

            if (Enum.IsDefined(typeof(FN), cbFunction.Text))
            {
                guiParams.Function = Convert.ToUInt32(Enum.Parse(typeof(FN), cbFunction.Text));
            }
            else
            {
                uint temp;
                if (uint.TryParse(cbFunction.Text, out temp))
                {
                    guiParams.Function = temp;
                }
                else
                {
                    guiParams.DataValid = false;
                    MessageBox.Show("Function is not valid, select a value or enter a byte value", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return guiParams;
                }
            }

            // true becomes 1 and false becomes 0.
            guiParams.SelfConfigurableAddress = System.Convert.ToUInt32(chbSelfConfigurableAddress.Checked);
         
            return guiParams;
        }
    }


}
