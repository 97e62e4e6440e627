/*
 * Drives the main form the way a user would, by showing it, setting its controls and calling its
 * private handlers through reflection. The tests cover the start-up lists, connecting and
 * disconnecting, picking firmware, the More/Less toggle, flashing, the update check and a hidden
 * key combination. WithForm wraps most of the tests: a timer closes any message box, and the text
 * of that box fails the test. Browse uses a second timer to answer the open-file dialog, because
 * the handler it clicks does not return until the dialog closes. Tests that talk to a unit start
 * its process before the form, then select its port and connect.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Mivatix.Ibs;
using Xunit;

namespace FlashUart.Tests
{
    /// <summary>
    /// One test for each of the main form's jobs, driven through its own handlers.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Runs one test against a freshly shown form and closes and disposes the form afterwards,
        /// even when the test throws.
        /// </summary>
        private static void WithForm(Action<frmMain2> test)
        {
            // No update server answers, so the start-up check opens no dialog.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            var form = new frmMain2();
            // A message box would wait for a user forever: it is closed and its text fails the test.
            string message = null;
            // A Windows Forms timer ticks on the UI thread. It keeps firing while a modal box runs
            // its own message loop inside a handler the test called, so the box can still be found
            // and closed.
            var boxes = new Timer { Interval = 300 };
            boxes.Tick += (sender, e) =>
            {
                // ToList takes a copy first, because closing a box removes it from
                // Application.OpenForms while the loop is still running.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open.GetType().FullName.Contains("MessageBox")).ToList())
                {
                    // Only the first box's text is kept. It is the first child control whose text
                    // is longer than two characters, or the box's title if there is none.
                    message = message ?? box.Controls.Cast<Control>().Select(label => label.Text).FirstOrDefault(text => text.Length > 2) ?? box.Text;
                    box.Close();
                }
            };
            try
            {
                boxes.Start();
                form.Show();
                // Lets the messages queued by Show be handled before the test touches the form.
                Application.DoEvents();
                test(form);
                // Checked after the whole body has run, so a message box raised at any step fails
                // the test.
                Assert.Null(message);
            }
            finally
            {
                boxes.Dispose();
                form.Close();
                form.Dispose();
            }
        }

        /// <summary>
        /// Reads a private field by name. A wrong name or a wrong type makes the reflection call or
        /// the cast throw.
        /// </summary>
        private static T Control<T>(frmMain2 form, string name)
        {
            return Private.Get<T>(form, name);
        }

        private static void Connect(frmMain2 form, StubProcess unit)
        {
            Control<ComboBox>(form, "cmbPort").SelectedItem = unit.Port;
            Private.Click(form, "cmdConnect_Click");
        }

        /// <summary>Clicks Browse... and picks the file in the open dialog, or cancels it for null, as a user would.</summary>
        private static void Browse(frmMain2 form, string file)
        {
            // The timer must be started before the click, because the browse handler blocks inside
            // the dialog. Until a second form is open, each tick does nothing.
            var picker = new Timer { Interval = 200 };
            picker.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                if (dialog == null) return;
                picker.Stop();
                var controls = dialog.Controls.Cast<Control>().ToList();
                // The list grows while it is walked, so every nested control is collected,
                // breadth-first.
                for (int i = 0; i < controls.Count; i++) controls.AddRange(controls[i].Controls.Cast<Control>());
                // The editable combo box is the file-name field. For null it is left as it is, and
                // the dialog is cancelled.
                if (file != null) controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                controls.OfType<Button>().First(button => button.Text.Contains(file != null ? "Open" : "Cancel")).PerformClick();
            };
            picker.Start();
            Private.Click(form, "btnBrowse_Click");
            // Disposing the timer after the handler returns stops it even if no dialog ever
            // appeared.
            picker.Dispose();
        }

        [Fact]
        public void StartListsPortsRatesAndTheParameterChoices()
        {
            using (var unit = StubProcess.Unit())
            {
                WithForm(form =>
                {
                    Assert.Equal("UART Flash Tool 1.0", form.Text);
                    Assert.Contains(unit.Port, Control<ComboBox>(form, "cmbPort").Items.Cast<string>());
                    var rates = Control<ComboBox>(form, "cmbBaudRate");
                    // Nine rates in this order, with 115200 preselected. Each parameter box lists
                    // its enum's names in their declared order.
                    Assert.Equal(new[] { "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600", "1250000" }, rates.Items.Cast<string>());
                    Assert.Equal("115200", rates.Text);
                    Assert.Equal(Enum.GetNames(typeof(MC)), Control<ComboBox>(form, "cbManufacturer").Items.Cast<string>());
                    Assert.Equal(Enum.GetNames(typeof(DC)), Control<ComboBox>(form, "cbDeviceClass").Items.Cast<string>());
                    Assert.Equal(Enum.GetNames(typeof(ECU_TYPE)), Control<ComboBox>(form, "cbEcuType").Items.Cast<string>());
                    Assert.Equal(Enum.GetNames(typeof(IG)), Control<ComboBox>(form, "cbIndustryGroup").Items.Cast<string>());
                    Assert.Equal(Enum.GetNames(typeof(FN)), Control<ComboBox>(form, "cbFunction").Items.Cast<string>());
                    Assert.Equal("More...", Control<Button>(form, "btnChangeSize").Text);
                });
            }
        }

        [Fact]
        public void ConnectSwitchesTheUnitToItsBootloaderAndShowsItsIdentity()
        {
            // The unit starts with serial 4711 and hardware version 3, so the values checked below
            // can only have come from the unit.
            using (var unit = StubProcess.Unit("--serial 4711 --hardware 3"))
            {
                WithForm(form =>
                {
                    Connect(form, unit);

                    Assert.True(unit.Said("bootloader started"));
                    Assert.Equal("Disconnect", Control<Button>(form, "btnConnect").Text);
                    Assert.Equal(4711, Control<NumericUpDown>(form, "numSerialNumber").Value);
                    Assert.Equal(3, Control<NumericUpDown>(form, "numHardwareVersion").Value);

                    // The same handler disconnects when it is called a second time.
                    Private.Click(form, "cmdConnect_Click");
                    Assert.Equal("Connect", Control<Button>(form, "btnConnect").Text);
                    Assert.False(Private.Get<Sbf>(form, "sbfData").IsConnected);
                });
            }
        }

        [Fact]
        public void SelectingFirmwareTakesTheEcuTypeFromTheHeaderElseTheNameAndFillsTheDefaults()
        {
            WithForm(form =>
            {
                // Cancelling the dialog leaves the parameter group disabled.
                Browse(form, null);
                Assert.False(Control<GroupBox>(form, "gbParameters").Enabled);

                // The S0 header text "IMU application" supplies the ECU type. The remaining values
                // are the ones the form fills in for that type: a start address of 0x10000 and a
                // last source address of 0x3E.
                Browse(form, Srec.Write("firmware.srec", "IMU application", Srec.Record('1', "1000", "0102")));

                Assert.Equal("/.../firmware.srec", Control<TextBox>(form, "txtFile").Text);
                Assert.Equal("IMU", Control<ComboBox>(form, "cbEcuType").Text);
                Assert.Equal("ZENVERA", Control<ComboBox>(form, "cbManufacturer").Text);
                Assert.Equal("TRACTOR", Control<ComboBox>(form, "cbDeviceClass").Text);
                Assert.Equal("AGRICULTURE", Control<ComboBox>(form, "cbIndustryGroup").Text);
                Assert.Equal(0x10000, Control<NumericUpDown>(form, "numEcuStartAddress").Value);
                Assert.Equal(0x3E, Control<NumericUpDown>(form, "numLastSourceAddress").Value);

                // This file has no header, so the type comes from the file name "scu_app", and the
                // last source address changes to 0x84 with it.
                Browse(form, Srec.Write("scu_app.srec", null, Srec.Record('1', "1000", "0102")));

                Assert.Equal("SCU", Control<ComboBox>(form, "cbEcuType").Text);
                Assert.Equal(0x84, Control<NumericUpDown>(form, "numLastSourceAddress").Value);
            });
        }

        [Fact]
        public void MoreAndLessToggleTheParameterView()
        {
            WithForm(form =>
            {
                var button = Control<Button>(form, "btnChangeSize");
                var parameters = Control<GroupBox>(form, "gbParameters");

                Private.Click(form, "btnChangeSize_Click");
                Assert.Equal("Less...", button.Text);
                Assert.Equal(356, parameters.Height);

                Private.Click(form, "btnChangeSize_Click");
                Assert.Equal("More...", button.Text);
                Assert.Equal(170, parameters.Height);
            });
        }

        [Fact]
        public void FlashWritesTheIdentificationBlockAndEveryByteAtItsAddress()
        {
            using (var unit = StubProcess.Unit())
            {
                WithForm(form =>
                {
                    Connect(form, unit);
                    // The first two records are contiguous: 16 bytes at 0x010000, then 2 bytes at
                    // 0x010010. The third record starts a separate run at 0x020000.
                    Browse(form, Srec.Write("firmware.srec", "IMU application",
                        Srec.Record('2', "010000", "00112233445566778899AABBCCDDEEFF"),
                        Srec.Record('2', "010010", "0123"),
                        Srec.Record('2', "020000", "A1A2A3A4")));
                    // Above the identification block's 32 bits, so it is held at their maximum.
                    Control<NumericUpDown>(form, "numSerialNumber").Text = "5000000000";

                    Private.Click(form, "btnFlash_Click");
                    var finished = Control<Label>(form, "lblFlashFinished");
                    // Flashing continues after the click returns, so this polls for up to ten
                    // seconds while pumping messages.
                    StubProcess.Wait(() => finished.Visible, 10000);

                    Assert.True(finished.Visible);
                    Assert.True(unit.Said(
                        "SerialNr=4294967295 Manufacturer=1846 Function=255 DeviceClass=1 IndustryGroup=2 SelfConfigurableAddress=1 LastSa=62 EcuType=1 "));
                    // The unit's log holds one line per contiguous run of bytes. The two adjoining
                    // records therefore appear as a single 18-byte line.
                    Assert.Equal(new[] { "00010000 00112233445566778899AABBCCDDEEFF0123", "00020000 A1A2A3A4" }, File.ReadAllLines(unit.Log));
                    Assert.True(unit.Said("bootloader: command 0x0051"));
                    // After flashing, the form has disconnected from the unit.
                    Assert.False(Private.Get<Sbf>(form, "sbfData").IsConnected);
                });
            }
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerVersion()
        {
            string newer = Path.Combine(StubProcess.Root, "stubs/update-server/software_versions.xml");
            string current = Path.GetTempFileName();
            // A copy of the version list in which 1.1.0 is replaced by 1.0.0, the version in the
            // form's title.
            File.WriteAllText(current, File.ReadAllText(newer).Replace("1.1.0", "1.0.0"));
            using (var newerServer = StubProcess.UpdateServer(newer, 8021))
            using (var currentServer = StubProcess.UpdateServer(current, 8022))
            using (var form = new frmMain2())
            {
                // The default proxy sends the form's request to the local server. The handler is
                // called directly with null arguments, so it runs synchronously on the test
                // thread.
                WebRequest.DefaultWebProxy = new WebProxy(newerServer.Port);
                Private.Call(form, "swUpdate_DoWork", null, null);
                Assert.Equal("http://download.vendor.example/FlashUart-1.1.0.zip", Private.Get<string>(form, "downloadPath"));
                Assert.Equal("1.1.0", Private.Get<string>(form, "downloadVersion"));

                using (var sameVersion = new frmMain2())
                {
                    WebRequest.DefaultWebProxy = new WebProxy(currentServer.Port);
                    Private.Call(sameVersion, "swUpdate_DoWork", null, null);
                    // When the served version equals the running one, no download path is set.
                    Assert.Null(Private.Get<string>(sameVersion, "downloadPath"));
                }
            }
        }

        [Fact]
        public void CtrlAltShiftDShowsAndHidesEcuValid()
        {
            WithForm(form =>
            {
                var ecuValid = Control<CheckBox>(form, "chbEcuValid");

                // Without Shift the key press changes nothing. Each press with Shift toggles the
                // visibility of the check box.
                Private.Call(form, "frmMain_KeyDown", form, new KeyEventArgs(Keys.D | Keys.Control | Keys.Alt));
                Assert.False(ecuValid.Visible);

                Private.Call(form, "frmMain_KeyDown", form, new KeyEventArgs(Keys.D | Keys.Control | Keys.Alt | Keys.Shift));
                Assert.True(ecuValid.Visible);

                Private.Call(form, "frmMain_KeyDown", form, new KeyEventArgs(Keys.D | Keys.Control | Keys.Alt | Keys.Shift));
                Assert.False(ecuValid.Visible);
            });
        }
    }
}
