/*
 * Drives the sensor window's secondary forms end to end against a MeterSimulator on the loopback
 * address: the wavelength editor, zeroing, firmware upgrade, device setup, About box and chart.
 * Each test creates a TestSupport, which starts the simulators, opens windows and answers modal
 * dialogs from a timer, and then works the controls by name. Each test checks the state the
 * simulator recorded and the dialog texts TestSupport collected. All forms run on the test thread,
 * so every wait goes through TestSupport.Pump, which runs the message loop until a condition holds
 * or time runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelsaRa.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// Picking an entry in the wavelength combo box is what opens ModifyWL, so the entry is
        /// selected here as a user would. Single fails the test if the form did not open, or if one
        /// from an earlier step is still open.
        /// </summary>
        private static ModifyWL OpenModifyWL(SensorWindow sw, string entry)
        {
            ComboBox list = TestSupport.Find<ComboBox>(sw, "WavelengthsChoiceComboBox");
            // An entry not in the list gives IndexOf -1, which clears the selection instead of
            // picking anything.
            list.SelectedIndex = list.Items.IndexOf(entry);
            return Application.OpenForms.OfType<ModifyWL>().Single();
        }

        /// <summary>
        /// Adds 800, checks it reaches the device and the combo box, removes it again, then expects
        /// 50 to be refused with the device table unchanged.
        /// </summary>
        [Fact]
        public void ModifyWavelengthAddsAndRemovesAndRefusesOneOutOfRange()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                ModifyWL add = OpenModifyWL(sw, "Add...");
                TestSupport.Find<TextBox>(add, "EditWL_TextBox").Text = "800";
                TestSupport.Click(add, "ChangeWL_button");
                // The added wavelength is expected in slot 3 of the simulator's table, and that
                // same slot must read NONE once it is removed.
                Assert.Equal("800", sim.Wavelengths[3]);
                Assert.Contains("800", TestSupport.Find<ComboBox>(sw, "WavelengthsChoiceComboBox").Items.Cast<string>());

                ModifyWL remove = OpenModifyWL(sw, "Remove...");
                ListBox list = TestSupport.Find<ListBox>(remove, "ListOf_WL_ListBox");
                list.SelectedIndex = list.Items.IndexOf("800");
                // The entry is selected and then the list box is clicked, in the order a user
                // produces them, before RemoveButton is pressed.
                TestSupport.Click(remove, "ListOf_WL_ListBox");
                TestSupport.Click(remove, "RemoveButton");
                Assert.Equal("NONE", sim.Wavelengths[3]);

                ModifyWL wrong = OpenModifyWL(sw, "Add...");
                TestSupport.Find<TextBox>(wrong, "EditWL_TextBox").Text = "50";
                TestSupport.Click(wrong, "ChangeWL_button");
                Assert.Equal("NONE", sim.Wavelengths[3]);
                // The refusal shows up only as a dialog, which TestSupport's timer logs and closes
                // because DialogButton is null.
                Assert.Contains(t.DialogTexts, d => d.Contains("Failed Add WaveLength"));
            }
        }

        /// <summary>
        /// Checks that leaving the form before zeroing starts sends nothing, that a started zeroing
        /// sends ZE once and can be saved, and that with the laser on it ends in failure.
        /// </summary>
        [Fact]
        public void ZeroingCompletesAndSavesWithTheLaserOffAndFailsWithItOn()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                sim.LaserOn = false;
                SensorWindow sw = t.Open(sim);
                TestSupport.Click(sw, "Zeroing_ToolStripMenuItem");
                ZeroingForm left = Application.OpenForms.OfType<ZeroingForm>().Single();
                // Start and then Exit with no pump between them: even after 1.5 s no ZE may reach
                // the device, so exiting cancels a zeroing that has not yet sent its command.
                TestSupport.Click(left, "StartZeroingButton");
                TestSupport.Click(left, "ExitZeroingButton");
                TestSupport.Pump(1500);
                Assert.Equal(0, TestSupport.Sent(sim, "ZE"));

                TestSupport.Click(sw, "Zeroing_ToolStripMenuItem");
                ZeroingForm zeroing = Application.OpenForms.OfType<ZeroingForm>().Single();
                Label status = TestSupport.Find<Label>(zeroing, "ZeroingStatusLabel");
                TestSupport.Click(zeroing, "StartZeroingButton");
                // A second Start click must not lead to a second ZE.
                TestSupport.Click(zeroing, "StartZeroingButton");
                Assert.True(TestSupport.Pump(() => TestSupport.Sent(sim, "ZE") == 1, 3000));
                Assert.Equal(0, TestSupport.Sent(sim, "ZQ"));   // the state machine runs once a tick
                Button save = TestSupport.Find<Button>(zeroing, "SaveZeroingButton");
                // Completion is accepted only when the status text and the enabled Save button are
                // seen together, within 8 s.
                Assert.True(TestSupport.Pump(() => status.Text == "Zeroing completed" && save.Enabled, 8000));
                TestSupport.Click(zeroing, "SaveZeroingButton");
                Assert.Contains(t.DialogTexts, d => d.Contains("Zeroing saved"));

                // The same window is reused, but a new ZeroingForm and status label have to be
                // looked up.
                sim.LaserOn = true;
                TestSupport.Click(sw, "Zeroing_ToolStripMenuItem");
                zeroing = Application.OpenForms.OfType<ZeroingForm>().Single();
                status = TestSupport.Find<Label>(zeroing, "ZeroingStatusLabel");
                TestSupport.Click(zeroing, "StartZeroingButton");
                Assert.True(TestSupport.Pump(() => status.Text == "Zeroing failed", 8000));
            }
        }

        /// <summary>
        /// Upgrades an EA device from a file, expects a new window showing the new firmware
        /// version, then checks that a JN device in boot mode with no file of its own gets an error
        /// and an untouched flash.
        /// </summary>
        [Fact]
        public void FirmwareUpgradeWritesAFileOfAnyEvenLengthAndTheMainWindowReopensTheWindow()
        {
            using (TestSupport t = new TestSupport())
            {
                // This simulator gets the fixed port 23 and is reached through MainWindow, with
                // only the address typed, instead of through TestSupport.Open.
                var sim = t.StartSimulator("EA", "TH", 23);
                MainWindow mw = new MainWindow();
                mw.Show();
                TestSupport.Find<ComboBox>(mw, "AddressComboBox").Text = "127.0.0.1";
                TestSupport.Click(mw, "ConnectButton");
                SensorWindow sw = Application.OpenForms.OfType<SensorWindow>().Single();
                // 2002 bytes is 125 frames of 16 plus 2 bytes, so the last frame is partial; i * 7
                // wraps modulo 256 when cast to byte.
                byte[] image = Enumerable.Range(0, 2002).Select(i => (byte)(i * 7)).ToArray();   // not a multiple of a 16-byte frame
                image[0] = 106;             // the application's version word, in hundredths
                image[1] = 0;
                Directory.CreateDirectory("Firmware");
                File.WriteAllBytes("Firmware/EA1A106.bin", image);
                try
                {
                    // Every confirmation dialog during the upgrade is answered by clicking its Yes
                    // button.
                    t.DialogButton = "Yes";
                    TestSupport.Click(sw, "firmwareUpgradeToolStripMenuItem");
                    // Version 106 in hundredths must come back as "F/W:1.06" in the title of a
                    // window other than the one that started the upgrade. On failure the message
                    // lists every dialog seen.
                    Assert.True(TestSupport.Pump(() => Application.OpenForms.OfType<SensorWindow>().Any(w => w != sw && w.Text.Contains("F/W:1.06")), 40000),
                                string.Join(" | ", t.DialogTexts));

                    var juno = t.StartSimulator("JN", "TH");    // a class with no firmware file of its own
                    juno.BootMode = true;
                    SensorWindow junoWindow = t.Open(juno);
                    // Without a readable file the window is expected to close itself within 20 s.
                    Assert.True(TestSupport.Pump(() => junoWindow.IsDisposed, 20000), string.Join(" | ", t.DialogTexts));
                    Assert.Contains(t.DialogTexts, d => d.Contains("Problem reading/opening bin file"));
                    // The JN flash must not begin with the EA image, so the other class's file was
                    // not used.
                    Assert.NotEqual(image.Take(16), juno.Flash.Skip(juno.FlashStart).Take(16));
                }
                finally
                {
                    // Runs even when an assertion fails, so no later test finds a firmware file on
                    // disk.
                    Directory.Delete("Firmware", true);
                }
                // The flash from FlashStart must match the image byte for byte, the byte right
                // after it must read 0xFF, and the device must have left boot mode.
                Assert.Equal(image, sim.Flash.Skip(sim.FlashStart).Take(image.Length));
                Assert.Equal(0xFF, sim.Flash[sim.FlashStart + image.Length]);
                Assert.False(sim.BootMode);
                Assert.Contains(t.DialogTexts, d => d.Contains("Upgrade Done!"));
            }
        }

        /// <summary>
        /// Saves a new address with DHCP toggled and checks it on the device, then checks that the
        /// dialog shows the stored address and that a malformed one is not saved.
        /// </summary>
        [Fact]
        public void DeviceSetupRoundTripsAndRefusesAMalformedAddress()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                // DialogAnswer is used up by the next modal dialog, so it is set again before the
                // second menu click.
                t.DialogAnswer = setup =>
                {
                    TestSupport.Find<TextBox>(setup, "AddressTextBox").Text = "127.0.0.2";
                    TestSupport.Click(setup, "DhcpCheckBox");
                    TestSupport.Click(setup, "SaveButton");
                };
                TestSupport.Click(sw, "deviceToolStripMenuItem");
                // The setup dialog's control texts are logged before the answer runs, so the
                // device's MAC address shown there can be found.
                Assert.Contains(t.DialogTexts, d => d.Contains("00-1A-2B-3C-4D-5E"));
                Assert.Equal("127.0.0.2", sim.NetAddress);
                Assert.True(sim.Dhcp);

                string shown = null;
                t.DialogAnswer = setup =>
                {
                    shown = TestSupport.Find<TextBox>(setup, "AddressTextBox").Text;
                    TestSupport.Find<TextBox>(setup, "AddressTextBox").Text = "127.0.0.300";
                    TestSupport.Click(setup, "SaveButton");
                };
                TestSupport.Click(sw, "deviceToolStripMenuItem");
                Assert.Equal("127.0.0.2", shown);
                Assert.Equal("127.0.0.2", sim.NetAddress);
                Assert.Contains(t.DialogTexts, d => d.Contains("Setup not saved"));
            }
        }

        /// <summary>
        /// The About box is found by its title, and its label must carry the simulator's serial
        /// number.
        /// </summary>
        [Fact]
        public void AboutShowsTheDeviceDetails()
        {
            using (TestSupport t = new TestSupport())
            {
                SensorWindow sw = t.Open(t.StartSimulator("EA", "TH"));
                TestSupport.Click(sw, "MyAboutMenu");
                Form about = Application.OpenForms.Cast<Form>().Single(f => f.Text == "About");
                Assert.Contains("S/N:123456", TestSupport.Find<Label>(about, "AboutLabel").Text);
            }
        }

        /// <summary>
        /// Opening the chart disables its button and shows only the power curve. The test expects
        /// more than 3 new points within 5 s, the last one between 0.9 and 1.1, and the button
        /// enabled again once the chart closes.
        /// </summary>
        [Fact]
        public void ChartGetsTheReadingsAndClosesCleanly()
        {
            using (TestSupport t = new TestSupport())
            {
                SensorWindow sw = t.Open(t.StartSimulator("EA", "TH"));
                TestSupport.Click(sw, "OpenChartButton");
                Button chartButton = TestSupport.Find<Button>(sw, "OpenChartButton");
                Assert.False(chartButton.Enabled);
                Assert.Equal(new[] { sw.PowerLine }, sw.GraphsChart.myGraphControl.GraphPane.CurveList);
                int before = sw.PowerLine.Points.Count;
                Assert.True(TestSupport.Pump(() => sw.PowerLine.Points.Count > before + 3, 5000));
                Assert.InRange(sw.PowerLine.Points.Last().Y, 0.9, 1.1);
                sw.GraphsChart.Close();
                // The button is re-enabled by closing handlers, which need the message loop to
                // run.
                TestSupport.Pump(100);
                Assert.True(chartButton.Enabled);
            }
        }
    }
}
