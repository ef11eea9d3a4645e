using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelsaRa.Tests
{
    public class FormsTests
    {
        [Fact]
        public void ModifyWavelengthAddsAndRemovesAndRefusesOneOutOfRange()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                ModifyWL add = new ModifyWL(sw, SensorWindow.WL_ChangeType.ADD);
                add.Show();
                TestSupport.Find<TextBox>(add, "EditWL_TextBox").Text = "800";
                TestSupport.Click(add, "ChangeWL_button_Click");
                Assert.Equal("800", sim.Wavelengths[3]);
                Assert.Contains("800", TestSupport.Find<ComboBox>(sw, "WavelengthsChoiceComboBox").Items.Cast<string>());

                ModifyWL remove = new ModifyWL(sw, SensorWindow.WL_ChangeType.REMOVE);
                remove.Show();
                ListBox list = TestSupport.Find<ListBox>(remove, "ListOf_WL_ListBox");
                list.SelectedIndex = list.Items.IndexOf("800");
                TestSupport.Click(remove, "ChangeWL_button_Click");
                Assert.Equal("NONE", sim.Wavelengths[3]);

                ModifyWL wrong = new ModifyWL(sw, SensorWindow.WL_ChangeType.ADD);
                wrong.Show();
                TestSupport.Find<TextBox>(wrong, "EditWL_TextBox").Text = "50";
                TestSupport.Click(wrong, "ChangeWL_button_Click");
                Assert.Equal("NONE", sim.Wavelengths[3]);
                Assert.Contains(t.DialogTexts, d => d.Contains("Failed Add WaveLength"));
            }
        }

        [Fact]
        public void ZeroingCompletesAndSavesWithTheLaserOffAndFailsWithItOn()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                sim.LaserOn = false;
                SensorWindow sw = t.Open(sim);
                TestSupport.Click(sw, "zeroingToolStripMenuItem_Click");
                ZeroingForm zeroing = Application.OpenForms.OfType<ZeroingForm>().Single();
                Label status = TestSupport.Find<Label>(zeroing, "ZeroingStatusLabel");
                TestSupport.Click(zeroing, "StartZeroingButton_Click");
                Assert.True(TestSupport.Pump(() => status.Text == "Zeroing completed", 8000));
                TestSupport.Click(zeroing, "SaveZeroingButton_Click");
                Assert.Contains(t.DialogTexts, d => d.Contains("Zeroing saved"));

                sim.LaserOn = true;
                TestSupport.Click(sw, "zeroingToolStripMenuItem_Click");
                zeroing = Application.OpenForms.OfType<ZeroingForm>().Single();
                status = TestSupport.Find<Label>(zeroing, "ZeroingStatusLabel");
                TestSupport.Click(zeroing, "StartZeroingButton_Click");
                Assert.True(TestSupport.Pump(() => status.Text == "Zeroing failed", 8000));
            }
        }

        [Fact]
        public void FirmwareUpgradeProgramsTheFlashAndRestartsTheWindow()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                byte[] image = Enumerable.Range(0, 64).Select(i => (byte)(i * 7)).ToArray();
                image[0] = 106;             // the application's version word, in hundredths
                image[1] = 0;
                Directory.CreateDirectory("Firmware");
                File.WriteAllBytes("Firmware/EA1A106.bin", image);
                try
                {
                    TestSupport.Call(sw, "StartUpgrade", false);
                    Assert.True(TestSupport.Pump(() => sw.NeedRestartSensorWindows && !sw.Visible, 40000), string.Join(" | ", t.DialogTexts));
                }
                finally
                {
                    Directory.Delete("Firmware", true);
                }
                Assert.Equal(image, sim.Flash.Skip(sim.FlashStart).Take(64));
                Assert.Equal(1.06, sim.Version);
                Assert.False(sim.BootMode);
                Assert.True(sw.NeedRestartSensorWindows);
                Assert.Contains(t.DialogTexts, d => d.Contains("Upgrade Done!"));
            }
        }

        [Fact]
        public void DeviceSetupRoundTripsAndRefusesAMalformedAddress()
        {
            using (TestSupport t = new TestSupport())
            {
                var sim = t.StartSimulator("EA", "TH");
                SensorWindow sw = t.Open(sim);
                TestSupport.Click(sw, "SetupDeviceToolStripMenuItem_Click");
                Assert.Contains(t.DialogTexts, d => d.Contains("00-1A-2B-3C-4D-5E"));

                Form setup = OpenSetup(sw);
                TestSupport.Find<TextBox>(setup, "AddressTextBox").Text = "127.0.0.2";
                TestSupport.Find<CheckBox>(setup, "DhcpCheckBox").Checked = true;
                TestSupport.Click(setup, "SaveButton_Click");
                Assert.Equal("127.0.0.2", sim.NetAddress);
                Assert.Equal("127.0.0.2", TestSupport.Find<TextBox>(OpenSetup(sw), "AddressTextBox").Text);

                setup = OpenSetup(sw);
                TestSupport.Find<TextBox>(setup, "AddressTextBox").Text = "127.0.0.300";
                TestSupport.Click(setup, "SaveButton_Click");
                Assert.Equal("127.0.0.2", sim.NetAddress);
                Assert.Contains(t.DialogTexts, d => d.Contains("Setup not saved"));
            }
        }

        private static Form OpenSetup(SensorWindow sw)
        {
            object[] args = { sw.Text, sw, false };
            Form setup = (Form)Activator.CreateInstance(typeof(SensorWindow).Assembly.GetType("SelsaRa.SensorSetupDisplayView"), args);
            Assert.True((bool)args[2]);
            return setup;
        }

        [Fact]
        public void AboutShowsTheDeviceDetails()
        {
            using (TestSupport t = new TestSupport())
            {
                SensorWindow sw = t.Open(t.StartSimulator("EA", "TH"));
                TestSupport.Click(sw, "MyAboutMenu_Click");
                Form about = Application.OpenForms.Cast<Form>().Single(f => f.Text == "About");
                Assert.Contains("S/N:123456", TestSupport.Find<Label>(about, "AboutLabel").Text);
            }
        }

        [Fact]
        public void ChartGetsTheReadingsAndClosesCleanly()
        {
            using (TestSupport t = new TestSupport())
            {
                SensorWindow sw = t.Open(t.StartSimulator("EA", "TH"));
                TestSupport.Click(sw, "OpenChart_Click");
                Button chartButton = TestSupport.Find<Button>(sw, "OpenChartButton");
                Assert.False(chartButton.Enabled);
                Assert.Equal(new[] { sw.PowerLine }, sw.GraphsChart.myGraphControl.GraphPane.CurveList);
                int before = sw.PowerLine.Points.Count;
                Assert.True(TestSupport.Pump(() => sw.PowerLine.Points.Count > before + 3, 5000));
                Assert.InRange(sw.PowerLine.Points.Last().Y, 0.9, 1.1);
                sw.GraphsChart.Close();
                TestSupport.Pump(100);
                Assert.True(chartButton.Enabled);
            }
        }
    }
}
